/*
 * Makes an entity walk up to a dead attack target and eat it, reusing the approach-and-attack base
 * class. CanExecute fires only when the attack target is dead, not ignored by AI and not in the
 * same group. Start pins that corpse, and Update switches to any newer dead attack target, quits
 * on group membership or a threat worth defending against, then runs DoEatingUpdate. That method
 * either moves toward the corpse until it is inside an eating range derived from the entity's
 * height, or, once eating, bites on a randomized timer that also feeds the shared SGAI state.
 */
using UnityEngine;

namespace Singularity.EAI
{
    public class EAIFeedSG : EAIApproachAndAttackTargetSG
    {
        private SGAI.EData _data;
        private EntityAlive _targetCorpse;
        /// <summary>
        /// Set when Update decides to quit, and Continue then returns false. Reset leaves it alone,
        /// and only Start clears it.
        /// </summary>
        private bool _abandoned;
        
        private bool _isEating;
        private int _eatCount;
        /// <summary>
        /// Counts down once per DoEatingUpdate call; while eating, a bite happens when it is zero
        /// or below.
        /// </summary>
        private int _attackTimeout;
        
        private int _pathCounter;
        
        private const float EAT_Y_DIFF_TOLERANCE = 1.0f;
        private const float EAT_Y_DIFF_MIN = -1.25f;
        private const float EAT_Y_DIFF_MAX_OFFSET = 0.95f;
        private const int BASE_PATH_COUNTER = 60;
        private const int EAT_INITIAL_TIMEOUT = 20;
        private const int EAT_ATTACK_INTERVAL = 25;
        private const int EAT_RANDOM_EXTRA = 10;
        private const float EAT_ATTACK_RANGE_OFFSET = 0.1f;
        private const float Y_DIFF_THRESHOLD_FOR_PATH_REFRESH = 2.1f;
        private const float PATH_COUNTER_TICKS_BASE = 6f;
        private const int PATH_COUNTER_RANDOM_EXTRA = 10;
        private const float EXECUTE_DELAY = 0.1f;
        
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            // Uses the same mutex bit value as EAIFollowAlphaSG.
            MutexBits = 1;
            executeDelay = EXECUTE_DELAY;
        }
        
        public override bool CanExecute()
        {
            if (_data == null)
                _data = SGAI.GetOrCreate(theEntity);
            
            if (theEntity.sleepingOrWakingUp || theEntity.bodyDamage.CurrentStun != EnumEntityStunType.None)
                return false;
            
            EntityAlive attackTarget = theEntity.GetAttackTarget();
            if (!attackTarget || !attackTarget.IsDead())
                return false;
            
            if (attackTarget.IsIgnoredByAI())
                return false;
            
            if (_data.IsInSameGroupAs(attackTarget))
                return false;
            
            return true;
        }
        
        public override void Start()
        {
            _targetCorpse = theEntity.GetAttackTarget();
            // The corpse is captured and mirrored into the inherited entityTarget field before
            // base.Start; the feeding state is cleared after base.Start returns.
            entityTarget = _targetCorpse;
            
            base.Start();
            
            _isEating = false;
            _eatCount = 0;
            _attackTimeout = 0;
            _abandoned = false;
            _pathCounter = 0;
        }
        
        public override bool Continue()
        {
            if (_abandoned)
                return false;
            
            if (!_targetCorpse || !_targetCorpse.IsDead() || _targetCorpse.IsMarkedForUnload())
                return false;
            
            if (_data.IsInSameGroupAs(_targetCorpse))
                return false;
            
            // Re-points the inherited field at the pinned corpse if anything else changed it.
            if (entityTarget != _targetCorpse)
                entityTarget = _targetCorpse;
            
            return true;
        }
        
        public override void Update()
        {
            if (_data == null)
                _data = SGAI.GetOrCreate(theEntity);
            
            if (_targetCorpse && _data.IsInSameGroupAs(_targetCorpse))
            {
                _abandoned = true;
                Reset();
                return;
            }
            
            if (_isEating && ShouldStopEatingToDefend())
            {
                Reset();
                _abandoned = true;
                return;
            }
            
            EntityAlive currentTarget = theEntity.GetAttackTarget();
            // A different dead attack target replaces the pinned corpse, so feeding follows
            // whichever corpse the entity currently targets.
            if (currentTarget && currentTarget.IsDead() && currentTarget != _targetCorpse)
            {
                _targetCorpse = currentTarget;
                entityTarget = _targetCorpse;
            }
            
            if (!_targetCorpse || !_targetCorpse.IsDead() || _targetCorpse.IsMarkedForUnload())
            {
                Reset();
                return;
            }
            
            DoEatingUpdate();
        }
        
        public override void Reset()
        {
            base.Reset();
            
            // Clears eating flags on both the task and the entity, stops movement and clears the
            // look position; _abandoned is left as it is, so Continue still sees a quit decision.
            theEntity.moveHelper.Stop();
            theEntity.IsEating = false;
            
            _isEating = false;
            _eatCount = 0;
            _attackTimeout = 0;
            _targetCorpse = null;
            entityTarget = null;
            
            theEntity.SetLookPosition(Vector3.zero);
        }
        
        private void DoEatingUpdate()
        {
            if (!_targetCorpse) 
            {
                Reset();
                return;
            }
            
            Vector3 bellyPos = _targetCorpse.getBellyPosition();
            
            // Decremented before the eating check, so the approach phase also drains it;
            // StartEating then sets it to 20.
            _attackTimeout--;
            
            if (_isEating)
            {
                UpdateEatingAction(_targetCorpse, bellyPos);
                return;
            }
            
            theEntity.moveHelper.CalcIfUnreachablePos();
            float entityHeight = theEntity.GetHeight();
            const float eatRangeMultiplier = 0.9f;
            // Example: for an entity 2.0 tall, eatRange is 1.8, the attack range is 1.75 and its
            // square is 3.0625. Being in range needs an XZ distance squared of at most 3.0625 and
            // a belly height within 1.0 of the entity's position y, either way.
            float eatRange = entityHeight * eatRangeMultiplier;
            float eatAttackRange = eatRange - 0.05f;
            float eatAttackRangeSq = eatAttackRange * eatAttackRange;
            float randomOffset = RandomFloat * 4f;
            float distSq = GetTargetXZDistanceSq(randomOffset);
            float yDiff = bellyPos.y - theEntity.position.y;
            bool inRange = IsInEatingRange(distSq, eatAttackRangeSq, yDiff);
            
            if (!inRange)
            {
                // Pathing is requested before the climbing check, so paths can still refresh while
                // climbing; looking, manual movement and starting to eat are skipped while
                // climbing.
                PathToEatingTarget(eatAttackRange);
            }
            
            if (theEntity.Climbing)
                return;
            
            theEntity.SetLookPosition(GetLookTarget());
            
            if (!inRange)
            {
                ManualMoveToEatingTarget(eatAttackRange, yDiff);
            }
            else
            {
                StartEating();
            }
        }
        
        private bool IsInEatingRange(float distSq, float maxSq, float yDiff)
        {
            return distSq <= maxSq && Mathf.Abs(yDiff) < EAT_Y_DIFF_TOLERANCE;
        }
        
        private void PathToEatingTarget(float maxDist)
        {
            // The pre-decrement means the counter only ticks while out of range. A path is
            // requested when it runs out, the entity can navigate, and no path for this entity is
            // already being calculated.
            if (--_pathCounter <= 0 && theEntity.CanNavigatePath() && 
                !GamePath.PathFinderThread.Instance.IsCalculatingPath(theEntity.entityId))
            {
                // Re-arms to 6 plus GetRandom(10) ticks before the next request.
                _pathCounter = (int)(PATH_COUNTER_TICKS_BASE + GetRandom(PATH_COUNTER_RANDOM_EXTRA));
                
                Vector3 movePos = GetMoveToLocation(maxDist);
                theEntity.FindPath(movePos, theEntity.GetMoveSpeedAggro(), true, this);
            }
        }
        
        private void ManualMoveToEatingTarget(float maxDist, float yDiff)
        {
            // Direct movement is only a fallback. It needs a navigator with no path and no plan, a
            // recent path request (counter still positive), and a vertical gap under 2.1.
            if (theEntity.navigator.noPathAndNotPlanningOne() && _pathCounter > 0 && 
                Mathf.Abs(yDiff) < Y_DIFF_THRESHOLD_FOR_PATH_REFRESH)
            {
                theEntity.moveHelper.SetMoveTo(GetMoveToLocation(maxDist), true);
            }
        }
        
        private void StartEating()
        {
            // Stops movement and marks eating on both the task and the entity; the first bite
            // waits for the timeout to count down from 20.
            theEntity.moveHelper.Stop();
            _pathCounter = 0;
            _isEating = true;
            theEntity.IsEating = true;
            _attackTimeout = EAT_INITIAL_TIMEOUT;
            _eatCount = 0;
        }
        
        private void UpdateEatingAction(EntityAlive target, Vector3 bellyPos)
        {
            // Only entities that report limbs turn toward the belly.
            if (theEntity.bodyDamage.HasLimbs)
            {
                theEntity.RotateTo(bellyPos.x, bellyPos.y, bellyPos.z, 8f, 5f);
            }
            
            if (_attackTimeout > 0)
                return;
            
            // The next bite cycle comes after 25 plus GetRandom(10) ticks.
            _attackTimeout = EAT_ATTACK_INTERVAL + GetRandom(EAT_RANDOM_EXTRA);
            
            // Damage and feeding happen only on even counts. With the count starting at 0, the
            // 1st, 3rd and 5th cycles bite, while the blood effect plays on every cycle.
            if ((_eatCount & 1) == 0)
            {
                // Falls back to 35 damage when there is no shared data; the same amount is
                // credited to the shared state through Eat.
                int eatDamage = _data?.HandItemDamage ?? 35;
                theEntity.PlayOneShot("eat_player");
                target.DamageEntity(DamageSource.eat, eatDamage, false, 1f);
                _data?.Eat(eatDamage);
            }
            
            ParticleEffect pe = new ParticleEffect("blood_eat", 
                new Vector3(0f, 0.04f, 0.08f), 1f, Color.white, null, 
                theEntity.entityId, ParticleEffect.Attachment.Head);
            GameManager.Instance.SpawnParticleEffectServer(pe, theEntity.entityId);
            _eatCount++;
        }
        
        private Vector3 GetLookTarget()
        {
            return _targetCorpse ? _targetCorpse.getHeadPosition() : Vector3.zero;
        }
        
        /// <summary>
        /// Returns true for a living revenge target outside the group, or a living attack target
        /// outside the group that targets or seeks revenge on this entity. For a grouped entity
        /// with a role, it also returns true when the group's living shared target is fighting a
        /// group member or this entity.
        /// </summary>
        private bool ShouldStopEatingToDefend()
        {
            EntityAlive revengeTarget = theEntity.GetRevengeTarget();
            if (revengeTarget && revengeTarget.IsAlive() && !_data.IsInSameGroupAs(revengeTarget))
            {
                return true;
            }
            
            EntityAlive attackTarget = theEntity.GetAttackTarget();
            if (attackTarget && attackTarget.IsAlive())
            {
                if (attackTarget.GetAttackTarget() == theEntity || attackTarget.GetRevengeTarget() == theEntity)
                {
                    if (!_data.IsInSameGroupAs(attackTarget))
                    {
                        return true;
                    }
                }
            }
            
            if (_data == null || _data.Group == null || _data.Role == SGAI.GroupRole.None)
            {
                return false;
            }
            
            EntityAlive sharedTarget = _data.Group.SharedTarget;
            if (!sharedTarget || !sharedTarget.IsAlive())
            {
                return false;
            }
            
            EntityAlive sharedTargetAttackTarget = sharedTarget.GetAttackTarget();
            // A shared target that attacks, or seeks revenge on, any group member pulls the feeder
            // away to defend.
            if (sharedTargetAttackTarget && _data.IsInSameGroupAs(sharedTargetAttackTarget))
            {
                return true;
            }
            
            EntityAlive sharedTargetRevengeTarget = sharedTarget.GetRevengeTarget();
            if (sharedTargetRevengeTarget && _data.IsInSameGroupAs(sharedTargetRevengeTarget))
            {
                return true;
            }
            
            if (sharedTarget.GetAttackTarget() == theEntity || sharedTarget.GetRevengeTarget() == theEntity)
            {
                return true;
            }
            
            return false;
        }
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_FEED] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
