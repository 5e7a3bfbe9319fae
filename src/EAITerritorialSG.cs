/*
 * Runs the base territorial behaviour except for grouped followers: an entity whose role is
 * neither None nor Alpha and that has a group never runs it, while everyone else defers to
 * EAITerritorial.CanExecute.
 */
using System.Diagnostics;
using UnityEngine.Scripting;

namespace Singularity.EAI
{
    #nullable enable

    [Preserve]
    public class EAITerritorialSG : EAITerritorial
    {
        private SGAI.EData? _data;

        public override bool CanExecute()
        {
            _data ??= SGAI.GetOrCreate(theEntity);
            if (_data.Role != SGAI.GroupRole.None
                && _data.Role != SGAI.GroupRole.Alpha
                && _data.Group != null)
            {
                return false;
            }

            return base.CanExecute();
        }

        [Conditional("DEBUG")]
        private void DebugLog(string message)
        {
            Log.Out($"[SGAI_TERRITORY] {theEntity.EntityName} ({theEntity.entityId}): {message}");
        }
    }
}
