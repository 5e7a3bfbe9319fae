/*
 * Runs as a one-shot grouping task. It has no mutex bits, an execute delay of 8, and a Continue
 * that returns false, so each run does all its work in Start. Start makes sure the shared SGAI
 * state exists and has group data initialized with the XML chance, and drops a dead alpha. It then
 * tries to join a found alpha's group, and otherwise starts its own group sized from the XML
 * groupSize.
 */
using System.Collections.Generic;

namespace Singularity.EAI
{
    public class EAIGroupUpSG : EAIBase
    {
        private const float DEFAULT_CHANCE = 0f;
        private const int DEFAULT_GROUP_SIZE = -1;
        private const float EXECUTE_DELAY = 8f;
        private const short UNLIMITED_SLOTS = -1;
        
        private SGAI.EData _data;
        
        // instanced from xml
        private int _groupSize = DEFAULT_GROUP_SIZE;
        private float _chance;
        
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            MutexBits = 0;
            executeDelay = EXECUTE_DELAY;
        }
        
        public override void SetData(Dictionary<string, string> data)
        {
            base.SetData(data);
            
            if (data.TryGetValue("chance", out string chanceStr))
            {
                if (!string.IsNullOrWhiteSpace(chanceStr))
                {
                    _chance = StringParsers.ParseFloat(chanceStr);
                }
            }
            
            if (data.TryGetValue("groupSize", out string groupSizeStr))
            {
                if (!string.IsNullOrWhiteSpace(groupSizeStr))
                {
                    _groupSize = StringParsers.ParseSInt32(groupSizeStr);
                }
            }
        }
        
        public override bool CanExecute()
        {
            if (theEntity == null)
                return false;
            
            // Missing shared data still lets the task run, because Start creates it with
            // GetOrCreate.
            if (!SGAI.TryGetData(theEntity, out _data))
                return true;
            
            // Once group data exists, only followers without a living alpha keep retrying;
            // entities with no role, and alphas, stop here.
            if (_data.IsGroupDataInitialized)
            {
                if (_data.Role == SGAI.GroupRole.None || _data.Role == SGAI.GroupRole.Alpha)
                    return false;
                
                EntityAlive alpha = _data.MyAlpha;
                if (alpha && alpha.IsAlive())
                    return false;
            }
            
            return true;
        }
        
        public override void Start()
        {
            base.Start();
            
            _data = SGAI.GetOrCreate(theEntity);
            
            if (!_data.IsGroupDataInitialized)
            {
                _data.InitializeGroupData(_chance);
            }
            
            if (_data.Role == SGAI.GroupRole.None)
                return;
            
            // A dead alpha is left before searching, so the entity can join or lead a new group.
            if (_data.MyAlpha && !_data.MyAlpha.IsAlive())
            {
                _data.LeaveGroup();
            }
            
            // Joining is tried first; the entity starts its own group only when no alpha is found
            // or joining fails.
            if (TryJoinExistingGroup())
                return;
            
            TryStartOwnGroup();
        }
        
        public override bool Continue()
        {
            return false;
        }
        
        public override void Reset()
        {
        }
        
        private bool TryJoinExistingGroup()
        {
            if (!_data.TryFindAlpha(out EntityAlive alpha, null))
                return false;
            
            if (_data.TryJoinGroup(alpha))
                return true;
            
            return false;
        }
        
        private void TryStartOwnGroup()
        {
            // groupSize counts the leader too, so 5 gives 4 follower slots and 1 gives 0; any
            // value of 0 or below becomes unlimited (-1).
            int size = _groupSize == 0 ? -1 : _groupSize;
            
            if (size == 0)
            {
                _data.TryStartOwnGroup(UNLIMITED_SLOTS);
            }
            else
            {
                short followerSlots = size > 0 ? (short)(size - 1) : UNLIMITED_SLOTS;
                _data.TryStartOwnGroup(followerSlots);
            }
        }
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_GROUPUP] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
