/*
 * Adds a Harmony prefix to EAIManager's GetType(string) that maps this mod's AI task names to
 * their types. When the requested class name is a key in EAITypes, the prefix sets the result and
 * returns false, which skips the original method; any other name returns true, and the original
 * lookup runs.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Singularity.EAI
{
    [HarmonyPatch(typeof(EAIManager))]
    public abstract class EAIManager_Patches
    {
        /// <summary>
        /// Keys must match the requested name exactly, since the dictionary uses the default
        /// case-sensitive string comparer.
        /// </summary>
        public static Dictionary<string, Type> EAITypes { get; } = new Dictionary<string, Type>
        {
            { "ApproachAndAttackTargetSG", typeof(EAIApproachAndAttackTargetSG) },
            { "BreakBlockSG", typeof(EAIBreakBlockSG) },
            { "DestroyAreaSG", typeof(EAIDestroyAreaSG) },
            { "DigestSG", typeof(EAIDigestSG) },
            { "FeedSG", typeof(EAIFeedSG) },
            { "FollowAlphaSG", typeof(EAIFollowAlphaSG) },
            { "GroupUpSG", typeof(EAIGroupUpSG) },
            { "RunawayFromEntitySG", typeof(EAIRunawayFromEntitySG) },
            { "RunawayWhenHurtSG", typeof(EAIRunawayWhenHurtSG) },
            { "SetTargetSG", typeof(EAISetTargetSG) },
            { "TerritorialSG", typeof(EAITerritorialSG) },
            { "TrackPreySG", typeof(EAITrackPreySG) }
        };
        
        [HarmonyPatch("GetType", new Type[] { typeof(string) })]
        [HarmonyPrefix]
        public static bool Prefix_GetType(string _className, ref Type __result)
        {
            if (EAITypes.TryGetValue(_className, out Type type))
            {
                __result = type;
                return false;
            }
            
            return true;
        }
    }
}
