/*
 * Picks a threat for the entity to run from and keeps it fleeing until it is the configured safe
 * distance from both where it started and the threat. CanExecute tries sources in a fixed order: a
 * living revenge target outside the group that the shared SGAI data says not to engage, a new or
 * louder player noise that triggers a startle, an ongoing startle, then a nearest-threat scan with
 * a heard-noise fallback. Start records the flee origin, Continue re-checks distances each tick,
 * and EndFlee clears the revenge target once per flee. Update applies panic speed and runs a
 * one-second stuck check that repaths, then rages or rerolls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Singularity.EAI
{
    /// <summary>
    /// Singularity replacement for vanilla EAIRunawayFromEntity.
    /// Flees from hostile entities, deferring to group members and continuing
    /// to flee if they die until safe distance is reached.
    /// Includes stuck detection with repathing and a cornered rage trigger.
    /// </summary>
    public class EAIRunawayFromEntitySG : EAIRunAway
    {
        // Search radius scaling
        private const float SEARCH_RADIUS_SCALE = 0.8f;

        // Stuck detection parameters
        private const float STUCK_WINDOW = 1f; // seconds
        /// <summary>
        /// Fraction of the panic-speed distance the entity must cover in one window to count as
        /// moving; at panic speed 6, anything under 0.6 units per window counts as stuck.
        /// </summary>
        private const float STUCK_RATIO_THRESHOLD = 0.1f;
        /// <summary>
        /// Number of random reroutes HandleStuck tries before it falls through to the rage or reset
        /// branch.
        /// </summary>
        private const int MAX_REPATH_ATTEMPTS = 4;

        // Cornered rage parameters
        private const float CORNERED_RAGE_DURATION = 8f;

        /// <summary>
        /// _flags holds the flag bits that mark a threat; _safeFlags is passed as the second flag
        /// argument to GetEntitiesAround in FindEnemy.
        /// </summary>
        private EntityFlags _flags;
        private EntityFlags _safeFlags;
        /// <summary>
        /// Set when the configured flags contain Corpse; lets dead entities count as threats in
        /// FindEnemy, IsNoiseSourceValid and CanExecute.
        /// </summary>
        private bool _fleeCorpses;
        /// <summary>
        /// Farthest distance at which a heard noise makes its source a threat; falls back to
        /// _safeDistance when hearDistance is not configured.
        /// </summary>
        private float _hearDistance;
        /// <summary>
        /// Distance the entity must put between itself and both the flee start and the enemy before
        /// Continue lets it stop; it also caps the enemy search radius.
        /// </summary>
        private float _safeDistance = 38f;
        /// <summary>
        /// Within this range a non-player candidate counts as seen without a line-of-sight check.
        /// </summary>
        private float _dangerDistance = 4.5f;
        /// <summary>
        /// Minimum player noise volume for the FindEnemy hearing fallback; separate from the fixed
        /// 10 used by the startle branch.
        /// </summary>
        private float _hearThreshold = 8f;
        private EntityAlive _entity;
        /// <summary>
        /// Shared per-entity SGAI data, fetched on first use in CanExecute or FindEnemy; later code
        /// calls into it without null checks.
        /// </summary>
        private SGAI.EData _data;
        /// <summary>
        /// Types fled from regardless of flags or ShouldEngage; subclasses match too, because
        /// IsForcedFleeType uses IsAssignableFrom.
        /// </summary>
        private readonly HashSet<Type> _forceFleeTypes = new HashSet<Type>();

        /// <summary>
        /// Static scratch list shared by every instance; FindEnemy fills it and clears it after
        /// each scan, so it holds nothing between calls.
        /// </summary>
        private static readonly List<Entity> _entityList = new List<Entity>();

        /// <summary>
        /// Destination from FindRandomPos during a startle with no enemy; Continue picks a new one
        /// once the squared distance to it drops under 2, about 1.4 units.
        /// </summary>
        private Vector3 _randomFleeTarget;

        // Tracks the position where a flee sequence started, used to ensure
        // fleeing continues even if the original enemy dies.
        private Vector3 _fleeStartPos;
        /// <summary>
        /// True from Start until the first EndFlee or Reset, so EndFlee does its revenge-target
        /// cleanup only once per flee.
        /// </summary>
        private bool _isFleeing;

        // Track last processed noise info to prevent continuous flee loops
        private EntityAlive _lastNoiseSource;
        /// <summary>
        /// The same player's noise re-triggers the startle check only when it is louder than this;
        /// equal or quieter repeats are ignored.
        /// </summary>
        private float _lastNoiseVolume;

        // Stuck detection fields
        private Vector3 _stuckCheckPos;
        /// <summary>
        /// Seconds counted since _stuckCheckPos was taken, advanced by 0.05 on each Update.
        /// </summary>
        private float _stuckCheckTimer;
        /// <summary>
        /// Stuck detections in a row; reset whenever a window shows enough movement.
        /// </summary>
        private int _stuckAttempts;
        /// <summary>
        /// Reentry guard for HandleStuck; cleared again before HandleStuck returns.
        /// </summary>
        private bool _isStuck;

        /// <summary>
        /// Initializes the AI task.
        /// </summary>
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            _entity = _theEntity;
            MutexBits = 1;

            // Cleared so a freshly initialised entity reacts to the first loud noise it hears.
            _lastNoiseSource = null;
            _lastNoiseVolume = 0f;
            _stuckCheckPos = Vector3.zero;
            _stuckCheckTimer = 0f;
            _stuckAttempts = 0;
            _isStuck = false;
            _isFleeing = false;
        }

        /// <summary>
        /// Sets data from cfgai.xml.
        /// </summary>
        public override void SetData(Dictionary<string, string> data)
        {
            base.SetData(data);
            // Reset before parsing so a reused task does not keep Corpse from an earlier
            // configuration.
            _fleeCorpses = false;

            // Parse flags
            if (data.TryGetValue("flags", out string flagsString) && !string.IsNullOrWhiteSpace(flagsString))
            {
                // Corpse is handled here rather than by ParseEntityFlags: "Zombie,Corpse" becomes
                // "Zombie", and "Corpse" alone becomes null, leaving _flags untouched.
                if (flagsString.Contains("Corpse"))
                {
                    _fleeCorpses = true;
                    flagsString = flagsString.Replace("Corpse", "").Trim(',', ' ');
                    if (string.IsNullOrEmpty(flagsString)) flagsString = null;
                }

                if (!string.IsNullOrEmpty(flagsString))
                {
                    EntityClass.ParseEntityFlags(flagsString, ref _flags);
                }
            }

            if (data.TryGetValue("safeFlags", out string safeFlagsString) && !string.IsNullOrWhiteSpace(safeFlagsString))
            {
                EntityClass.ParseEntityFlags(safeFlagsString, ref _safeFlags);
            }

            // Read before hearDistance below, because hearDistance falls back to the configured
            // safeDistance.
            GetData(data, "safeDistance", ref _safeDistance);
            GetData(data, "dangerDistance", ref _dangerDistance);
            GetData(data, "hearThreshold", ref _hearThreshold);

            // Example: safeDistance 50 and no hearDistance key gives _hearDistance 50.
            _hearDistance = data.TryGetValue("hearDistance", out string hearDistString) && !string.IsNullOrWhiteSpace(hearDistString)
                ? StringParsers.ParseFloat(hearDistString)
                : _safeDistance;

            // Parse forced types
            _forceFleeTypes.Clear();
            // Names are split on commas and trimmed; a name for which GetEntityType returns null
            // is skipped.
            if (data.TryGetValue("forced", out string forcedString) && !string.IsNullOrWhiteSpace(forcedString))
            {
                string[] entityNames = forcedString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string entityName in entityNames)
                {
                    Type entityType = EntityFactory.GetEntityType(entityName.Trim());
                    if (entityType != null)
                    {
                        _forceFleeTypes.Add(entityType);
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the entity can execute this task.
        /// </summary>
        public override bool CanExecute()
        {
            // Fetched on first use; the branches below call into _data without further checks.
            if (_data == null)
            {
                _data = SGAI.GetOrCreate(_entity);
            }

            // Priority 1: Revenge target
            EntityAlive revengeTarget = theEntity.GetRevengeTarget();
            // A living revenge target comes first: group members are forgiven, targets that
            // ShouldEngage accepts lose their revenge status and the checks fall through, and any
            // other becomes the flee source.
            if (revengeTarget != null && revengeTarget.IsAlive())
            {
                if (!_data.IsInSameGroupAs(revengeTarget))
                {
                    if (_data.ShouldEngage(revengeTarget))
                    {
                        theEntity.SetRevengeTarget(null);
                    }
                    else
                    {
                        if (theEntity.GetAttackTarget() != null)
                        {
                            theEntity.SetAttackTarget(null, 0);
                        }
                        enemy = revengeTarget;
                        // Each tick counts as 1/20 s, so a StartleDuration of 3 gives 60 ticks.
                        timeoutTicks = (int)(_data.StartleDuration * 20f);
                        ResetStuckState();
                        // The task starts only if FindFleePos finds a destination; enemy stays set
                        // either way.
                        return FindFleePos(GetFleeFromPos());
                    }
                }
                else
                {
                    theEntity.SetRevengeTarget(null);
                }
            }

            // Priority 2: Player noise
            if (theEntity.noisePlayer != null && theEntity.noisePlayerVolume >= 10f)
            {
                // A trigger needs volume of at least 10 plus a different player or a louder sound
                // than the last one recorded, so one steady noise cannot restart the flee every
                // tick.
                bool isNewSource = theEntity.noisePlayer != _lastNoiseSource;
                bool isLouder = theEntity.noisePlayerVolume > _lastNoiseVolume;

                if (isNewSource || isLouder)
                {
                    // Recorded before TryStartle, so even a failed startle uses up this noise
                    // level.
                    _lastNoiseSource = theEntity.noisePlayer;
                    _lastNoiseVolume = theEntity.noisePlayerVolume;

                    if (_data.TryStartle(theEntity.noisePlayerVolume))
                    {
                        theEntity.SetAttackTarget(null, 0);
                        enemy = theEntity.noisePlayer;
                        timeoutTicks = (int)(_data.StartleDuration * 20f);
                        ResetStuckState();
                        return FindFleePos(GetFleeFromPos());
                    }
                }
            }

            // Priority 3: Startled behavior (Panic)
            if (_data.IsStartled)
            {
                // Clear attack target during startle so we don't attack while panicking; it is
                // kept below as a flee source.
                EntityAlive attackTarget = theEntity.GetAttackTarget();
                if (attackTarget != null)
                {
                    theEntity.SetAttackTarget(null, 0);
                }

                // Try to find actual enemy to flee FROM.
                if (theEntity.noisePlayer != null && theEntity.noisePlayer.IsAlive())
                {
                    // The noise player takes precedence over the cleared attack target as the flee
                    // source.
                    enemy = theEntity.noisePlayer;
                }
                else if (attackTarget != null && attackTarget.IsAlive())
                {
                    enemy = attackTarget;
                }
                else
                {
                    enemy = null;
                    // During startle with no known enemy, flee to random position to get away from nearby threats
                    bool foundRandomFlee = FindRandomPos();
                    if (foundRandomFlee)
                    {
                        _randomFleeTarget = targetPos;
                    }
                    timeoutTicks = (int)(_data.StartleDuration * 20f);
                    ResetStuckState();
                    // Returning here means a startle with no enemy never reaches FindEnemy.
                    return foundRandomFlee;
                }

                bool found = FindFleePos(GetFleeFromPos());
                timeoutTicks = (int)(_data.StartleDuration * 20f);
                ResetStuckState();
                return found;
            }

            // Priority 4: Enemy detection
            FindEnemy();

            // FindEnemy always overwrites enemy, so a target from an earlier run does not carry
            // over.
            if (enemy == null)
            {
                return false;
            }

            // Dead enemies: flee only if fleeing from corpses is enabled
            if (enemy.IsDead())
            {
                // Corpse flight skips the ShouldEngage check below.
                if (_fleeCorpses)
                {
                    bool foundCorpse = FindFleePos(GetFleeFromPos());
                    ResetStuckState();
                    return foundCorpse;
                }

                enemy = null;
                return false;
            }

            // Forced‑flee third‑party types
            if (IsForcedFleeType(enemy))
            {
                // Forced types are fled from even when ShouldEngage would choose to fight.
                bool found = FindFleePos(GetFleeFromPos());
                ResetStuckState();
                return found;
            }

            // Normal group awareness
            if (_data.ShouldEngage(enemy))
            {
                // When the SGAI data decides to engage, this task drops the enemy and stays idle.
                enemy = null;
                return false;
            }

            bool foundFlee = FindFleePos(GetFleeFromPos());
            ResetStuckState();
            return foundFlee;
        }

        /// <summary>
        /// Called when starting the fleeing task.
        /// </summary>
        public override void Start()
        {
            base.Start();
            // Continue measures from this spot, so the entity keeps running until it is
            // _safeDistance away from here even if the enemy dies.
            _fleeStartPos = theEntity.position;
            _isFleeing = true;
        }

        /// <summary>
        /// Determines if fleeing should continue.
        /// </summary>
        public override bool Continue()
        {
            // If we're in Startle mode, handle differently - don't require enemy
            if (_data.IsStartled)
            {
                // During a startle the distance checks further down are skipped; the attack target
                // is cleared each tick and base.Continue decides when to stop.
                if (theEntity.GetAttackTarget() != null)
                {
                    theEntity.SetAttackTarget(null, 0);
                }

                // If no enemy but startled, just continue moving to flee position
                if (enemy == null)
                {
                    // Check if we've reached our flee target
                    if (theEntity.GetDistanceSq(_randomFleeTarget) < 2f)
                    {
                        // Try to find a new flee position
                        if (FindRandomPos())
                        {
                            // Reaching the random target early restarts the startle timer with a
                            // fresh destination.
                            _randomFleeTarget = targetPos;
                            timeoutTicks = (int)(_data.StartleDuration * 20f);
                            ResetStuckState();
                            return true;
                        }
                    }

                    // Continue with base behavior
                    return base.Continue();
                }
                else
                {
                    // If we found an enemy during startle, continue base behavior
                    return base.Continue();
                }
            }

            // Outside a startle, a missing enemy ends the flee at once.
            if (enemy == null)
            {
                EndFlee();
                return false;
            }

            // Computed once per tick and reused by the dead-enemy and minimum-distance checks.
            float distFromFleeStart = Vector3.Distance(theEntity.position, _fleeStartPos);

            // If the enemy dies, stop chasing but keep fleeing until safe distance
            if (enemy.IsDead())
            {
                // Example: with safeDistance 38, if the enemy dies 20 units into the flight, the
                // entity keeps running until it is 38 units from where it started.
                if (distFromFleeStart >= _safeDistance)
                {
                    EndFlee();
                    return false;
                }

                return base.Continue();
            }

            // If enemy is no longer alive (despawned, etc.), end flee
            if (!enemy.IsAlive())
            {
                EndFlee();
                return false;
            }

            // Enforce minimum flee distance from the original flee start position.
            if (distFromFleeStart < _safeDistance)
            {
                return base.Continue();
            }

            // Both checks must pass: far from original position AND far from enemy
            if (theEntity.GetDistanceSq(enemy) < _safeDistance * _safeDistance)
            {
                return base.Continue();
            }

            // Forced types keep the entity running after both distance checks pass, with no
            // distance limit, until base.Continue ends it.
            if (IsForcedFleeType(enemy))
            {
                return base.Continue();
            }

            // The return value is discarded; the flee ends either way.
            _data.ShouldEngage(enemy);
            EndFlee();
            return false;
        }

        /// <summary>
        /// Updates the task state.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // Normal speed while swimming, otherwise panic speed, reapplied every tick.
            theEntity.navigator.setMoveSpeed(
                theEntity.IsSwimming()
                    ? theEntity.GetMoveSpeed()
                    : theEntity.GetMoveSpeedPanic());

            // Stuck detection check
            if (timeoutTicks > 0 && !theEntity.navigator.noPathAndNotPlanningOne() && !_isStuck)
            {
                // Each Update counts as 0.05 s, so with STUCK_WINDOW 1 the check runs every 20
                // updates.
                _stuckCheckTimer += 0.05f;
                if (_stuckCheckTimer >= STUCK_WINDOW)
                {
                    float actualDist = Vector3.Distance(_stuckCheckPos, theEntity.position);
                    // Example: panic speed 5 gives maxPossible 5; moving 0.4 gives a ratio of
                    // 0.08, under 0.1, so HandleStuck runs. A zero speed gives ratio 0 and also
                    // counts as stuck.
                    float maxPossible = theEntity.GetMoveSpeedPanic() * STUCK_WINDOW;
                    float ratio = maxPossible > 0 ? actualDist / maxPossible : 0;

                    if (ratio < STUCK_RATIO_THRESHOLD)
                    {
                        HandleStuck();
                    }
                    else
                    {
                        _stuckAttempts = 0;
                        _isStuck = false;
                    }

                    // The next window starts from here whatever the result was.
                    _stuckCheckPos = theEntity.position;
                    _stuckCheckTimer = 0f;
                }
            }
            else
            {
                // Outside a timed flee with a path, the stuck state is held at rest so the next
                // window starts fresh.
                _stuckCheckTimer = 0f;
                _stuckAttempts = 0;
                _isStuck = false;
                _stuckCheckPos = theEntity.position;
            }
        }

        /// <summary>
        /// Gets the position to flee from.
        /// </summary>
        public override Vector3 GetFleeFromPos()
        {
            // With no enemy, the flee is measured from the entity's own position.
            return enemy != null ? enemy.position : theEntity.position;
        }

        /// <summary>
        /// Resets stuck state.
        /// </summary>
        private void ResetStuckState()
        {
            _stuckCheckPos = theEntity.position;
            _stuckCheckTimer = 0f;
            _stuckAttempts = 0;
            _isStuck = false;
        }

        /// <summary>
        /// Handles stuck condition.
        /// </summary>
        private void HandleStuck()
        {
            // _isStuck is set only inside this method and cleared on every return.
            if (_isStuck) return;

            _isStuck = true;
            _stuckAttempts++;

            if (_stuckAttempts <= MAX_REPATH_ATTEMPTS)
            {
                if (FindRandomPos())
                {
                    pathTicks = 0;
                    _isStuck = false;
                    return;
                }
                else
                {
                    // A failed reroll jumps past the limit, so the next stuck window goes straight
                    // to rage or reset instead of retrying.
                    _stuckAttempts = MAX_REPATH_ATTEMPTS + 1;
                    _isStuck = false;
                    return;
                }
            }

            // Rage is used only when RageChance is above zero; it clears the enemy and timeout,
            // stops movement and ends the flee.
            if (_data != null && _data.RageChance > 0f)
            {
                _data.Rage(CORNERED_RAGE_DURATION, applyRageThreshold: true);
                enemy = null;
                timeoutTicks = 0;
                theEntity.SetAttackTarget(null, 0);
                theEntity.moveHelper.Stop();
                EndFlee();
            }
            else
            {
                // Without rage, the counter restarts and a new random destination is tried; if
                // none is found the timeout is cut to 20 ticks, one second.
                _stuckAttempts = 0;
                _isStuck = false;

                if (FindRandomPos())
                {
                    pathTicks = 0;
                }
                else
                {
                    timeoutTicks = 20;
                }
            }

            _isStuck = false;
            _stuckAttempts = 0;
        }

        /// <summary>
        /// Finds the closest hostile entity in the specified radius.
        /// </summary>
        private void FindEnemy()
        {
            enemy = null;

            if (_data == null)
            {
                _data = SGAI.GetOrCreate(_entity);
            }

            // Example: see distance 50 and safeDistance 38 give a search radius of 38 × 0.8 =
            // 30.4.
            float baseRadius = Mathf.Min(theEntity.GetSeeDistance(), _safeDistance);
            float searchRadius = baseRadius * SEARCH_RADIUS_SCALE;

            theEntity.world.GetEntitiesAround(
                EntityFlags.None,
                _safeFlags,
                theEntity.position,
                searchRadius,
                _entityList);

            float minDistanceSq = float.MaxValue;

            foreach (Entity entity in _entityList)
            {
                EntityAlive candidate = entity as EntityAlive;
                if (candidate == null || candidate == theEntity)
                    continue;

                // Group members are never threats, even with matching flags or a forced type.
                if (_data.IsInSameGroupAs(candidate))
                    continue;

                bool isEnemy = false;

                if ((entity.entityFlags & _flags) != 0)
                {
                    isEnemy = true;
                }
                else if (_fleeCorpses && candidate.IsDead())
                {
                    // Reached only after the flag test above failed, so this admits a dead entity
                    // only when _flags is zero.
                    if (_flags == 0 || (entity.entityFlags & _flags) != 0)
                    {
                        isEnemy = true;
                    }
                }

                if (!isEnemy && IsForcedFleeType(candidate))
                {
                    isEnemy = true;
                }

                if (!isEnemy)
                    continue;

                // Players are ranked by the manager's see distance to them, not their actual
                // distance, and must pass line-of-sight, stealth and ignore checks.
                if (candidate is EntityPlayer player)
                {
                    float seeDist = manager.GetSeeDistance(player);
                    float distSq = seeDist * seeDist;
                    if (distSq < minDistanceSq
                        && theEntity.CanSee(player)
                        && theEntity.CanSeeStealth(seeDist, player.Stealth.lightLevel)
                        && !player.IsIgnoredByAI())
                    {
                        minDistanceSq = distSq;
                        enemy = player;
                    }
                }
                else
                {
                    float distSq = theEntity.GetDistanceSq(candidate);
                    // Non-players within _dangerDistance count as seen even without line of sight
                    // or when ignored by AI, since && binds tighter than ||.
                    bool canSee = distSq <= _dangerDistance * _dangerDistance
                        || theEntity.CanSee(candidate) && !candidate.IsIgnoredByAI();

                    if (distSq < minDistanceSq && canSee)
                    {
                        minDistanceSq = distSq;
                        enemy = candidate;
                    }
                }
            }

            // Cleared so the shared static list is empty for the next caller.
            _entityList.Clear();

            // Hearing is used only when no visible threat was found.
            if (enemy == null && theEntity.noisePlayer != null)
            {
                EntityAlive noiseSource = theEntity.noisePlayer;

                // Example: volume 9 against threshold 8, with the source 30 away and hearDistance
                // 38, passes if the source's flags, type or corpse state qualify.
                if (theEntity.noisePlayerVolume >= _hearThreshold
                    && IsNoiseSourceValid(noiseSource)
                    && theEntity.GetDistance(noiseSource) <= _hearDistance
                    && !_data.IsInSameGroupAs(noiseSource)
                    && !noiseSource.IsIgnoredByAI())
                {
                    enemy = noiseSource;
                }
            }
        }

        /// <summary>
        /// Checks if the candidate belongs to any explicitly forced flee type.
        /// </summary>
        private bool IsForcedFleeType(EntityAlive candidate)
        {
            if (candidate == null)
                return false;

            Type candidateType = candidate.GetType();
            foreach (Type forcedType in _forceFleeTypes)
            {
                if (forcedType.IsAssignableFrom(candidateType))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a given noise source is valid to flee from.
        /// </summary>
        private bool IsNoiseSourceValid(EntityAlive source)
        {
            if (source == null)
                return false;

            // A noise source qualifies by forced type, a matching flag bit, or being dead while
            // corpses are fled.
            return IsForcedFleeType(source)
                || (source.entityFlags & _flags) != 0
                || (_fleeCorpses && source.IsDead());
        }

        /// <summary>
        /// Clears revenge target once the AI has reached safety.
        /// </summary>
        private void EndFlee()
        {
            // Continue and HandleStuck can both call this; the guard keeps the cleanup to once per
            // flee.
            if (!_isFleeing) return;
            _isFleeing = false;

            EntityAlive revengeTarget = theEntity.GetRevengeTarget();
            if (revengeTarget != null)
            {
                // A living revenge target outside the group is kept, so the next CanExecute can
                // flee from it again.
                if (!revengeTarget.IsAlive() || _data.IsInSameGroupAs(revengeTarget))
                {
                    theEntity.SetRevengeTarget(null);
                }
            }
        }

        /// <summary>
        /// Resets state between activations.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            // Clears flee and stuck state but keeps the noise memory, so a repeated quiet noise
            // still does not retrigger after a reset.
            _isFleeing = false;
            _fleeStartPos = Vector3.zero;
            _stuckCheckPos = Vector3.zero;
            _stuckCheckTimer = 0f;
            _stuckAttempts = 0;
            _isStuck = false;
        }

        /// <summary>
        /// Calls and their string arguments are compiled out unless DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_FLEE] {_entity?.EntityName} ({_entity?.entityId}): {message}");
        }
    }
}
