// Stand-in for the game's AI: the manager that builds a creature's tasks from its entity class and
// runs them each tick, the task base, and the game's own tasks that the mod's tasks extend.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EAIManager
{
    public float noiseSeekDist = 30f;
    public float groupCircle;
    public readonly EAITaskList tasks = new EAITaskList();
    public readonly EAITaskList targets = new EAITaskList();
    private readonly EntityAlive _entity;

    public EAIManager(EntityAlive _entity)
    {
        this._entity = _entity;
        _entity.aiManager = this;
        AddTasks("AITarget-", targets);
        AddTasks("AITask-", tasks);
    }

    /// <summary>
    /// The game's lookup of a task name: its own class "EAI" + name. Never inlined, so a patch on it
    /// reaches every caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Type GetType(string _className) => typeof(EAIManager).Assembly.GetType("EAI" + _className);

    public float GetSeeDistance(EntityAlive _target) => _entity.GetSeeDistance();

    internal void Update()
    {
        targets.Update();
        tasks.Update();
    }

    /// <summary>
    /// Adds the tasks named by the class's properties prefix1, prefix2, ... in that order, each
    /// with its data "key=value;key=value".
    /// </summary>
    private void AddTasks(string _prefix, EAITaskList _list)
    {
        EntityClass entityClass = _entity.entityClass;
        for (int n = 1; entityClass.Properties.TryGetValue(_prefix + n, out string name); n++)
        {
            Type type = GetType(name);
            if (type == null)
            {
                Log.Out($"{entityClass.Name}: no AI task named {name}");
                continue;
            }

            var data = new Dictionary<string, string>();
            foreach (string pair in (entityClass.PropertyData[_prefix + n] ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyValue = pair.Split('=', 2);
                data[keyValue[0].Trim()] = keyValue.Length > 1 ? keyValue[1].Trim() : "";
            }

            var task = (EAIBase)Activator.CreateInstance(type);
            task.Init(_entity);
            task.SetData(data);
            _list.Add(task);
        }
    }
}

public class EAITaskEntry
{
    public EAIBase action;
    public bool isExecuting;
    internal float nextCheckTime;
}

public class EAITaskList
{
    private readonly List<EAITaskEntry> _entries = new List<EAITaskEntry>();

    public List<EAITaskEntry> GetExecutingTasks() => _entries.FindAll(entry => entry.isExecuting);

    internal void Add(EAIBase _task)
    {
        _entries.Add(new EAITaskEntry { action = _task });
    }

    /// <summary>
    /// An executing task continues and updates, or resets and stops; an idle one, once its delay
    /// has passed, starts when it can and no executing task shares a mutex bit with it.
    /// </summary>
    internal void Update()
    {
        foreach (EAITaskEntry entry in _entries)
        {
            if (entry.isExecuting)
            {
                if (entry.action.Continue())
                {
                    entry.action.Update();
                }
                else
                {
                    entry.action.Reset();
                    entry.isExecuting = false;
                }

                continue;
            }

            if (Time.time < entry.nextCheckTime)
            {
                continue;
            }

            entry.nextCheckTime = Time.time + entry.action.executeDelay;
            if (!_entries.Exists(other => other.isExecuting && (other.action.MutexBits & entry.action.MutexBits) != 0)
                && entry.action.CanExecute())
            {
                entry.action.Start();
                entry.isExecuting = true;
            }
        }
    }
}

public abstract class EAIBase
{
    public EntityAlive theEntity;
    public EAIManager manager;
    public int MutexBits;
    public float executeDelay = 0.5f;

    public float RandomFloat => UnityEngine.Random.value;

    public int GetRandom(int _maxExclusive) => (int)(UnityEngine.Random.value * _maxExclusive);

    public virtual void Init(EntityAlive _theEntity)
    {
        theEntity = _theEntity;
        manager = _theEntity.aiManager;
    }

    public virtual void SetData(Dictionary<string, string> _data)
    {
    }

    public void GetData(Dictionary<string, string> _data, string _name, ref float _value)
    {
        if (_data.TryGetValue(_name, out string value) && !string.IsNullOrWhiteSpace(value))
        {
            _value = StringParsers.ParseFloat(value);
        }
    }

    public virtual bool CanExecute() => false;
    public virtual bool Continue() => false;
    public virtual bool IsContinuous() => false;

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public virtual void Reset()
    {
    }
}

public class EAITarget : EAIBase
{
}

public class EAIBlockingTargetTask
{
    public bool canExecute;
}

/// <summary>
/// Runs while its creature has a living attack target, which becomes entityTarget.
/// </summary>
public class EAIApproachAndAttackTarget : EAIBase
{
    public EntityAlive entityTarget;
    public Vector3 entityTargetPos;
    public Vector3 entityTargetVel;
    public Vector2 seekPosOffset;
    public int attackTimeout;
    public int pathCounter;
    public int relocateTicks;
    public float homeTimeout;
    public float chaseTimeMax;
    public EAIBlockingTargetTask blockTargetTask;

    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 3;
        executeDelay = 0.1f;
    }

    public override void SetData(Dictionary<string, string> _data)
    {
        base.SetData(_data);
        GetData(_data, "chaseTimeMax", ref chaseTimeMax);
    }

    public override bool CanExecute()
    {
        EntityAlive target = theEntity.GetAttackTarget();
        if (!target || !target.IsAlive())
        {
            return false;
        }

        entityTarget = target;
        return true;
    }

    public override void Start()
    {
        entityTargetPos = entityTarget.position;
        entityTargetVel = Vector3.zero;
        attackTimeout = 0;
        pathCounter = 0;
        homeTimeout = chaseTimeMax;
    }

    public override bool Continue() => entityTarget && entityTarget.IsAlive();

    /// <summary>
    /// The squared ground distance to where the target will be after that many ticks at its
    /// tracked velocity.
    /// </summary>
    public float GetTargetXZDistanceSq(float _estimatedTicks)
    {
        Vector3 offset = entityTarget.position + entityTargetVel * _estimatedTicks - theEntity.position;
        return offset.x * offset.x + offset.z * offset.z;
    }

    public Vector3 GetMoveToLocation(float _maxDist) => entityTarget.position;
}

/// <summary>
/// Paths at panic speed to targetPos, a point away from GetFleeFromPos() or a random one, and
/// runs until timeoutTicks runs out; pathTicks counts down to the next path request.
/// </summary>
public class EAIRunAway : EAIBase
{
    private const int PATH_TICKS = 40;
    private const int DEFAULT_TIMEOUT_TICKS = 200;
    private const float FLEE_DISTANCE = 16f;

    public EntityAlive enemy;
    public Vector3 targetPos;
    public int timeoutTicks;
    public int pathTicks;

    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 1;
        executeDelay = 0.1f;
    }

    public virtual Vector3 GetFleeFromPos() => theEntity.position;

    public bool FindFleePos(Vector3 _fleeFromPos)
    {
        Vector3 away = theEntity.position - _fleeFromPos;
        away.y = 0f;
        float spread = away.sqrMagnitude < 0.01f ? 360f : 90f;
        Vector3 direction = away.sqrMagnitude < 0.01f ? new Vector3(0f, 0f, 1f) : away.normalized;
        targetPos = theEntity.position + Quaternion.Euler(0f, (RandomFloat - 0.5f) * spread, 0f) * direction * FLEE_DISTANCE;
        return true;
    }

    public bool FindRandomPos()
    {
        targetPos = RandomPositionGenerator.CalcAround(theEntity, (int)FLEE_DISTANCE, (int)FLEE_DISTANCE / 2);
        return targetPos.y != 0f;
    }

    public override void Start()
    {
        pathTicks = PATH_TICKS;
        if (timeoutTicks <= 0)
        {
            timeoutTicks = DEFAULT_TIMEOUT_TICKS;
        }

        theEntity.FindPath(targetPos, theEntity.GetMoveSpeedPanic(), true, this);
    }

    public override bool Continue() => timeoutTicks > 0;

    /// <summary>
    /// Once arrived, the next path request runs on from a new point away from the same source.
    /// </summary>
    public override void Update()
    {
        timeoutTicks--;
        if (--pathTicks > 0)
        {
            return;
        }

        pathTicks = PATH_TICKS;
        if (theEntity.navigator.noPathAndNotPlanningOne())
        {
            FindFleePos(GetFleeFromPos());
        }

        theEntity.FindPath(targetPos, theEntity.GetMoveSpeedPanic(), true, this);
    }

    public override void Reset()
    {
        theEntity.moveHelper.Stop();
        timeoutTicks = 0;
    }
}

/// <summary>
/// Breaks the blocks in its way while it has an attack target to reach; the flat world has none
/// to lose.
/// </summary>
public class EAIBreakBlock : EAIBase
{
    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 8;
    }

    public override bool CanExecute() => theEntity.GetAttackTarget();
    public override bool Continue() => theEntity.GetAttackTarget();

    public override void Start()
    {
        theEntity.IsBreakingBlocks = true;
    }

    public override void Reset()
    {
        theEntity.IsBreakingBlocks = false;
    }
}

/// <summary>
/// Walks to a random point near the creature, wrecking what it passes.
/// </summary>
public class EAIDestroyArea : EAIBase
{
    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 1;
    }

    public override bool CanExecute() => theEntity.IsAlive();
    public override bool Continue() => !theEntity.navigator.noPathAndNotPlanningOne();

    public override void Start()
    {
        theEntity.FindPath(RandomPositionGenerator.CalcAround(theEntity, 10, 2), theEntity.GetMoveSpeedAggro(), false, this);
    }
}

/// <summary>
/// Patrols: walks to a random point near the creature while it is within its home range.
/// </summary>
public class EAITerritorial : EAIBase
{
    public override void Init(EntityAlive _theEntity)
    {
        base.Init(_theEntity);
        MutexBits = 1;
        executeDelay = 2f;
    }

    public override bool CanExecute() => theEntity.isWithinHomeDistanceCurrentPosition();
    public override bool Continue() => !theEntity.navigator.noPathAndNotPlanningOne();

    public override void Start()
    {
        theEntity.FindPath(RandomPositionGenerator.CalcAround(theEntity, 10, 2), theEntity.GetMoveSpeed(), false, this);
    }
}

public class EAISetNearestCorpseAsTarget : EAIBase
{
    public static bool ZombiesEatAnimalCorpses;
}

public class EAIRunawayFromEntity : EAIBase
{
}

public class EAIRangedAttackTarget : EAIBase
{
}

public class EAIMeleeAttackTarget : EAIBase
{
}
