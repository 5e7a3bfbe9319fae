/*
 * Chooses what an entity should attack, avoid or eat. CanExecute first drops any target while the
 * entity is startled, then takes the group's shared target if there is a usable one. Otherwise it
 * builds the set of allowed types, scores the current attack target, revenge target and noise
 * source, and scans nearby entities, keeping the candidate with the highest priority and, on a
 * tie, the nearest one. Priorities 1 to 4 mean engage and 5 or 6 mean a living candidate to leave
 * alone. Start then sets or clears the attack target, and Continue keeps it while it lives and
 * stays visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Singularity.EAI
{
    /// <summary>
    /// Each entity gets its own instance; _data is fetched on the first CanExecute and reused, and
    /// _targetEntity only carries the choice from CanExecute to Start.
    /// </summary>
    public class EAISetTargetSG : EAITarget
    {
        /// <summary>
        /// Per-class entries from the "class" setting; keys also match subclasses because
        /// IsAllowedType uses IsAssignableFrom, and of the pair only notice is read, by
        /// GetLivingRange.
        /// </summary>
        private readonly Dictionary<Type, (float explode, float notice)> _livingTargetOverrides = [];
        /// <summary>
        /// When non-empty, limits which dead entities can be eaten and also admits corpses whose
        /// types are outside the living target set.
        /// </summary>
        private readonly HashSet<Type> _corpseTypes = [];
        /// <summary>
        /// Rolled once in SetData from cannibalismChance; when false, corpses of exactly this
        /// entity's runtime type are refused.
        /// </summary>
        private bool _isCannibalistic = false;
        private bool _alwaysHungry = false;
        /// <summary>
        /// A corpse must share at least one of these flags unless this is set to None.
        /// </summary>
        private EntityFlags _corpseFlags = EntityFlags.Edible;
        /// <summary>
        /// Search radius for corpses, separate from the living range; ScanWorld queries the larger
        /// of the two.
        /// </summary>
        private float _corpseRadius = 50f;
        private bool _seeRequired = true;
        /// <summary>
        /// Living candidates this close skip the line-of-sight test, though players must still pass
        /// the stealth check.
        /// </summary>
        private float _dangerDistance = 4.5f;

        /// <summary>
        /// Duration passed to SetAttackTarget whenever a target is engaged.
        /// </summary>
        private const int ATTACK_TARGET_DURATION_TICKS = 600;
        private const float EXECUTE_DELAY = 0.2f;
        /// <summary>
        /// Highest priority that makes CanExecute engage; 5 and 6 are the avoid cases.
        /// </summary>
        private const int ENGAGE_PRIORITY_MAX = 4;
        /// <summary>
        /// Static scratch list shared by every instance; ScanWorld fills it and clears it after its
        /// loop so the next scan starts empty.
        /// </summary>
        private static readonly List<Entity> _entityList = [];

        private EntityAlive _targetEntity;
        /// <summary>
        /// Fetched from SGAI on the first CanExecute; later methods read it without a null check,
        /// so CanExecute must have run first.
        /// </summary>
        private SGAI.EData _data;

        public override void SetData(Dictionary<string, string> data)
        {
            base.SetData(data);

            // Cleared first so a repeated SetData replaces the overrides rather than merging into
            // them.
            _livingTargetOverrides.Clear();
            // Read as repeating triples class,explode,notice; "zombieA,5,30,zombieB" gives zombieA
            // (5, 30) and zombieB (0, 0), because missing numbers default to 0. Unknown class
            // names are dropped without an error.
            if (data.TryGetValue("class", out var val) && !string.IsNullOrWhiteSpace(val))
            {
                var items = val.Split(',', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < items.Length; i += 3)
                {
                    string entityClass = items[i];
                    float explode = (i + 1 < items.Length) ? StringParsers.ParseFloat(items[i + 1]) : 0f;
                    float notice = (i + 2 < items.Length) ? StringParsers.ParseFloat(items[i + 2]) : 0f;

                    var type = EntityFactory.GetEntityType(entityClass);
                    if (type != null)
                    {
                        _livingTargetOverrides[type] = (explode, notice);
                    }
                }
            }

            _corpseTypes.Clear();
            if (data.TryGetValue("corpseClass", out val) && !string.IsNullOrWhiteSpace(val))
            {
                foreach (var name in val.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var type = EntityFactory.GetEntityType(name);
                    if (type != null)
                        _corpseTypes.Add(type);
                }
            }

            // ParseEntityFlags writes into the current value, so the default Edible stays when the
            // key is absent.
            if (data.TryGetValue("corpseFlags", out val))
                EntityClass.ParseEntityFlags(val, ref _corpseFlags);

            GetData(data, "corpseRadius", ref _corpseRadius);

            // A chance of 0.25 makes about one entity in four cannibalistic; the roll stays fixed
            // for this task instance.
            if (data.TryGetValue("cannibalismChance", out val) && !string.IsNullOrWhiteSpace(val))
            {
                var chance = StringParsers.ParseFloat(val);
                _isCannibalistic = UnityEngine.Random.value <= chance;
            }

            if (data.TryGetValue("alwaysHungry", out val) && !string.IsNullOrWhiteSpace(val))
                _alwaysHungry = StringParsers.ParseBool(val);

            if (data.TryGetValue("seeRequired", out val) && !string.IsNullOrWhiteSpace(val))
                _seeRequired = StringParsers.ParseBool(val);

            GetData(data, "dangerDistance", ref _dangerDistance);
        }

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            executeDelay = EXECUTE_DELAY;
            // MutexBits 1 is the same bit that EAITrackPreySG sets.
            MutexBits = 1;
        }

        public override bool CanExecute()
        {
            _data ??= SGAI.GetOrCreate(theEntity);

            // A startled entity drops its current attack target and this task stays idle.
            if (_data.IsStartled)
            {
                if (theEntity.GetAttackTarget() != null)
                    theEntity.SetAttackTarget(null, 0);
                return false;
            }

            // Copies the configured flag into the shared SGAI data on every poll.
            _data.AlwaysHungry = _alwaysHungry;

            // A usable group target skips the whole scan; Start then applies it.
            if (TryAdoptSharedTarget())
                return true;

            // With no target types and no corpse settings there is nothing to look for.
            if (!BuildTargetTypes(out var targetTypes))
                return false;

            EntityAlive bestCandidate = null;
            // -1 lets any real priority (1 to 6) win the first comparison in TryAssignCandidate.
            int bestPriority = -1;
            float bestDistSq = float.MaxValue;

            // Attack, revenge and noise targets are scored first, and ScanWorld skips the first
            // two so they are not scored twice.
            EvaluateInitialCandidates(targetTypes, ref bestCandidate, ref bestPriority, ref bestDistSq);

            ScanWorld(targetTypes, ref bestCandidate, ref bestPriority, ref bestDistSq);

            // A best priority of 2, for example, becomes the attack target for 600 ticks.
            if (bestCandidate != null && bestPriority >= 1 && bestPriority <= ENGAGE_PRIORITY_MAX)
            {
                _targetEntity = bestCandidate;
                theEntity.SetAttackTarget(bestCandidate, ATTACK_TARGET_DURATION_TICKS);
                return true;
            }
            else if (bestCandidate != null && bestPriority >= 5 && bestPriority <= 6)
            {
                _targetEntity = null;
                return true;
            }

            return false;
        }

        public override void Start()
        {
            base.Start();

            if (_targetEntity != null)
            {
                theEntity.SetAttackTarget(_targetEntity, ATTACK_TARGET_DURATION_TICKS);
                theEntity.ConditionalTriggerSleeperWakeUp();

                // A target is published to the group only when it attacks or avenges on this
                // entity or a member; other members then take it up in TryAdoptSharedTarget.
                if (_data.Role != SGAI.GroupRole.None && _data.Group != null)
                {
                    if (IsThreatTarget(_targetEntity))
                        _data.Group.SharedTarget = _targetEntity;
                }
            }
            else if (theEntity.GetAttackTarget() != null)
            {
                theEntity.SetAttackTarget(null, 0);
            }

            // Cleared so a later Start cannot reuse an old choice.
            _targetEntity = null;
        }

        public override bool Continue()
        {
            var currentTarget = theEntity.GetAttackTarget();
            if (currentTarget == null || !currentTarget.IsAlive())
                return false;

            // Losing sight ends the task, except that a player can still be held while the stealth
            // check at their light level passes.
            if (_seeRequired && !theEntity.CanSee(currentTarget))
            {
                if (currentTarget is EntityPlayer player)
                {
                    float maxSeeDistance = manager.GetSeeDistance(player);
                    if (!theEntity.CanSeeStealth(maxSeeDistance, player.Stealth.lightLevel))
                        return false;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        public override void Reset()
        {
            base.Reset();
            _targetEntity = null;
        }

        private bool TryAdoptSharedTarget()
        {
            // Only an entity with no attack target takes the group's target.
            if (theEntity.GetAttackTarget() != null)
                return false;

            if (_data?.Group == null)
                return false;

            if (_data.IsStartled)
            {
                if (theEntity.GetAttackTarget() != null)
                    theEntity.SetAttackTarget(null, 0);
                return false;
            }

            var sharedTarget = _data.Group.SharedTarget;
            if (sharedTarget == null)
                return false;

            // Dead or same-group shared targets are removed from the group so other members stop
            // taking them; targets ignored by AI are left in place.
            if (sharedTarget.IsDead())
            {
                _data.Group.SharedTarget = null;
                return false;
            }

            if (_data.IsInSameGroupAs(sharedTarget))
            {
                _data.Group.SharedTarget = null;
                return false;
            }

            if (sharedTarget.IsIgnoredByAI())
                return false;

            _targetEntity = sharedTarget;
            return true;
        }

        private bool BuildTargetTypes(out HashSet<Type> targetTypes)
        {
            // Union of the per-class overrides and the group's shared types.
            targetTypes = [];
            if (_livingTargetOverrides.Count > 0)
            {
                foreach (var type in _livingTargetOverrides.Keys)
                    targetTypes.Add(type);
            }

            if (_data.Group != null && _data.Group.SharedTargetTypes.Count > 0)
            {
                foreach (var type in _data.Group.SharedTargetTypes)
                    targetTypes.Add(type);
            }

            // With no living types but corpse settings present, EntityAlive is used, and because
            // matching includes subclasses any nearby entity then passes the type test.
            if (targetTypes.Count == 0)
            {
                if (_corpseTypes.Count > 0 || _corpseFlags != 0)
                    targetTypes.Add(typeof(EntityAlive));
            }

            return targetTypes.Count > 0;
        }

        /// <summary>
        /// Calls disappear unless DEBUG is defined, and so does building the message string.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_TARGET] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }

        private void EvaluateInitialCandidates(
            HashSet<Type> targetTypes,
            ref EntityAlive best,
            ref int bestPriority,
            ref float bestDistSq)
        {
            // The initial candidates use only the living range, even when they are dead.
            float maxRange = GetLivingRange();
            float maxRangeSq = maxRange * maxRange;

            EntityAlive attackTarget = theEntity.GetAttackTarget();
            if (attackTarget != null)
            {
                float distSq = (attackTarget.position - theEntity.position).sqrMagnitude;
                if (distSq <= maxRangeSq)
                {
                    EvaluateCandidate(attackTarget, targetTypes, ref best, ref bestPriority, ref bestDistSq);
                }
            }

            // A revenge target out of range is forgotten instead of scored.
            EntityAlive revengeTarget = theEntity.GetRevengeTarget();
            if (revengeTarget != null && revengeTarget != attackTarget)
            {
                float distSq = (revengeTarget.position - theEntity.position).sqrMagnitude;
                if (distSq <= maxRangeSq)
                {
                    EvaluateCandidate(revengeTarget, targetTypes, ref best, ref bestPriority, ref bestDistSq);
                }
                else
                {
                    theEntity.SetRevengeTarget(null);
                }
            }

            EntityAlive noisePlayer = theEntity.noisePlayer;
            // Only a noise source that actually made noise and has not been scored already is
            // considered.
            if (noisePlayer != null
                && theEntity.noisePlayerVolume > 0f
                && noisePlayer != attackTarget
                && noisePlayer != revengeTarget)
            {
                float distSq = (noisePlayer.position - theEntity.position).sqrMagnitude;
                if (distSq <= maxRangeSq && IsAllowedType(noisePlayer, targetTypes))
                {
                    EvaluateCandidate(noisePlayer, targetTypes, ref best, ref bestPriority, ref bestDistSq);

                    // If nothing at all qualified, for instance because the player could not be
                    // seen, the entity investigates a breadcrumb position instead. A player 20
                    // away gives 18, a noiseSeekDist of 15 caps that to 15, and on a blood moon it
                    // becomes a quarter of noiseSeekDist whatever the distance; RandomFloat then
                    // scales it.
                    if (best == null && noisePlayer is EntityPlayer playerNoise)
                    {
                        float dBreadcrumb = (playerNoise.position - theEntity.position).magnitude * 0.9f;
                        if (dBreadcrumb > manager.noiseSeekDist)
                            dBreadcrumb = manager.noiseSeekDist;

                        if (theEntity.IsBloodMoon)
                            dBreadcrumb = manager.noiseSeekDist * 0.25f;

                        // Investigate time: a RandomFloat of 0.5 gives (int)45 × 20 = 900 ticks
                        // before CalcInvestigateTicks adjusts it.
                        theEntity.SetInvestigatePosition(
                            playerNoise.GetBreadcrumbPos(dBreadcrumb * RandomFloat),
                            theEntity.CalcInvestigateTicks((int)(30f + RandomFloat * 30f) * 20, playerNoise));
                        theEntity.PlayOneShot(theEntity.GetSoundSense());
                    }
                }
            }
        }

        private void ScanWorld(
            HashSet<Type> targetTypes,
            ref EntityAlive best,
            ref int bestPriority,
            ref float bestDistSq)
        {
            float livingRange = GetLivingRange();
            float corpseRange = GetCorpseRange();
            float maxRange = Mathf.Max(livingRange, corpseRange);

            // One query covers both ranges; with living 30 and corpse 50 the radius is 50, and
            // afterwards a living entity at 40 is dropped while a corpse at 40 is kept.
            theEntity.world.GetEntitiesAround(EntityFlags.All, theEntity.position, maxRange, _entityList);

            foreach (var entity in _entityList)
            {
                if (entity is not EntityAlive candidate)
                    continue;

                // The current attack and revenge targets were already scored in
                // EvaluateInitialCandidates.
                if (candidate == null
                    || candidate == theEntity
                    || candidate == theEntity.GetAttackTarget()
                    || candidate == theEntity.GetRevengeTarget())
                    continue;

                if (_data != null && _data.IsInSameGroupAs(candidate))
                    continue;

                float distSq = (candidate.position - theEntity.position).sqrMagnitude;
                bool isCorpse = candidate.IsDead();

                if (isCorpse)
                {
                    if (distSq > corpseRange * corpseRange)
                        continue;
                }
                else
                {
                    if (distSq > livingRange * livingRange)
                        continue;
                }

                EvaluateCandidate(candidate, targetTypes, ref best, ref bestPriority, ref bestDistSq);
            }

            _entityList.Clear();
        }

        private bool IsThreatTarget(EntityAlive target)
        {
            if (target == null)
                return false;

            // True when the target is attacking or avenging on this entity or on any member of its
            // group.
            if (target.GetAttackTarget() == theEntity
                || target.GetRevengeTarget() == theEntity
                || (target.GetAttackTarget() != null && _data.IsInSameGroupAs(target.GetAttackTarget()))
                || (target.GetRevengeTarget() != null && _data.IsInSameGroupAs(target.GetRevengeTarget())))
            {
                return true;
            }

            return false;
        }

        private float GetLivingRange()
        {
            // Largest positive notice among the overrides, so notices 0, 20 and 35 give 35; if
            // none is positive, the entity's see distance is used.
            float max = 0f;
            foreach (var kvp in _livingTargetOverrides)
            {
                if (kvp.Value.notice > 0f)
                    max = Mathf.Max(max, kvp.Value.notice);
            }
            if (max <= 0f) max = theEntity.GetSeeDistance();
            return max;
        }

        private float GetCorpseRange() => _corpseRadius;

        private void EvaluateCandidate(
            EntityAlive candidate,
            HashSet<Type> targetTypes,
            ref EntityAlive best,
            ref int bestPriority,
            ref float bestDistSq)
        {
            if (candidate == null || candidate == theEntity)
                return;

            if (_data != null && _data.IsInSameGroupAs(candidate))
                return;

            // A candidate passes if it matches the target types, or if it is dead and matches a
            // corpse type.
            if (!IsAllowedType(candidate, targetTypes) && !(candidate.IsDead() && IsAllowedType(candidate, _corpseTypes)))
                return;

            if (_data != null && _data.IsInSameGroupAs(candidate))
                return;

            bool isDead = candidate.IsDead();

            // Corpses count only while the entity is hungry.
            if (isDead && !IsHungry())
                return;

            if (candidate.IsIgnoredByAI())
                return;

            float dist = Mathf.Sqrt((candidate.position - theEntity.position).sqrMagnitude);

            // Visibility is tested for living candidates only; corpses in range need no sight.
            if (!isDead)
            {
                // Inside danger distance, non-players are accepted without sight, while players
                // must still pass the stealth check.
                if (dist <= _dangerDistance)
                {
                    if (candidate is EntityPlayer playerCandidate)
                    {
                        float maxSeeDistance = manager.GetSeeDistance(playerCandidate);
                        if (!theEntity.CanSeeStealth(maxSeeDistance, playerCandidate.Stealth.lightLevel))
                            return;
                    }
                }
                else if (_seeRequired && !theEntity.CanSee(candidate))
                {
                    if (candidate is EntityPlayer playerCandidate)
                    {
                        float maxSeeDistance = manager.GetSeeDistance(playerCandidate);
                        if (!theEntity.CanSeeStealth(maxSeeDistance, playerCandidate.Stealth.lightLevel))
                            return;
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // ShouldEngage decides between engage and avoid in every living branch below.
            bool localShouldEngage = _data.ShouldEngage(candidate);

            bool isRevengeTarget = candidate == theEntity.GetRevengeTarget();
            bool isHostile = candidate.GetAttackTarget() == theEntity
                          || candidate.GetRevengeTarget() == theEntity;

            bool isLivingPlayer = candidate is EntityPlayer && candidate.IsAlive();

            int priority = -1;

            // Priorities: 6 is hostile, revenge or player but not to be engaged; 5 is any other
            // living entity not to be engaged; 4 is hostile, revenge or player to be engaged; 3 is
            // engageable and attacking a group member; 2 is any other engageable living entity; 1
            // is an edible corpse.
            if (!isDead)
            {
                if (isRevengeTarget || isHostile || isLivingPlayer)
                {
                    if (!localShouldEngage)
                    {
                        priority = 6;
                        // The avoid branches clear the current attack target at once, during
                        // scoring, whether or not this candidate ends up best.
                        theEntity.SetAttackTarget(null, 0);
                        TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                    }
                    else
                    {
                        priority = 4;
                        TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                    }
                }
                else if (!localShouldEngage && candidate.IsAlive())
                {
                    priority = 5;
                    theEntity.SetAttackTarget(null, 0);
                    TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                }
                else if (localShouldEngage && IsAttackingGroupMember(candidate))
                {
                    priority = 3;
                    // Publishing happens during scoring, so the group hears of the attacker even
                    // if a higher priority wins here.
                    if (_data.Role != SGAI.GroupRole.None && _data.Group != null)
                    {
                        _data.Group.SharedTarget = candidate;
                        _data.Group.ReportSenseSuccess();
                    }
                    TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                }
                else if (localShouldEngage && candidate.IsAlive())
                {
                    priority = 2;
                    TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                }
            }
            else
            {
                if (IsHungry() && IsEdibleCorpse(candidate))
                {
                    // A corpse is considered only while nothing better than a corpse has been
                    // found; a later living candidate can still replace it.
                    if (best == null || bestPriority <= 1)
                    {
                        priority = 1;
                        TryAssignCandidate(candidate, priority, ref best, ref bestPriority, ref bestDistSq);
                    }
                }
            }
        }

        private void TryAssignCandidate(EntityAlive candidate, int priority, ref EntityAlive best, ref int bestPriority, ref float bestDistSq)
        {
            if (candidate == null) return;
            float distSq = (candidate.position - theEntity.position).sqrMagnitude;

            // A higher priority wins outright and a tie goes to the nearer one: priority 4 at
            // distSq 400 beats priority 2 at 25, and priority 2 at 25 beats priority 2 at 100.
            if (priority > bestPriority || (priority == bestPriority && distSq < bestDistSq))
            {
                best = candidate;
                bestPriority = priority;
                bestDistSq = distSq;
            }
        }

        /// <summary>
        /// Matches subclasses too, so a set holding EntityAlive admits every type derived from it.
        /// </summary>
        private bool IsAllowedType(EntityAlive entity, HashSet<Type> targetTypes)
        {
            var entityType = entity.GetType();
            foreach (var type in targetTypes)
            {
                if (type.IsAssignableFrom(entityType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The configured override wins; otherwise the shared SGAI hunger state decides.
        /// </summary>
        private bool IsHungry() => _alwaysHungry || (_data != null && _data.IsHungry);

        private bool IsEdibleCorpse(EntityAlive corpse)
        {
            if (corpse == null || !corpse.IsDead()) return false;

            // With corpse types configured, the corpse must derive from one of them.
            if (_corpseTypes.Count > 0)
            {
                bool match = false;
                var corpseType = corpse.GetType();
                foreach (var allowedType in _corpseTypes)
                {
                    if (allowedType.IsAssignableFrom(corpseType))
                    {
                        match = true;
                        break;
                    }
                }
                if (!match) return false;
            }

            // Zombies skip animal corpses unless the static toggle on EAISetNearestCorpseAsTarget
            // allows them.
            if (theEntity is EntityZombie 
                && !EAISetNearestCorpseAsTarget.ZombiesEatAnimalCorpses 
                && (corpse is EntityAnimal || corpse is EntityEnemyAnimal))
                return false;

            // Compares exact runtime types, so a subclass or sibling type does not count as the
            // same kind.
            if (!_isCannibalistic && corpse.GetType() == theEntity.GetType())
                return false;

            if (_corpseFlags != EntityFlags.None && (corpse.entityFlags & _corpseFlags) == EntityFlags.None)
                return false;

            return true;
        }

        /// <summary>
        /// Needs a group role and a group; true when the candidate's attack or revenge target
        /// belongs to this entity's group.
        /// </summary>
        private bool IsAttackingGroupMember(EntityAlive candidate)
        {
            if (_data == null || _data.Role == SGAI.GroupRole.None || _data.Group == null)
                return false;

            var attackTarget = candidate.GetAttackTarget();
            if (attackTarget != null && _data.IsInSameGroupAs(attackTarget))
                return true;

            var revengeTarget = candidate.GetRevengeTarget();
            return revengeTarget != null && _data.IsInSameGroupAs(revengeTarget);
        }
    }
}
