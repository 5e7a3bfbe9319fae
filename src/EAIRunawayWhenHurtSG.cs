using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Singularity.EAI
{
    /// <summary>
    /// Singularity replacement for vanilla EAIRunawayWhenHurt.
    /// Records the last known safe location when the zombie is not in combat and
    /// not busy. When the zombie takes damage and its health drops below the threshold,
    /// it retreats to the recorded safe location instead of fleeing in a random direction.
    /// </summary>
    public class EAIRunawayWhenHurtSG : EAIBase
    {
        // Default configuration values
        private const float DEFAULT_HEALTH_THRESHOLD = 1f;
        /// <summary>
        /// A safe point is rerecorded only after the entity has moved at least this far from the
        /// last one.
        /// </summary>
        private const float DEFAULT_UPDATE_DISTANCE = 30f;
        private const float DEFAULT_UPDATE_COOLDOWN = 10f;
        private const float DISTANCE_TO_SAFE_LOCATION_EPSILON = 4f;
        private const float MIN_SAFE_LOCATION_DISTANCE = 30f;
        /// <summary>
        /// Damage older than this many seconds no longer triggers a retreat.
        /// </summary>
        private const float RETREAT_WINDOW = 5f;

        /// <summary>
        /// At 1, any damage that leaves health below full qualifies.
        /// </summary>
        private float _healthThreshold = DEFAULT_HEALTH_THRESHOLD;
        private float _updateDistance = DEFAULT_UPDATE_DISTANCE;
        private float _updateCooldown = DEFAULT_UPDATE_COOLDOWN;
        private float _minSafeLocationDistance = MIN_SAFE_LOCATION_DISTANCE;

        // Entity state
        private EntityAlive _entity;
        private SGAI.EData _data;

        // Safe location tracking
        private Vector3 _safeLocationCurrent;
        private Vector3 _safeLocationPrev;
        private bool _hasCurrentSafe;
        private bool _hasPrevSafe;
        private float _lastUpdateTime;
        private Vector3 _lastRecordedPos;

        // Retreat state
        private Vector3 _targetPos;
        private bool _isRetreating;
        private float _lastHealth;
        private bool _damageTaken;
        private float _damageTime;
        private bool _healthInitialized;

        /// <summary>
        /// Initializes the AI task.
        /// </summary>
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            _entity = _theEntity;
            // Bits 1, 2 and 8. Bit 1 is shared with EAIRunawayFromEntitySG's MutexBits.
            MutexBits = 3 + 8;
            executeDelay = 0.1f;

            _hasCurrentSafe = false;
            _hasPrevSafe = false;
            _lastUpdateTime = 0f;
            _lastRecordedPos = Vector3.zero;
            _safeLocationCurrent = Vector3.zero;
            _safeLocationPrev = Vector3.zero;
            _targetPos = Vector3.zero;
            _isRetreating = false;
            _lastHealth = 0f;
            _damageTaken = false;
            _damageTime = 0f;
            _healthInitialized = false;
        }

        /// <summary>
        /// Sets configuration data from XML.
        /// </summary>
        public override void SetData(Dictionary<string, string> data)
        {
            base.SetData(data);

            GetData(data, "healthPer", ref _healthThreshold);
            // A fraction of max health. 0.3 means retreat below 30%.
            _healthThreshold = Mathf.Clamp01(_healthThreshold);

            GetData(data, "updateDistance", ref _updateDistance);
            GetData(data, "updateCooldown", ref _updateCooldown);
            GetData(data, "minSafeDistance", ref _minSafeLocationDistance);

            // Kept at 1 or more, so a zero or negative config value cannot make every tick record
            // a point.
            _updateDistance = Mathf.Max(1f, _updateDistance);
            _updateCooldown = Mathf.Max(1f, _updateCooldown);
            _minSafeLocationDistance = Mathf.Max(1f, _minSafeLocationDistance);
        }

        /// <summary>
        /// Determines if this task is continuous (runs constantly).
        /// </summary>
        public override bool IsContinuous()
        {
            return false;
        }

        /// <summary>
        /// Determines if the entity can execute this task.
        /// </summary>
        public override bool CanExecute()
        {
            if (_data == null)
            {
                _data = SGAI.GetOrCreate(_entity);
            }

            // Initialize health tracking on first tick
            if (!_healthInitialized)
            {
                // The first call only stores a baseline, so starting health is never read as
                // damage.
                _lastHealth = _entity.Health;
                _healthInitialized = true;
                return false;
            }

            float currentHealth = _entity.Health;
            float maxHealth = _entity.GetMaxHealth();
            float healthPercent = currentHealth / maxHealth;

            // Health tracking
            if (currentHealth < _lastHealth)
            {
                _damageTaken = true;
                _damageTime = Time.realtimeSinceStartup;
                _lastHealth = currentHealth;
            }
            else if (currentHealth > _lastHealth)
            {
                _lastHealth = currentHealth;
            }

            // Try to record safe location (but timestamp updated on fallback search too)
            TryRecordSafeLocation();

            // No damage taken this cycle
            if (!_damageTaken)
            {
                return false;
            }

            // Check if damage is recent enough
            float timeSinceDamage = Time.realtimeSinceStartup - _damageTime;
            if (timeSinceDamage > RETREAT_WINDOW)
            {
                _damageTaken = false;
                return false;
            }

            // Entity still healthy above threshold
            if (healthPercent >= _healthThreshold)
            {
                _damageTaken = false;
                return false;
            }

            // Check if busy (already retreating, sleeping or waking up)
            if (IsEntityBusy())
            {
                return false;
            }

            // Determine which safe location to use
            Vector3 targetPos;
            if (_hasCurrentSafe)
            {
                // When the newest point is closer than minSafeDistance (30 by default), the older
                // one is used so the retreat covers real ground.
                if (Vector3.Distance(_entity.position, _safeLocationCurrent) < _minSafeLocationDistance && _hasPrevSafe)
                {
                    targetPos = _safeLocationPrev;
                }
                else
                {
                    targetPos = _safeLocationCurrent;
                }
            }
            else if (_hasPrevSafe)
            {
                targetPos = _safeLocationPrev;
            }
            else
            {
                // FindFallbackSafeLocation writes its result into _safeLocationCurrent, which is
                // why that field is read next.
                if (!FindFallbackSafeLocation())
                {
                    return false;
                }
                targetPos = _safeLocationCurrent;
            }

            // Validate location before committing to retreat
            if (!IsLocationValid(targetPos))
            {
                if (!FindFallbackSafeLocation())
                {
                    return false;
                }
                targetPos = _safeLocationCurrent;
            }

            // Don't retreat if already close enough to safety
            if (Vector3.Distance(_entity.position, targetPos) < DISTANCE_TO_SAFE_LOCATION_EPSILON)
            {
                // Already within 4 units of safety, so the damage is dropped instead of starting a
                // retreat.
                _damageTaken = false;
                return false;
            }

            _targetPos = targetPos;
            return true;
        }

        /// <summary>
        /// Called when starting the retreat task.
        /// </summary>
        public override void Start()
        {
            base.Start();
            _isRetreating = true;
            // Damage is cleared on start so the same hit does not retrigger after this retreat.
            _damageTaken = false;
            _entity.FindPath(_targetPos, _entity.GetMoveSpeedPanic(), false, this);
        }

        /// <summary>
        /// Determines if retreat should continue.
        /// </summary>
        public override bool Continue()
        {
            if (!_isRetreating)
                return false;

            // Check distance to target
            if (Vector3.Distance(_entity.position, _targetPos) < DISTANCE_TO_SAFE_LOCATION_EPSILON)
            {
                return false;
            }

            // Mid-retreat staleness check: position may no longer be valid
            if (!IsLocationValid(_targetPos))
            {
                // The target can lose its ground or leave home range during the retreat, which
                // ends it.
                return false;
            }

            // Repath if navigator has no path (defensive for nav errors)
            if (_entity.navigator.noPathAndNotPlanningOne() && !RePathToSafety())
            {
                // If repath fails (no valid position found), abort retreat
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the task state.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // While a path exists only speed is refreshed. Repathing happens only when the
            // navigator has none.
            if (!_entity.navigator.noPathAndNotPlanningOne())
            {
                _entity.navigator.setMoveSpeed(_entity.IsSwimming()
                    ? _entity.GetMoveSpeed()
                    : _entity.GetMoveSpeedPanic());
                return;
            }

            // Also check for path recovery in Update (as a fallback)
            RePathToSafety();
        }

        /// <summary>
        /// Called when the task is reset/ended.
        /// Stops the move helper so the zombie doesn't keep moving after the task ends.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // Movement is stopped so the entity does not keep walking toward the old target.
            _entity.moveHelper.Stop();
            _isRetreating = false;
            _damageTaken = false;
        }

        /// <summary>
        /// Tries to record the current position as a safe location.
        /// Only records when not in combat or busy.
        /// </summary>
        private void TryRecordSafeLocation()
        {
            // Positions held while attacking, breaking blocks or fleeing are never recorded as
            // safe.
            if (IsActiveBehavior())
            {
                return;
            }

            if (IsEntityBusy())
            {
                return;
            }

            if (Time.realtimeSinceStartup - _lastUpdateTime < _updateCooldown)
            {
                return;
            }

            Vector3 currentPos = _entity.position;

            // The distance gate applies only once a point exists, so the very first point is
            // recorded immediately.
            if (_hasCurrentSafe &&
                Vector3.Distance(currentPos, _lastRecordedPos) < _updateDistance)
            {
                return;
            }

            // The old point is kept as the previous one before being overwritten.
            if (_hasCurrentSafe)
            {
                _safeLocationPrev = _safeLocationCurrent;
                _hasPrevSafe = true;
            }

            _safeLocationCurrent = currentPos;
            _hasCurrentSafe = true;
            _lastUpdateTime = Time.realtimeSinceStartup;
            _lastRecordedPos = currentPos;
        }

        /// <summary>
        /// Finds a fallback safe location when no valid current/previous location exists.
        /// </summary>
        private bool FindFallbackSafeLocation()
        {
            Vector3 fallback = RandomPositionGenerator.CalcAround(_entity, 20, 0);
            // A y of zero is taken as no position found.
            if (fallback.y == 0f)
            {
                // The entity's own position may be under 4 units away, in which case CanExecute
                // declines the retreat.
                fallback = _entity.position;
                if (fallback.y == 0f)
                {
                    return false;
                }
            }

            _safeLocationCurrent = fallback;
            _hasCurrentSafe = true;
            _lastUpdateTime = Time.realtimeSinceStartup;
            _lastRecordedPos = fallback;
            return true;
        }

        /// <summary>
        /// Checks if a position is still valid (has ground beneath it and is within home distance).
        /// </summary>
        private bool IsLocationValid(Vector3 pos)
        {
            Vector3i blockPos = World.worldToBlockPos(pos);

            // A position is rejected only when both its block and the block below are air.
            if (_entity.world.GetBlock(blockPos).isair)
            {
                if (_entity.world.GetBlock(new Vector3i(blockPos.x, blockPos.y - 1, blockPos.z)).isair)
                {
                    return false;
                }
            }

            // The home range limits the target only while the entity is currently inside it.
            if (_entity.isWithinHomeDistanceCurrentPosition() &&
                !_entity.isWithinHomeDistance(blockPos.x, blockPos.y, blockPos.z))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-path to safety when no path is available.
        /// </summary>
        private bool RePathToSafety()
        {
            if (!_hasCurrentSafe && !_hasPrevSafe)
            {
                return false;
            }

            // Returning false here makes Continue end the retreat when the navigator has no path.
            // _targetPos is the point CanExecute chose, after its minimum-distance swap.
            if (Vector3.Distance(_entity.position, _targetPos) < DISTANCE_TO_SAFE_LOCATION_EPSILON)
            {
                return false;
            }

            if (!IsLocationValid(_targetPos))
            {
                return false;
            }

            _entity.FindPath(_targetPos, _entity.GetMoveSpeedPanic(), false, this);
            return true;
        }

        /// <summary>
        /// Checks if entity is in active combat or defensive behaviors.
        /// </summary>
        private bool IsActiveBehavior()
        {
            List<EAITaskEntry> executingTasks = _entity.aiManager.tasks.GetExecutingTasks();
            foreach (EAITaskEntry entry in executingTasks)
            {
                if (entry.action != null)
                {
                    Type taskType = entry.action.GetType();
                    // Exact type comparison, so subclasses of these tasks are not counted as
                    // active.
                    if (taskType == typeof(EAIApproachAndAttackTarget) ||
                        taskType == typeof(EAIApproachAndAttackTargetSG) ||
                        taskType == typeof(EAIRangedAttackTarget) ||
                        taskType == typeof(EAIMeleeAttackTarget) ||
                        taskType == typeof(EAIDestroyArea) ||
                        taskType == typeof(EAIDestroyAreaSG) ||
                        taskType == typeof(EAIBreakBlock) ||
                        taskType == typeof(EAIBreakBlockSG) ||
                        taskType == typeof(EAIRunAway) ||
                        taskType == typeof(EAIRunawayFromEntity) ||
                        taskType == typeof(EAIRunawayFromEntitySG))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if entity is busy (retreating, sleeping or waking up).
        /// </summary>
        private bool IsEntityBusy()
        {
            if (_isRetreating)
            {
                return true;
            }

            if (_entity.sleepingOrWakingUp)
            {
                return true;
            }

            return false;
        }

        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_SAFETY] {_entity?.EntityName} ({_entity?.entityId}): {message}");
        }
    }
}
