/*
 * Runs a chase-and-melee attack task on top of EAIApproachAndAttackTarget, filtered by per-entity
 * SGAI data. CanExecute and Continue decide whether to keep a target: they reject dead, AI-ignored
 * or same-group targets, and they let group members adopt the group's shared target. Update counts
 * down the chase timer, checks whether the target is still sensed, and then hands over to
 * DoAttackUpdate, which repaths, steers, faces the target and swings. Once a give-up path sets
 * _abandoned, Continue returns false until Reset clears it along with the lost-sight timer and the
 * attack target.
 */
using System.Diagnostics;
using UnityEngine;

namespace Singularity.EAI
{
    public class EAIApproachAndAttackTargetSG : EAIApproachAndAttackTarget
    {
        /// <summary>
        /// Fetched lazily from SGAI by CanExecute or Update, whichever runs first. Continue
        /// dereferences it without a null check whenever a target is set.
        /// </summary>
        private SGAI.EData _data;
        /// <summary>
        /// float.MaxValue is the sentinel for "target currently sensed". Any other value is the
        /// realtime second at which a solitary entity lost its target.
        /// </summary>
        private float _solitaryLostTime = float.MaxValue;
        /// <summary>
        /// Latch set wherever the task gives up on its target. Continue returns false while it is
        /// set, and only Reset clears it.
        /// </summary>
        private bool _abandoned;

        // Attack tuning
        private const float ATTACK_Y_DIFF_TOLERANCE = 1.0f;
        /// <summary>
        /// Strike gate in DoAttackUpdate: the target's feet may be at most 1.25 below ours, and at
        /// most 0.95 above the top of our height.
        /// </summary>
        private const float ATTACK_Y_DIFF_MIN = -1.25f;
        private const float ATTACK_Y_DIFF_MAX_OFFSET = 0.95f;
        /// <summary>
        /// ManualMoveToAttackTarget steers directly only while the height difference is under this.
        /// </summary>
        private const float Y_DIFF_THRESHOLD_FOR_PATH_REFRESH = 2.1f;
        /// <summary>
        /// A path goal more than 8 units below the entity gets a long repath delay and seek jitter.
        /// </summary>
        private const float Y_DIFF_THRESHOLD_FOR_ABOVE = -8f;
        private const float ATTACK_RANGE_OFFSET = 0.1f;
        private const float MAX_DIST_MIN = 0.7f;
        private const float RANGE_ADJUST_THRESHOLD = 2.5f;
        private const float RANGE_ADJUST_AMOUNT = 0.3f;

        // Path request timing
        private const float PATH_COUNTER_TICKS_BASE = 6f;
        private const int PATH_COUNTER_RANDOM_EXTRA = 10;

        // Path counter
        private const float PATH_COUNTER_DIST_FACTOR = 20f;

        // Offsets & positions
        private const float SEEK_OFFSET_RANGE = 0.6f;
        /// <summary>
        /// Each jitter step adds RandomFloat * 0.6 - 0.3 to the persistent offset, so for
        /// RandomFloat between 0 and 1 the step runs from -0.3 to about 0.3, and the offset drifts
        /// rather than resetting.
        /// </summary>
        private const float SEEK_OFFSET_CENTER = 0.3f;

        // Relocation
        private const float RELOCATE_TICKS = 46f;
        /// <summary>
        /// The sidestep yaw is RandomFloat * 28 + 18 degrees with a random sign, so for RandomFloat
        /// between 0 and 1 it lies between 18 and 46 degrees either way.
        /// </summary>
        private const float FLEE_YAW_RANGE = 28f;
        private const float FLEE_YAW_CENTER = 18f;

        private void DoAttackUpdate(EntityAlive target, bool personallySensed)
        {
            var targetPos = target.position;
            var targetVel = targetPos - entityTargetPos;

            // Only moves of under 1 unit feed the smoothed velocity, which blends 70% old with 30%
            // new. Larger jumps from the stored entityTargetPos are left out of the smoothing.
            if (targetVel.sqrMagnitude < 1f)
            {
                entityTargetVel = entityTargetVel * 0.7f + targetVel * 0.3f;
            }

            entityTargetPos = targetPos;
            // Counts down once per update. ExecuteAttack will not swing until it reaches 0.
            attackTimeout--;
            theEntity.moveHelper.CalcIfUnreachablePos();

            // Stopping distance. For the 1.095 default range this is max(0.7, 0.745) = 0.745,
            // while the strike check below allows 0.995, so the entity halts inside its reach.
            var attackMaxDistance = CalculateAttackMaxDist();
            var attackMaxDistSq = attackMaxDistance * attackMaxDistance;

            var radius = theEntity.IsFeral ? 8f : 4f;
            var distSqXZ = GetTargetXZDistanceSq(RandomFloat * radius);
            var yDiff = targetPos.y - theEntity.position.y;

            // Being in range needs both XZ distance within the stop distance and under 1 unit of
            // height difference. A target 1.5 above keeps the entity pathing.
            var inRange = IsInAttackRange(distSqXZ, attackMaxDistSq, yDiff);

            if (!inRange)
            {
                PathToAttackTarget(attackMaxDistance, yDiff);
            }

            // Pathing above still runs while climbing, but looking, steering and attacking wait
            // until the climb ends.
            if (theEntity.Climbing)
            {
                return;
            }

            theEntity.SetLookPosition(GetLookTarget(target, personallySensed));

            if (!inRange)
            {
                ManualMoveToAttackTarget(attackMaxDistance, yDiff);
            }
            else
            {
                theEntity.moveHelper.Stop();
            }

            // The strike window uses the full range minus 0.1 and its own vertical limits, so an
            // attack can land while inRange is false. For example, a target 1.1 below fails the
            // 1-unit in-range test but passes the -1.25 limit.
            var baseRange = GetBaseAttackRange() - ATTACK_RANGE_OFFSET;
            var baseRangeSq = baseRange * baseRange;

            if (distSqXZ > baseRangeSq || yDiff < ATTACK_Y_DIFF_MIN || yDiff - theEntity.GetHeight() > ATTACK_Y_DIFF_MAX_OFFSET)
            {
                return;
            }

            ExecuteAttack(target);
        }

        private bool IsInAttackRange(float distSq, float maxSq, float yDiff)
        {
            return distSq <= maxSq && Mathf.Abs(yDiff) < ATTACK_Y_DIFF_TOLERANCE;
        }

        /// <summary>
        /// Uses the range of the held item's first action. It falls back to 1.095 when that action
        /// is null, and to the MaxRange passive value when the action's range is 0.
        /// </summary>
        private float GetBaseAttackRange()
        {
            var itemValue = theEntity.inventory.holdingItemItemValue;
            var action = itemValue.ItemClass.Actions[0];
            var baseRange = 1.095f;

            if (action != null)
            {
                baseRange = action.Range;
                if (baseRange == 0f)
                {
                    baseRange = EffectManager.GetItemValue(PassiveEffects.MaxRange, itemValue);
                }
            }

            return baseRange;
        }

        private float CalculateAttackMaxDist()
        {
            var baseRange = GetBaseAttackRange();
            // Reaches of 2.5 and up lose an extra 0.3, so range 3 gives 3 - 0.3 - 0.35 = 2.35.
            // Shorter reaches lose only 0.35 but never drop below 0.7, so range 1.0 gives 0.7.
            if (baseRange >= RANGE_ADJUST_THRESHOLD)
            {
                baseRange -= RANGE_ADJUST_AMOUNT;
            }

            return Mathf.Max(MAX_DIST_MIN, baseRange - 0.35f);
        }

        private Vector3 GetLookTarget(EntityAlive target, bool personallySensed)
        {
            // Vector3.zero is returned when the target is not personally sensed or the entity is
            // breaking blocks. ClearTargetAndStop passes the same value when giving up.
            if (personallySensed && !theEntity.IsBreakingBlocks)
            {
                return target.getHeadPosition();
            }

            return Vector3.zero;
        }

        private void PathToAttackTarget(float maxDist, float yDiff)
        {
            // The target is near level, no search is running, and the current path has two nodes
            // or fewer left. Zeroing the counter makes this very call request a fresh path.
            if (Mathf.Abs(yDiff) < 3f)
            {
                if (!GamePath.PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
                {
                    var path = theEntity.navigator.getPath();
                    if (path != null && path.NodeCountRemaining() <= 2)
                    {
                        pathCounter = 0;
                    }
                }
            }

            pathCounter--;

            if (pathCounter > 0 || !theEntity.CanNavigatePath() ||
                GamePath.PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
            {
                return;
            }

            // The next request waits 6 updates plus GetRandom(10), before the distance or height
            // adjustments below are added.
            pathCounter = (int)(PATH_COUNTER_TICKS_BASE + GetRandom(PATH_COUNTER_RANDOM_EXTRA));
            var targetLocation = GetMoveToLocation(maxDist);

            // For a goal more than 8 below, requests are spaced 40 updates further apart. One time
            // in five the seek offset is nudged, and its y component is applied to z.
            if (targetLocation.y - theEntity.position.y < Y_DIFF_THRESHOLD_FOR_ABOVE)
            {
                pathCounter += 40;
                if (RandomFloat < 0.2f)
                {
                    seekPosOffset.x += RandomFloat * SEEK_OFFSET_RANGE - SEEK_OFFSET_CENTER;
                    seekPosOffset.y += RandomFloat * SEEK_OFFSET_RANGE - SEEK_OFFSET_CENTER;
                }
                targetLocation.x += seekPosOffset.x;
                targetLocation.z += seekPosOffset.y;
            }
            else
            {
                // Farther goals repath less often: the distance beyond 5, capped at 60, is added
                // to the counter. A goal 25 away adds 20; one 100 away adds 60.
                var distFactor = (targetLocation - theEntity.position).magnitude - 5f;
                if (distFactor > 0f)
                {
                    if (distFactor > 60f)
                    {
                        distFactor = 60f;
                    }
                    pathCounter += (int)(distFactor / PATH_COUNTER_DIST_FACTOR * PATH_COUNTER_DIST_FACTOR);
                }
            }

            theEntity.FindPath(targetLocation, theEntity.GetMoveSpeedAggro(), true, this);
        }

        private void ManualMoveToAttackTarget(float maxDist, float yDiff)
        {
            // Direct steering fills the wait between path requests. It runs only when the
            // navigator has neither a path nor a pending one, the counter is still positive, and
            // the height difference is under 2.1.
            if (theEntity.navigator.noPathAndNotPlanningOne() && pathCounter > 0 &&
                Mathf.Abs(yDiff) < Y_DIFF_THRESHOLD_FOR_PATH_REFRESH)
            {
                theEntity.moveHelper.SetMoveTo(GetMoveToLocation(maxDist), true);
            }
        }

        private void ExecuteAttack(EntityAlive target)
        {
            theEntity.IsBreakingBlocks = false;
            theEntity.IsBreakingDoors = false;

            if (theEntity.bodyDamage.HasLimbs && !theEntity.Electrocuted)
            {
                theEntity.RotateTo(target.position.x, target.position.y, target.position.z, 30f, 30f);
            }

            // A damage exchange either way refreshes homeTimeout, to 90 for sleepers and
            // chaseTimeMax otherwise, and disables the block-target task. Clearing both damage
            // records means each hit refreshes the timeout once.
            if (theEntity.GetDamagedTarget() == target || target.GetDamagedTarget() == theEntity)
            {
                homeTimeout = theEntity.IsSleeper ? 90f : chaseTimeMax;
                if (blockTargetTask != null)
                {
                    blockTargetTask.canExecute = false;
                }
                theEntity.ClearDamagedTarget();
                target?.ClearDamagedTarget();
            }

            if (attackTimeout > 0)
            {
                return;
            }

            // With group circling on, if swinging now would strike something other than the target
            // or the entity it rides, the attacker sidesteps instead.
            if (manager.groupCircle > 0f)
            {
                var currentTarget = theEntity.GetTargetIfAttackedNow();
                if (currentTarget != target &&
                    (target.AttachedToEntity == null || target.AttachedToEntity != currentTarget) &&
                    currentTarget != null)
                {
                    relocateTicks = (int)RELOCATE_TICKS;
                    // The sidestep point lies GetBaseAttackRange() + 1.1 from the target along the
                    // line toward us, rotated about the vertical axis.
                    Vector3 fleeDirection = (theEntity.position - target.position).normalized * (GetBaseAttackRange() + 1.1f);
                    var randomYaw = (RandomFloat * FLEE_YAW_RANGE + FLEE_YAW_CENTER) * (RandomFloat < 0.5f ? -1f : 1f);
                    var fleeTarget = target.position + Quaternion.Euler(0f, randomYaw, 0f) * fleeDirection;
                    theEntity.FindPath(fleeTarget, theEntity.GetMoveSpeedAggro(), true, this);
                    return;
                }
            }

            theEntity.SleeperSupressLivingSounds = false;
            // The cooldown is reset and Attack(true) is called only after Attack(false) returns
            // true.
            if (!theEntity.Attack(false))
            {
                return;
            }

            attackTimeout = theEntity.GetAttackTimeoutTicks();
            theEntity.Attack(true);
        }

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
        }

        public override void SetData(System.Collections.Generic.Dictionary<string, string> data)
        {
            base.SetData(data);
            // A non-positive chaseTimeMax would skip Update's countdown and make the solitary loss
            // timer give up at once, so it defaults to 10.
            if (chaseTimeMax <= 0)
            {
                chaseTimeMax = 10;
            }
        }

        public override bool CanExecute()
        {
            _data ??= SGAI.GetOrCreate(theEntity);

            if (_data.IsStartled)
            {
                return false;
            }

            // The base found a target of its own. A dead target is refused but kept; same-group
            // and AI-ignored targets are also dropped from the entity.
            if (base.CanExecute())
            {
                var target = theEntity.GetAttackTarget();
                if (target != null && target.IsDead())
                {
                    return false;
                }

                if (target != null && _data.IsInSameGroupAs(target))
                {
                    theEntity.SetAttackTarget(null, 0);
                    return false;
                }

                if (target != null && target.IsIgnoredByAI())
                {
                    theEntity.SetAttackTarget(null, 0);
                    return false;
                }

                return _data.ShouldEngage(target);
            }

            // Otherwise a group member may start on the shared target. Dead or same-group shared
            // targets are cleared for the whole group, while ignored ones stay shared.
            if (!IsValidGroupMember(out var group))
            {
                return false;
            }

            var sharedTarget = group.SharedTarget;
            if (sharedTarget == null)
            {
                return false;
            }

            if (sharedTarget.IsDead())
            {
                group.SharedTarget = null;
                return false;
            }

            if (_data.IsInSameGroupAs(sharedTarget))
            {
                group.SharedTarget = null;
                return false;
            }

            if (sharedTarget.IsIgnoredByAI())
            {
                return false;
            }

            if (!_data.ShouldEngage(sharedTarget))
            {
                return false;
            }

            AcquireTarget(sharedTarget);
            return true;
        }

        public override bool Continue()
        {
            if (_abandoned)
            {
                return false;
            }

            if (entityTarget != null && _data.IsInSameGroupAs(entityTarget))
            {
                ClearTargetAndStop();
                _abandoned = true;
                return false;
            }

            if (entityTarget != null && entityTarget.IsIgnoredByAI())
            {
                ClearTargetAndStop();
                _abandoned = true;
                return false;
            }

            if (entityTarget != null && entityTarget.IsDead())
            {
                ClearTargetAndStop();
                _abandoned = true;
                return false;
            }

            // A live target defers to the base. Without one, a group member must first adopt the
            // shared target.
            if (entityTarget != null && entityTarget.IsAlive())
            {
                return base.Continue();
            }

            return TryAdoptSharedTarget() && base.Continue();
        }

        public override void Reset()
        {
            base.Reset();

            // Clears the chase return point, movement and attack target, then rearms the latch and
            // the lost-sight timer for the next run.
            if (theEntity != null)
            {
                theEntity.ChaseReturnLocation = Vector3.zero;
                theEntity.moveHelper.Stop();
                theEntity.SetAttackTarget(null, 0);
            }
            _abandoned = false;
            _solitaryLostTime = float.MaxValue;
            entityTarget = null;
        }

        public override void Update()
        {
            _data ??= SGAI.GetOrCreate(theEntity);

            // homeTimeout drops 0.05 per update. Starting from 10, that allows 200 updates without
            // a damage exchange before giving up.
            if (entityTarget != null && chaseTimeMax > 0f)
            {
                homeTimeout -= 0.05f;
                if (homeTimeout <= 0f)
                {
                    ClearTargetAndStop();
                    _abandoned = true;
                    return;
                }
            }

            if (entityTarget != null && _data.IsInSameGroupAs(entityTarget))
            {
                _abandoned = true;
                ClearTargetAndStop();
                return;
            }

            var target = entityTarget;
            if (target == null)
            {
                return;
            }

            if (target.IsDead())
            {
                _abandoned = true;
                ClearTargetAndStop();
                return;
            }

            var personallySensed = IsTargetSensed(target);

            if (HandleTargetLoss(target, personallySensed))
            {
                return;
            }

            DoAttackUpdate(target, personallySensed);
        }

        private bool IsValidGroupMember(out SGAI.GroupData group)
        {
            group = null;
            if (_data.Role == SGAI.GroupRole.None || _data.Group == null)
            {
                return false;
            }
            group = _data.Group;
            return true;
        }

        private void AcquireTarget(EntityAlive target)
        {
            entityTarget = target;
            theEntity.SetAttackTarget(target, 600);
        }

        /// <summary>
        /// Repeats CanExecute's group checks without ShouldEngage, and also tolerates a null _data.
        /// </summary>
        private bool TryAdoptSharedTarget()
        {
            if (_data == null || _data.Role == SGAI.GroupRole.None || _data.Group == null)
            {
                return false;
            }

            var target = _data.Group.SharedTarget;
            if (target == null)
            {
                return false;
            }

            if (target.IsDead())
            {
                _data.Group.SharedTarget = null;
                return false;
            }

            if (_data.IsInSameGroupAs(target))
            {
                _data.Group.SharedTarget = null;
                return false;
            }

            if (target.IsIgnoredByAI())
            {
                return false;
            }

            entityTarget = target;
            theEntity.SetAttackTarget(target, 600);
            return true;
        }

        private bool IsTargetSensed(EntityAlive target)
        {
            // A target that is heard but not seen counts as sensed only while it is the current
            // noise source with positive volume.
            return theEntity.CanSee(target) ||
                   (theEntity.noisePlayer == target && theEntity.noisePlayerVolume > 0f);
        }

        private bool HandleTargetLoss(EntityAlive target, bool personallySensed)
        {
            // Group members use the group rules only, so the solitary timer is never started for
            // them.
            if (_data.Role != SGAI.GroupRole.None && _data.Group != null)
            {
                return HandleGroupTargetLoss(target, personallySensed);
            }

            return HandleSolitaryTargetLoss(target, personallySensed);
        }

        private bool HandleSolitaryTargetLoss(EntityAlive target, bool personallySensed)
        {
            if (personallySensed)
            {
                _solitaryLostTime = float.MaxValue;
                return false;
            }

            if (_solitaryLostTime == float.MaxValue)
            {
                _solitaryLostTime = Time.realtimeSinceStartup;
            }

            // Gives up after more than chaseTimeMax real seconds unsensed. Lost at 100.0 with a
            // chaseTimeMax of 10, the target is dropped at the first update after 110.0; sensing
            // it again restarts the count.
            if (Time.realtimeSinceStartup - _solitaryLostTime > chaseTimeMax)
            {
                _abandoned = true;
                ClearTargetAndStop();
                return true;
            }

            return false;
        }

        private bool HandleGroupTargetLoss(EntityAlive target, bool personallySensed)
        {
            var group = _data.Group;
            // Each member's call advances the group's frame bookkeeping before the abandon and
            // detection queries.
            group.TickFrame();

            if (group.HasAbandonedTarget())
            {
                _abandoned = true;
                group.SharedTarget = null;
                ClearTargetAndStop();
                return true;
            }

            // Only the first sensing member in a frame reports, as HasDetectedThisFrame shows.
            if (!group.HasDetectedThisFrame && personallySensed)
            {
                group.ReportSenseSuccess();
            }

            if (group.SharedTarget == null && target != null)
            {
                group.SharedTarget = target;
            }

            // A member never gives up here on its own, even when blind. Dropping the target is
            // left to the group test and the home timeout.
            return false;
        }

        private void ClearTargetAndStop()
        {
            // Callers set _abandoned themselves. This only clears the target, look point, movement
            // and chase return point, and plays the give-up sound.
            theEntity.SetAttackTarget(null, 0);
            theEntity.SetLookPosition(Vector3.zero);
            theEntity.PlayGiveUpSound();
            theEntity.moveHelper.Stop();
            theEntity.ChaseReturnLocation = Vector3.zero;
        }

        /// <summary>
        /// With Conditional("DEBUG"), calls to this method are compiled out unless DEBUG is
        /// defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_ATTACK] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
