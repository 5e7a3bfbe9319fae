using System.Reflection;
using HarmonyLib;

namespace Singularity
{
    /// <summary>
    /// The game calls InitMod once when it loads the mod. Nothing else applies the patches, so
    /// without this no SG task name resolves and no singularity_op is computed.
    /// </summary>
    public class SingularityMod : IModApi
    {
        public void InitMod(Mod _modInstance)
        {
            new Harmony(_modInstance.Name).PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
