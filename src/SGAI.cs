using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Singularity.EAI
{
    /// <summary>
    /// One shared record per creature, so that all of a creature's tasks, and all the creatures of
    /// one pack, decide from the same state: group, hunger, fear, rage and strength.
    /// </summary>
    public static class SGAI
    {
        /// <summary>
        /// Packs gather and look for an alpha within this many metres.
        /// </summary>
        public const float GroupRadius = 20f;

        private static readonly ConditionalWeakTable<EntityAlive, EData> _records = new ConditionalWeakTable<EntityAlive, EData>();
        private static readonly List<Entity> _nearby = new List<Entity>();

        public enum GroupRole
        {
            None,
            Alpha,
            Follower
        }

        public static EData GetOrCreate(EntityAlive entity)
        {
            return _records.GetValue(entity, created => new EData(created));
        }

        /// <summary>
        /// Creates nothing, so tasks can tell a creature that has never been set up.
        /// </summary>
        public static bool TryGetData(EntityAlive entity, out EData data)
        {
            return _records.TryGetValue(entity, out data);
        }

        public class GroupData
        {
            /// <summary>
            /// The pack gives up a shared target that no member has sensed for this many seconds.
            /// </summary>
            private const float TARGET_LOSS_SECONDS = 10f;

            /// <summary>
            /// -1 means no limit.
            /// </summary>
            private readonly short _followerSlots;
            private EntityAlive _sharedTarget;
            private float _lastSensedTime;
            private int _frame = -1;

            public GroupData(EntityAlive alpha, short followerSlots)
            {
                _followerSlots = followerSlots;
                Members.Add(alpha);
            }

            /// <summary>
            /// The alpha first, then the followers.
            /// </summary>
            public List<EntityAlive> Members { get; } = new List<EntityAlive>();

            public HashSet<Type> SharedTargetTypes { get; } = new HashSet<Type>();

            public bool HasDetectedThisFrame { get; private set; }

            public bool HasFreeSlot => _followerSlots < 0 || Members.Count - 1 < _followerSlots;

            /// <summary>
            /// A new target starts its loss count afresh.
            /// </summary>
            public EntityAlive SharedTarget
            {
                get => _sharedTarget;
                set
                {
                    if (value != _sharedTarget)
                        _lastSensedTime = Time.realtimeSinceStartup;
                    _sharedTarget = value;
                }
            }

            /// <summary>
            /// Every member calls this on each update; the group moves on once per game frame.
            /// </summary>
            public void TickFrame()
            {
                if (_frame == Time.frameCount)
                    return;

                _frame = Time.frameCount;
                HasDetectedThisFrame = false;
            }

            public void ReportSenseSuccess()
            {
                HasDetectedThisFrame = true;
                _lastSensedTime = Time.realtimeSinceStartup;
            }

            public bool HasAbandonedTarget()
            {
                return _sharedTarget != null && Time.realtimeSinceStartup - _lastSensedTime > TARGET_LOSS_SECONDS;
            }
        }

        public class EData
        {
            private const float STARTLE_VOLUME = 50f;
            private const float DEFAULT_RAGE_CHANCE = 0.5f;
            private const int DEFAULT_MAX_FOOD = 50;
            private const int DEFAULT_DIGESTION_MINUTES = 2;

            private readonly EntityAlive _entity;
            private float _startleEndTime;
            private float _rageEndTime;
            private float _lastDigestTime;

            public EData(EntityAlive entity)
            {
                _entity = entity;
                _lastDigestTime = Time.realtimeSinceStartup;
            }

            public GroupRole Role { get; private set; }
            public GroupData Group { get; private set; }
            public EntityAlive MyAlpha { get; private set; }
            public bool IsGroupDataInitialized { get; private set; }

            public int MaxFood { get; } = DEFAULT_MAX_FOOD;
            public int Food { get; private set; }
            public bool AlwaysHungry { get; set; }
            public int DigestionDurationMinutes { get; set; } = DEFAULT_DIGESTION_MINUTES;
            public bool IsHungry => AlwaysHungry || Food < MaxFood;

            public float StartleDuration { get; } = 3f;
            public float RageChance { get; } = DEFAULT_RAGE_CHANCE;
            public bool IsStartled => Time.realtimeSinceStartup < _startleEndTime;
            public bool IsEnraged => Time.realtimeSinceStartup < _rageEndTime;

            public int HandItemDamage => (int)EffectManager.GetItemValue(PassiveEffects.EntityDamage, _entity.inventory.holdingItemItemValue);

            /// <summary>
            /// How dangerous this creature is alone: it grows with its health and its hand item's
            /// damage.
            /// </summary>
            public float IndividualThreat => _entity.Health * (float)HandItemDamage;

            /// <summary>
            /// Rolled once: with chance 0 never, with 1 always, the creature takes a group role and
            /// goes on to join or found a group.
            /// </summary>
            public void InitializeGroupData(float chance)
            {
                IsGroupDataInitialized = true;
                Role = UnityEngine.Random.value < chance ? GroupRole.Follower : GroupRole.None;
            }

            /// <summary>
            /// The nearest living alpha of the same entity class within GroupRadius whose group
            /// has a free follower slot.
            /// </summary>
            public bool TryFindAlpha(out EntityAlive alpha, EntityAlive exclude)
            {
                alpha = null;
                float bestDistSq = GroupRadius * GroupRadius;
                var bounds = new Bounds(_entity.position, new Vector3(GroupRadius * 2f, GroupRadius * 2f, GroupRadius * 2f));
                _entity.world.GetEntitiesInBounds(typeof(EntityAlive), bounds, _nearby);

                foreach (Entity entity in _nearby)
                {
                    if (entity is not EntityAlive candidate || candidate == _entity || candidate == exclude
                        || !candidate.IsAlive() || candidate.entityClass != _entity.entityClass)
                        continue;

                    if (!TryGetData(candidate, out EData data) || data.Role != GroupRole.Alpha || !data.Group.HasFreeSlot)
                        continue;

                    float distSq = _entity.GetDistanceSq(candidate);
                    if (distSq <= bestDistSq)
                    {
                        bestDistSq = distSq;
                        alpha = candidate;
                    }
                }

                _nearby.Clear();
                return alpha != null;
            }

            public bool TryJoinGroup(EntityAlive alpha)
            {
                if (!TryGetData(alpha, out EData alphaData) || alphaData.Role != GroupRole.Alpha || !alphaData.Group.HasFreeSlot)
                    return false;

                LeaveGroup();
                Group = alphaData.Group;
                Group.Members.Add(_entity);
                MyAlpha = alpha;
                Role = GroupRole.Follower;
                return true;
            }

            /// <summary>
            /// followerSlots of -1 leaves the group open to any number of followers.
            /// </summary>
            public bool TryStartOwnGroup(short followerSlots)
            {
                if (Group != null)
                    return false;

                Group = new GroupData(_entity, followerSlots);
                Role = GroupRole.Alpha;
                return true;
            }

            public void LeaveGroup()
            {
                Group?.Members.Remove(_entity);
                Group = null;
                MyAlpha = null;
            }

            public bool IsInSameGroupAs(EntityAlive other)
            {
                return other != null && Group != null && TryGetData(other, out EData data) && data.Group == Group;
            }

            /// <summary>
            /// Fills the stomach up to MaxFood.
            /// </summary>
            public void Eat(int amount)
            {
                Food = Math.Min(MaxFood, Food + amount);
            }

            /// <summary>
            /// Empties a stomach that holds food once DigestionDurationMinutes have passed since
            /// the last digestion, which leaves the creature hungry again.
            /// </summary>
            public bool TryDigest()
            {
                float now = Time.realtimeSinceStartup;
                if (Food <= 0 || now - _lastDigestTime < DigestionDurationMinutes * 60f)
                    return false;

                Food = 0;
                _lastDigestTime = now;
                return true;
            }

            /// <summary>
            /// A noise at least STARTLE_VOLUME loud startles for StartleDuration seconds, unless
            /// the creature is enraged.
            /// </summary>
            public bool TryStartle(float volume)
            {
                if (IsEnraged || volume < STARTLE_VOLUME)
                    return false;

                _startleEndTime = Time.realtimeSinceStartup + StartleDuration;
                return true;
            }

            /// <summary>
            /// With applyRageThreshold the rage happens only on a roll under RageChance. A rage ends
            /// the startle.
            /// </summary>
            public void Rage(float duration, bool applyRageThreshold)
            {
                if (applyRageThreshold && UnityEngine.Random.value >= RageChance)
                    return;

                _rageEndTime = Time.realtimeSinceStartup + duration;
                _startleEndTime = 0f;
            }

            /// <summary>
            /// This creature's threat plus that of each living packmate.
            /// </summary>
            public float ComputeConfidence()
            {
                float confidence = IndividualThreat;
                if (Group == null)
                    return confidence;

                foreach (EntityAlive member in Group.Members)
                {
                    if (member != _entity && member.IsAlive())
                        confidence += GetOrCreate(member).IndividualThreat;
                }

                return confidence;
            }

            /// <summary>
            /// Fight rather than avoid: always while enraged, otherwise only when the pack's
            /// confidence beats the target's threat. Never a dead target or a packmate.
            /// </summary>
            public bool ShouldEngage(EntityAlive target)
            {
                if (target == null || target.IsDead() || IsInSameGroupAs(target))
                    return false;

                if (IsEnraged)
                    return true;

                return ComputeConfidence() > GetOrCreate(target).IndividualThreat;
            }
        }
    }
}
