// Stand-in for the game's world: flat ground, its entities, straight paths computed at once, and
// the tick that runs every creature's AI and then moves it. No terrain, particles or rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3i
{
    public int x;
    public int y;
    public int z;

    public Vector3i(int _x, int _y, int _z)
    {
        x = _x;
        y = _y;
        z = _z;
    }
}

public struct BlockValue
{
    public bool isair;
}

public class World
{
    /// <summary>
    /// The ground's surface; the mod reads a y of 0 as no position found, so it lies above 0.
    /// </summary>
    public const float SURFACE_Y = 60f;

    public readonly List<Entity> Entities = new List<Entity>();

    public static Vector3i worldToBlockPos(Vector3 _pos) =>
        new Vector3i((int)MathF.Floor(_pos.x), (int)MathF.Floor(_pos.y), (int)MathF.Floor(_pos.z));

    public BlockValue GetBlock(Vector3i _pos) => new BlockValue { isair = _pos.y >= SURFACE_Y };

    /// <summary>
    /// Creates a creature of the class's Class type on the ground and builds its AI from the
    /// class's task names.
    /// </summary>
    public EntityAlive SpawnEntity(EntityClass _entityClass, float _x, float _z)
    {
        var entity = (EntityAlive)Activator.CreateInstance(EntityFactory.GetEntityType(_entityClass.Properties["Class"]));
        entity.entityId = Entities.Count + 1;
        entity.world = this;
        entity.position = new Vector3(_x, SURFACE_Y, _z);
        entity.InitFromClass(_entityClass);
        Entities.Add(entity);
        new EAIManager(entity);
        return entity;
    }

    /// <summary>
    /// One AI step: the clock moves on, each living creature's AI runs, then creatures move.
    /// </summary>
    public void Tick()
    {
        Time.Advance();
        foreach (Entity entity in Entities.ToArray())
        {
            if (entity is EntityAlive alive && alive.IsAlive())
            {
                alive.aiManager.Update();
            }
        }

        foreach (Entity entity in Entities)
        {
            if (entity is EntityAlive alive && alive.IsAlive())
            {
                alive.TickMove();
            }
        }
    }

    public void GetEntitiesAround(EntityFlags _flags, Vector3 _pos, float _radius, List<Entity> _list)
    {
        foreach (Entity entity in Entities)
        {
            if ((entity.entityFlags & _flags) != 0 && Vector3.Distance(entity.position, _pos) <= _radius)
            {
                _list.Add(entity);
            }
        }
    }

    public void GetEntitiesAround(EntityFlags _flags, EntityFlags _mask, Vector3 _pos, float _radius, List<Entity> _list)
    {
        foreach (Entity entity in Entities)
        {
            if ((entity.entityFlags & _mask) == _flags && Vector3.Distance(entity.position, _pos) <= _radius)
            {
                _list.Add(entity);
            }
        }
    }

    public void GetEntitiesInBounds(Type _type, Bounds _bounds, List<Entity> _list)
    {
        foreach (Entity entity in Entities)
        {
            if (_type.IsInstanceOfType(entity) && _bounds.Contains(entity.position))
            {
                _list.Add(entity);
            }
        }
    }
}

public class PathEntity
{
    public readonly Vector3 goal;

    public PathEntity(Vector3 _goal)
    {
        goal = _goal;
    }

    /// <summary>
    /// A straight path has only its goal left.
    /// </summary>
    public int NodeCountRemaining() => 1;
}

public class PathNavigate
{
    internal float speed;
    private PathEntity _path;

    public PathEntity getPath() => _path;
    public bool noPathAndNotPlanningOne() => _path == null;

    public void setMoveSpeed(float _speed)
    {
        speed = _speed;
    }

    internal void SetPath(Vector3 _goal, float _speed)
    {
        _path = new PathEntity(_goal);
        speed = _speed;
    }

    internal void Clear()
    {
        _path = null;
    }
}

public class EntityMoveHelper
{
    internal Vector3 moveTo;
    internal bool hasMoveTo;
    internal bool run;
    private PathNavigate _navigator;

    internal EntityMoveHelper(PathNavigate _navigator)
    {
        this._navigator = _navigator;
    }

    public void SetMoveTo(Vector3 _pos, bool _run)
    {
        moveTo = _pos;
        run = _run;
        hasMoveTo = true;
    }

    public void Stop()
    {
        hasMoveTo = false;
        _navigator.Clear();
    }

    public void CalcIfUnreachablePos()
    {
    }
}

public static class RandomPositionGenerator
{
    /// <summary>
    /// A random ground point between the two distances from the creature.
    /// </summary>
    public static Vector3 CalcAround(EntityAlive _entity, int _distance, int _minDistance)
    {
        float angle = UnityEngine.Random.value * 360f;
        float distance = _minDistance + UnityEngine.Random.value * (_distance - _minDistance);
        Vector3 pos = _entity.position + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, distance);
        pos.y = World.SURFACE_Y;
        return pos;
    }
}

public class GameManager
{
    public static readonly GameManager Instance = new GameManager();

    public void SpawnParticleEffectServer(ParticleEffect _effect, int _entityId)
    {
    }
}

public class ParticleEffect
{
    public enum Attachment
    {
        Head
    }

    public ParticleEffect(string _name, Vector3 _offset, float _lightValue, Color _color, string _sound, int _entityId, Attachment _attachment)
    {
    }
}

namespace GamePath
{
    /// <summary>
    /// Paths are computed at once, so none is ever being calculated.
    /// </summary>
    public class PathFinderThread
    {
        public static readonly PathFinderThread Instance = new PathFinderThread();

        public bool IsCalculatingPath(int _entityId) => false;
    }
}
