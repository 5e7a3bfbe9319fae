/*
 * Gates the inherited block-breaking behaviour on the entity's shared SGAI state. It runs only
 * when there is an attack target and the entity either would not engage that target or is hungry
 * or enraged; after that, the base class's own CanExecute still decides.
 */
using UnityEngine;

namespace Singularity.EAI
{  
    public class EAIBreakBlockSG : EAIBreakBlock
    {
        private EntityAlive _entity;
        private SGAI.EData _data;
        
        public override void Init(EntityAlive _theEntity)
        {
            base.Init(_theEntity);
            _entity = _theEntity;
        }
        
        public override bool CanExecute()
        {
            // The shared data is fetched on the first CanExecute call rather than in Init, and is
            // reused afterward.
            if (_data == null)
                _data = SGAI.GetOrCreate(_entity);
            
            EntityAlive target = theEntity.GetAttackTarget();
            if (!target)
                return false;
            
            if (!ShouldBreakBlocks(target))
                return false;
            
            return base.CanExecute();
        }
        
        private bool ShouldBreakBlocks(EntityAlive target)
        {
            if (!_data.ShouldEngage(target))
                return true;
            
            if (_data.IsHungry || _data.IsEnraged)
                return true;
            
            return false;
        }
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_BREAK] {_entity?.EntityName} ({_entity?.entityId}): {message}");
        }
    }
}
