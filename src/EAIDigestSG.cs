/*
 * Runs a periodic digestion task while the shared SGAI state reports hunger. Update counts ticks,
 * and at each interval it asks the shared data to digest, healing the entity when that succeeds.
 * The task claims no mutex bits, and Continue never ends it on its own. XML parameters can turn
 * off healing and can override the digestion duration stored on the shared data.
 */
using GamePath;
using UnityEngine;

namespace Singularity.EAI
{
    public class EAIDigestSG : EAIBase
    {
        private SGAI.EData _data;
        private float _digestTimer;
        
        
        // instanced from xml
        private bool _healOnDigest = true;
        /// <summary>
        /// Null until digestDuration is given in XML; after that, CanExecute copies its truncated
        /// integer value into the shared data.
        /// </summary>
        private float? _digestDurationOverride;
        
        private const float DIGEST_INTERVAL = 10f;
        private const float EXECUTE_DELAY = 1f;
        
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            MutexBits = 0;
            executeDelay = EXECUTE_DELAY;
            _digestTimer = 0f;
        }
        
        public override void SetData(System.Collections.Generic.Dictionary<string, string> data)
        {
            base.SetData(data);
            
            if (data.TryGetValue("heal", out string healValue))
            {
                if (!string.IsNullOrWhiteSpace(healValue))
                {
                    _healOnDigest = StringParsers.ParseBool(healValue);
                }
            }
            
            if (data.TryGetValue("digestDuration", out string durationValue))
            {
                if (!string.IsNullOrWhiteSpace(durationValue))
                {
                    _digestDurationOverride = StringParsers.ParseFloat(durationValue);
                }
            }
        }
        
        public override bool CanExecute()
        {
            if (_data == null)
                _data = SGAI.GetOrCreate(theEntity);
            
            if (theEntity.sleepingOrWakingUp)
                return false;
            
            // The cast truncates, so a value of 2.9 stores 2 minutes; the write happens only when
            // the stored value differs.
            if (_digestDurationOverride.HasValue && _data.DigestionDurationMinutes != (int)_digestDurationOverride.Value)
                _data.DigestionDurationMinutes = (int)_digestDurationOverride.Value;
            
            return _data.IsHungry;
        }
        
        public override bool Continue()
        {
            return true;
        }
        
        public override void Update()
        {
            if (_data == null)
                _data = SGAI.GetOrCreate(theEntity);
            
            // Assumes a fixed 0.05 step per call, so with an interval of 10 a digestion attempt
            // happens about every 200 Update calls.
            _digestTimer += 0.05f;
            
            if (_digestTimer < DIGEST_INTERVAL)
                return;
            
            _digestTimer = 0f;
            
            if (_data.TryDigest())
            {
                if (_healOnDigest)
                {
                    // The heal amount is the shared data's MaxFood, not the amount digested.
                    theEntity.AddHealth(_data.MaxFood);
                }
            }
        }
        
        public override void Reset()
        {
        }
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_DIGEST] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
