/*
 * Walks an eligible hunter toward the nearest living prey of the configured types. CanExecute
 * picks prey when none is held or the current one died, then needs the hunter's confidence to beat
 * the prey's threat and the prey to be beyond the stop distance. Start paths to the prey, and
 * Update looks for nearer prey each second and re-paths at most every half second once the prey is
 * more than 2 units from the last path target. Continue ends on death, arrival or lost confidence,
 * and Reset stops movement and drops the prey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Singularity.EAI
{
    public class EAITrackPreySG : EAIBase
    {
        /// <summary>
        /// Each type is queried separately in FindNearestPrey; an empty list finds no prey.
        /// </summary>
        private readonly List<Type> _preyTypes = [];
        /// <summary>
        /// Half the edge of the cube that is searched, taken from the maxDistance setting.
        /// </summary>
        private float _searchRadius = DEFAULT_SEARCH_RADIUS;
        private float _stopDistance = DEFAULT_STOP_DISTANCE;
        private bool _useLightModifier = false;

        private const float DEFAULT_SEARCH_RADIUS = 100f;
        private const float DEFAULT_STOP_DISTANCE = 2f;
        private const float DEFAULT_UPDATE_INTERVAL = 1f;
        private const float EXECUTE_DELAY = 0.1f;
        private const float LIGHT_MODIFIER_MAX = 1f;
        private const float LIGHT_MODIFIER_MIN = 0f;
        private const float LIGHT_LEVEL_MAX = 200f;

        /// <summary>
        /// Static scratch list shared by every instance, cleared after each type's query.
        /// </summary>
        private static readonly List<Entity> _tempEntities = [];

        private EntityAlive _entity;
        private SGAI.EData _data;
        private EntityAlive _targetPrey;
        private Vector3 _targetPos;

        /// <summary>
        /// Both timers use realtimeSinceStartup, so game time scaling does not affect them.
        /// </summary>
        private float _lastPathTime;
        private float _lastFindTime;

        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            _entity = _theEntity;
            MutexBits = 1;
            executeDelay = EXECUTE_DELAY;
        }

        public override void SetData(Dictionary<string, string> data)
        {
            base.SetData(data);

            if (data.TryGetValue("class", out var val) && !string.IsNullOrWhiteSpace(val))
            {
                var parts = val.Split(',', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var type = EntityFactory.GetEntityType(part);
                    if (type != null)
                        _preyTypes.Add(type);
                }
            }

            GetData(data, "maxDistance", ref _searchRadius);
            GetData(data, "stopDistance", ref _stopDistance);

            if (data.TryGetValue("useLightModifier", out val) && !string.IsNullOrWhiteSpace(val))
                _useLightModifier = StringParsers.ParseBool(val);
        }

        public override bool CanExecute()
        {
            _data ??= SGAI.GetOrCreate(_entity);

            if (!IsEligibleHunter()) return false;

            if (_targetPrey == null || _targetPrey.IsDead())
            {
                _targetPrey = FindNearestPrey();
                if (_targetPrey == null) return false;
            }

            if (!IsConfidentEnoughToHunt()) return false;

            // Prey already within stop distance blocks the start: with stop 2, any prey where
            // distSq < 4.
            if (theEntity.GetDistanceSq(_targetPrey) < (_stopDistance * _stopDistance))
                return false;

            return true;
        }

        public override void Start()
        {
            base.Start();
            // Remembers where the path was aimed so Update can tell how far the prey has moved
            // since then.
            _targetPos = _targetPrey.position;
            _lastPathTime = Time.realtimeSinceStartup;
            _lastFindTime = _lastPathTime;

            theEntity.FindPath(_targetPos, theEntity.GetMoveSpeed(), false, this);
        }

        public override bool Continue()
        {
            if (_targetPrey == null || _targetPrey.IsDead())
                return false;

            if (theEntity.GetDistanceSq(_targetPrey) < (_stopDistance * _stopDistance))
                return false;

            if (!IsConfidentEnoughToHunt())
                return false;

            return true;
        }

        public override void Update()
        {
            base.Update();

            float now = Time.realtimeSinceStartup;

            // Switches to nearer prey at most once a second; when nothing is found, the current
            // prey is kept.
            if (now - _lastFindTime > DEFAULT_UPDATE_INTERVAL)
            {
                _lastFindTime = now;
                var newTarget = FindNearestPrey();
                if (newTarget != null && newTarget != _targetPrey)
                    _targetPrey = newTarget;
            }

            if (now - _lastPathTime < 0.5f)
                return;

            // Re-paths only when the prey has drifted over 2 units from the last path target,
            // which keeps path requests down while the prey is still.
            if (Vector3.Distance(_targetPos, _targetPrey.position) > 2f)
            {
                _targetPos = _targetPrey.position;
                _lastPathTime = now;
                theEntity.FindPath(_targetPos, theEntity.GetMoveSpeed(), false, this);
            }
        }

        public override void Reset()
        {
            base.Reset();
            theEntity.moveHelper.Stop();
            _targetPrey = null;
        }

        private bool IsEligibleHunter()
        {
            // Solo entities and alphas hunt; other group roles do not.
            return _data != null
                && (_data.Role == SGAI.GroupRole.None
                    || _data.Role == SGAI.GroupRole.Alpha);
        }

        private bool IsConfidentEnoughToHunt()
        {
            float baselineConfidence = _data.ComputeConfidence();

            if (_useLightModifier && _targetPrey is EntityPlayer playerPrey)
            {
                // Light 0 gives 1, 100 gives 0.5, and 200 or more gives 0, so a confidence of 0.8
                // under light 100 becomes 0.4 before it is compared with the threat.
                float lightModifier = 1f - (playerPrey.Stealth.lightLevel / LIGHT_LEVEL_MAX);
                lightModifier = Mathf.Clamp(lightModifier, LIGHT_MODIFIER_MIN, LIGHT_MODIFIER_MAX);
                baselineConfidence *= lightModifier;
            }

            var preyData = SGAI.GetOrCreate(_targetPrey);
            float preyThreat = preyData.IndividualThreat;

            // Hunting needs strictly more confidence than the prey's IndividualThreat; equal
            // values stop it.
            return baselineConfidence > preyThreat;
        }

        private EntityAlive FindNearestPrey()
        {
            EntityAlive best = null;
            float bestDistSq = float.MaxValue;
            var startPos = theEntity.position;

            // Bounds is a cube with an edge of twice the radius, so with 100 its corners reach
            // about 173 units away, and no sphere test follows.
            Bounds bounds = new Bounds(startPos,
                new Vector3(_searchRadius * 2f, _searchRadius * 2f, _searchRadius * 2f));

            foreach (Type type in _preyTypes)
            {
                theEntity.world.GetEntitiesInBounds(type, bounds, _tempEntities);

                foreach (Entity entity in _tempEntities)
                {
                    if (entity is not EntityAlive candidate) continue;

                    if (candidate == null || candidate == theEntity || candidate.IsDead())
                        continue;

                    // Members of the hunter's own group are skipped.
                    if (_data.Group != null && _data.IsInSameGroupAs(candidate))
                        continue;

                    float distSq = theEntity.GetDistanceSq(candidate);


                    // Strict less-than keeps the first-found entity when two are at the same
                    // distance.
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        best = candidate;
                    }
                }

                _tempEntities.Clear();
            }

            return best;
        }

        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_TRACK] {_entity?.EntityName} ({_entity?.entityId}): {message}");
        }
    }
}
