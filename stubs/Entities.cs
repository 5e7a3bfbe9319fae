// Stand-in for the game's entities: creatures with health, senses, a hand item, targets and
// movement on the stand-in world's flat ground. No animation, sound or rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

[Flags]
public enum EntityFlags
{
    None = 0,
    Player = 1,
    Zombie = 2,
    Animal = 4,
    Edible = 8,
    All = Player | Zombie | Animal | Edible
}

public enum EnumEntityStunType
{
    None
}

public enum PassiveEffects
{
    EntityDamage,
    MaxRange
}

/// <summary>
/// An entity_class of the config: its name and its properties, each with a value and a data string.
/// </summary>
public class EntityClass
{
    public readonly string Name;
    public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
    public readonly Dictionary<string, string> PropertyData = new Dictionary<string, string>();

    public EntityClass(XElement _element)
    {
        Name = _element.GetAttribute("name");
        foreach (XElement property in _element.Elements("property"))
        {
            Properties[property.GetAttribute("name")] = property.GetAttribute("value");
            PropertyData[property.GetAttribute("name")] = property.GetAttribute("data");
        }
    }

    public float GetFloat(string _name, float _default) =>
        Properties.TryGetValue(_name, out string value) ? StringParsers.ParseFloat(value) : _default;

    public static void ParseEntityFlags(string _names, ref EntityFlags _flags)
    {
        _flags = EntityFlags.None;
        foreach (string name in _names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            _flags |= Enum.Parse<EntityFlags>(name);
        }
    }
}

public static class EntityFactory
{
    public static Type GetEntityType(string _className)
    {
        Type type = typeof(Entity).Assembly.GetType(_className);
        return type != null && typeof(Entity).IsAssignableFrom(type) ? type : null;
    }
}

public class DamageSource
{
    public static readonly DamageSource eat = new DamageSource(null);

    public readonly EntityAlive Attacker;

    public DamageSource(EntityAlive _attacker)
    {
        Attacker = _attacker;
    }
}

public class BodyDamage
{
    public EnumEntityStunType CurrentStun;
    public bool HasLimbs = true;
}

public class ItemAction
{
    public float Range;
}

public class ItemClass
{
    public readonly ItemAction[] Actions = new ItemAction[1];
    public readonly Dictionary<PassiveEffects, float> Effects = new Dictionary<PassiveEffects, float>();
}

public class ItemValue
{
    public readonly ItemClass ItemClass = new ItemClass();
}

public class Inventory
{
    public readonly ItemValue holdingItemItemValue = new ItemValue();
}

public static class EffectManager
{
    public static float GetItemValue(PassiveEffects _effect, ItemValue _itemValue) =>
        _itemValue.ItemClass.Effects.TryGetValue(_effect, out float value) ? value : 0f;
}

public class Entity : UnityEngine.Object
{
    public int entityId;
    public EntityClass entityClass;
    public EntityFlags entityFlags;
    public Vector3 position;
    public World world;
    public Entity AttachedToEntity;
}

public class EntityAlive : Entity
{
    /// <summary>
    /// A corpse is unloaded this long after death.
    /// </summary>
    private const float CORPSE_SECONDS = 60f;
    private const float HOME_DISTANCE = 50f;

    public string EntityName;
    public int Health;
    public EAIManager aiManager;
    public readonly PathNavigate navigator = new PathNavigate();
    public readonly EntityMoveHelper moveHelper;
    public readonly Inventory inventory = new Inventory();
    public readonly BodyDamage bodyDamage = new BodyDamage();
    public EntityPlayer noisePlayer;
    public float noisePlayerVolume;
    public Vector3 ChaseReturnLocation;
    public bool sleepingOrWakingUp;
    public bool IsSleeper;
    public bool SleeperSupressLivingSounds;
    public bool IsFeral;
    public bool IsBloodMoon;
    public bool Climbing;
    public bool Electrocuted;
    public bool IsEating;
    public bool IsBreakingBlocks;
    public bool IsBreakingDoors;

    private int _maxHealth;
    private float _height = 1.8f;
    private float _seeDistance;
    private float _moveSpeed;
    private float _moveSpeedAggro;
    private float _moveSpeedPanic;
    private Vector3 _homePosition;
    private float _deathTime;
    private EntityAlive _attackTarget;
    private int _attackTargetTicks;
    private EntityAlive _revengeTarget;
    private EntityAlive _damagedTarget;

    public EntityAlive()
    {
        moveHelper = new EntityMoveHelper(navigator);
    }

    internal void InitFromClass(EntityClass _class)
    {
        entityClass = _class;
        EntityName = _class.Name;
        _maxHealth = Health = (int)_class.GetFloat("Health", 100f);
        _seeDistance = _class.GetFloat("SeeDistance", 50f);
        _moveSpeed = _class.GetFloat("MoveSpeed", 1f);
        _moveSpeedAggro = _class.GetFloat("MoveSpeedAggro", _moveSpeed);
        _moveSpeedPanic = _class.GetFloat("MoveSpeedPanic", _moveSpeedAggro);
        if (_class.Properties.TryGetValue("EntityFlags", out string flags))
        {
            EntityClass.ParseEntityFlags(flags, ref entityFlags);
        }

        ItemClass hand = inventory.holdingItemItemValue.ItemClass;
        hand.Actions[0] = new ItemAction { Range = _class.GetFloat("HandRange", 1.5f) };
        hand.Effects[PassiveEffects.EntityDamage] = _class.GetFloat("HandDamage", 10f);
        _homePosition = position;
    }

    public bool IsAlive() => Health > 0;
    public bool IsDead() => Health <= 0;
    public int GetMaxHealth() => _maxHealth;
    public float GetHeight() => _height;
    public float GetSeeDistance() => _seeDistance;
    public float GetMoveSpeed() => _moveSpeed;
    public float GetMoveSpeedAggro() => _moveSpeedAggro;
    public float GetMoveSpeedPanic() => _moveSpeedPanic;
    public bool IsMarkedForUnload() => IsDead() && Time.time - _deathTime > CORPSE_SECONDS;
    public bool IsIgnoredByAI() => IsMarkedForUnload();
    public bool CanNavigatePath() => IsAlive();

    /// <summary>
    /// The flat world holds no water.
    /// </summary>
    public bool IsSwimming() => false;

    public Vector3 getHeadPosition() => position + new Vector3(0f, _height, 0f);
    public Vector3 getBellyPosition() => position + new Vector3(0f, _height / 2f, 0f);

    public float GetDistance(Entity _other) => Vector3.Distance(position, _other.position);
    public float GetDistanceSq(Entity _other) => (position - _other.position).sqrMagnitude;
    public float GetDistanceSq(Vector3 _pos) => (position - _pos).sqrMagnitude;

    public bool isWithinHomeDistance(int _x, int _y, int _z) =>
        Vector3.Distance(_homePosition, new Vector3(_x, _y, _z)) <= HOME_DISTANCE;

    public bool isWithinHomeDistanceCurrentPosition()
    {
        Vector3i blockPos = World.worldToBlockPos(position);
        return isWithinHomeDistance(blockPos.x, blockPos.y, blockPos.z);
    }

    public void AddHealth(int _health)
    {
        Health = Math.Min(_maxHealth, Health + _health);
    }

    /// <summary>
    /// Damage from another creature makes it this creature's revenge target and marks each as
    /// the other's damaged target.
    /// </summary>
    public virtual void DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale)
    {
        if (IsAlive() && Health <= _strength)
        {
            _deathTime = Time.time;
        }

        Health = Math.Max(0, Health - _strength);
        EntityAlive attacker = _damageSource.Attacker;
        if (attacker && attacker != this)
        {
            SetRevengeTarget(attacker);
            _damagedTarget = attacker;
            attacker._damagedTarget = this;
        }
    }

    public EntityAlive GetAttackTarget() => _attackTarget;

    public void SetAttackTarget(EntityAlive _target, int _ticks)
    {
        _attackTarget = _target;
        _attackTargetTicks = _ticks;
    }

    public EntityAlive GetRevengeTarget() => _revengeTarget;

    public void SetRevengeTarget(EntityAlive _target)
    {
        _revengeTarget = _target;
    }

    public EntityAlive GetDamagedTarget() => _damagedTarget;

    public void ClearDamagedTarget()
    {
        _damagedTarget = null;
    }

    public bool CanSee(EntityAlive _target) => GetDistance(_target) <= _seeDistance;

    /// <summary>
    /// Something unlit is never seen, and nothing beyond this creature's see distance.
    /// </summary>
    public bool CanSeeStealth(float _distance, float _lightLevel) => _lightLevel > 0f && _distance <= _seeDistance;

    /// <summary>
    /// The attack target, when it stands within the hand item's range.
    /// </summary>
    public EntityAlive GetTargetIfAttackedNow()
    {
        EntityAlive target = _attackTarget;
        return target && GetDistance(target) <= inventory.holdingItemItemValue.ItemClass.Actions[0].Range ? target : null;
    }

    public int GetAttackTimeoutTicks() => 20;

    /// <summary>
    /// Without the release, says whether a swing can start; with it, the swing deals the hand
    /// item's damage to whatever it reaches.
    /// </summary>
    public bool Attack(bool _attackReleased)
    {
        if (!_attackReleased)
        {
            return IsAlive();
        }

        EntityAlive target = GetTargetIfAttackedNow();
        if (!target)
        {
            return false;
        }

        int damage = (int)EffectManager.GetItemValue(PassiveEffects.EntityDamage, inventory.holdingItemItemValue);
        target.DamageEntity(new DamageSource(this), damage, false, 1f);
        return true;
    }

    public void FindPath(Vector3 _target, float _speed, bool _panic, EAIBase _task)
    {
        navigator.SetPath(_target, _speed);
    }

    public void SetInvestigatePosition(Vector3 _pos, int _ticks)
    {
        // The tick count is ignored and only a walk to the spot is started, while the game also
        // keeps the spot and its ticks as the creature's investigate state.
        moveHelper.SetMoveTo(_pos, false);
    }

    public int CalcInvestigateTicks(int _ticks, EntityAlive _investigateEntity) => _ticks;

    public void ConditionalTriggerSleeperWakeUp()
    {
        sleepingOrWakingUp = false;
    }

    public string GetSoundSense() => EntityName + "_sense";

    public void PlayOneShot(string _sound)
    {
    }

    public void PlayGiveUpSound()
    {
    }

    public void SetLookPosition(Vector3 _pos)
    {
    }

    public void RotateTo(float _x, float _y, float _z, float _maxYaw, float _maxPitch)
    {
    }

    /// <summary>
    /// Counts the attack target's hold down, then walks the path, or else the move helper's goal,
    /// by one step.
    /// </summary>
    internal void TickMove()
    {
        if (_attackTarget && --_attackTargetTicks <= 0)
        {
            _attackTarget = null;
        }

        bool onPath = !navigator.noPathAndNotPlanningOne();
        if (!onPath && !moveHelper.hasMoveTo)
        {
            return;
        }

        Vector3 goal = onPath ? navigator.getPath().goal : moveHelper.moveTo;
        float speed = onPath ? navigator.speed : moveHelper.run ? _moveSpeedAggro : _moveSpeed;
        goal.y = position.y;
        Vector3 toGoal = goal - position;
        if (toGoal.magnitude <= speed * Time.STEP)
        {
            position = goal;
            moveHelper.Stop();
            return;
        }

        position += toGoal.normalized * (speed * Time.STEP);
    }
}

public class EntityPlayer : EntityAlive
{
    public readonly PlayerStealth Stealth = new PlayerStealth();

    /// <summary>
    /// Returns the player's own position whatever the distance, while the game returns a point on
    /// the trail the player has left behind.
    /// </summary>
    public Vector3 GetBreadcrumbPos(float _distance) => position;
}

public class PlayerStealth
{
    public float lightLevel;
}

public class EntityZombie : EntityAlive
{
}

public class EntityAnimal : EntityAlive
{
}

public class EntityEnemyAnimal : EntityAlive
{
}
