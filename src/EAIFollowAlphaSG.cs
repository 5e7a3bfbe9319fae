/*
 * Moves a grouped follower back toward its alpha while the group has no living shared target.
 * Starting and stopping use hysteresis around a follow threshold, which is the XML followDistance
 * or, when that is not positive, half of SGAI.GroupRadius. The task starts only beyond 75% of the
 * threshold, and once inside that distance it keeps running until a stop cooldown passes. While it
 * runs, Update repaths every few seconds if the navigator has no path or the alpha has moved far
 * from the last target point.
 */
using UnityEngine;

namespace Singularity.EAI
{
    public class EAIFollowAlphaSG : EAIBase
    {
        private SGAI.EData _data;
        
        // instanced from xml
        private float _followDistance = DEFAULT_FOLLOW_DISTANCE;
        
        private Vector3 _targetPos;
        private float _repathTimer;
        
        /// <summary>
        /// Grows by 0.05 per Continue call while inside the stop distance; once past 2 it ends the
        /// task, and stepping back outside clears it.
        /// </summary>
        private float _stopCooldown;
        
        private const float REPATH_INTERVAL = 3f;
        private const float REPATH_THRESHOLD_MOVEMENT = 10f;
        private const float EXECUTE_DELAY = 0.1f;
        /// <summary>
        /// A negative default means no XML override, so GetFollowThreshold falls back to the group
        /// radius.
        /// </summary>
        private const float DEFAULT_FOLLOW_DISTANCE = -1f;
        private const float HYSTERESIS_STOP_FACTOR = 0.75f;
        private const float STOP_COOLDOWN_MAX = 2f;
        
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            MutexBits = 1;
            executeDelay = EXECUTE_DELAY;
        }
        
        public override void SetData(System.Collections.Generic.Dictionary<string, string> data)
        {
            base.SetData(data);
            
            if (data.TryGetValue("followDistance", out string followDist))
            {
                if (!string.IsNullOrWhiteSpace(followDist))
                {
                    _followDistance = StringParsers.ParseFloat(followDist);
                }
            }
        }
        
        public override bool CanExecute()
        {
            // Uses TryGetData rather than GetOrCreate; if it fails, the task does not run.
            if (!SGAI.TryGetData(theEntity, out _data))
                return false;
            
            if (!ShouldFollow())
                return false;
            
            EntityAlive alpha = _data.MyAlpha;
            if (!alpha || !alpha.IsAlive())
                return false;
            
            float followThreshold = GetFollowThreshold();
            
            // Example: with followDistance unset and a GroupRadius of 20, the threshold is 10, so
            // the task starts only beyond 7.5.
            return theEntity.GetDistance(alpha) > followThreshold * HYSTERESIS_STOP_FACTOR;
        }
        
        public override void Start()
        {
            base.Start();
            
            EntityAlive alpha = _data?.MyAlpha;
            if (!alpha)
                return;
            
            _targetPos = alpha.position;
            _repathTimer = 0f;
            _stopCooldown = 0f;
            
            theEntity.FindPath(_targetPos, theEntity.GetMoveSpeedAggro(), false, this);
        }
        
        public override bool Continue()
        {
            if (!ShouldFollow())
                return false;
            
            EntityAlive alpha = _data?.MyAlpha;
            if (!alpha || !alpha.IsAlive())
                return false;
            
            float followThreshold = GetFollowThreshold();
            float currentDistance = theEntity.GetDistance(alpha);

            
            // The same 75% line decides stopping: roughly 40 consecutive calls (2 / 0.05) inside
            // it end the task.
            if (currentDistance <= followThreshold * HYSTERESIS_STOP_FACTOR)
            {
                _stopCooldown += 0.05f;
                if (_stopCooldown > STOP_COOLDOWN_MAX)
                    return false;
                return true;
            }
            else
            {
                _stopCooldown = 0f;
                return true;
            }
        }
        
        public override void Update()
        {
            base.Update();
            
            EntityAlive alpha = _data?.MyAlpha;
            if (!alpha || !alpha.IsAlive())
                return;
            
            // Assumes 0.05 per call, so with an interval of 3 the repath check runs about every 60
            // calls.
            _repathTimer += 0.05f;
            if (_repathTimer < REPATH_INTERVAL)
                return;
            
            _repathTimer = 0f;
            
            // Repaths when navigation is idle or the alpha has moved more than 10 from the point
            // last pathed to; otherwise the current path is kept.
            bool needsRepath = theEntity.navigator.noPathAndNotPlanningOne() || 
                              Vector3.Distance(_targetPos, alpha.position) > REPATH_THRESHOLD_MOVEMENT;
            
            if (needsRepath)
            {
                _targetPos = alpha.position;
                theEntity.FindPath(_targetPos, theEntity.GetMoveSpeedAggro(), false, this);
            }
        }
        
        public override void Reset()
        {
            base.Reset();
            theEntity.moveHelper.Stop();
            _stopCooldown = 0f;
        }
        
        private bool ShouldFollow()
        {
            if (_data == null)
                return false;
            
            SGAI.GroupRole role = _data.Role;
            if (role == SGAI.GroupRole.None || role == SGAI.GroupRole.Alpha)
                return false;
            
            // Following gives way to combat: any living shared target on the group stops it, while
            // having no group at all still allows it.
            return _data.Group == null || !_data.Group.SharedTarget || !_data.Group.SharedTarget.IsAlive();
        }
        
        private float GetFollowThreshold()
        {
            return _followDistance > 0f ? _followDistance : SGAI.GroupRadius / 2f;
        }
        
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_FOLLOW] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
