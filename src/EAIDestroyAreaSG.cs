/*
 * Limits the inherited area-destruction behaviour to entities whose shared SGAI state is enraged
 * and not startled; when that holds, the base class's own CanExecute still decides.
 */
using UnityEngine;

namespace Singularity.EAI
{
    public class EAIDestroyAreaSG : EAIDestroyArea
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
            // Looked up once, on the first CanExecute call, and reused afterward.
            if (_data == null)
                _data = SGAI.GetOrCreate(_entity);
            
            if (!ShouldDestroyArea())
                return false;
            
            return base.CanExecute();
        }
        
        private bool ShouldDestroyArea()
        {
            return _data.IsEnraged && !_data.IsStartled;
        }
        
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_DESTROY] {_entity?.EntityName} ({_entity?.entityId}): {message}");
        }
    }
}
