// Stand-in for the two HarmonyX members the plugin calls that Lib.Harmony lacks, Harmony.PatchAll(Type)
// and Harmony.UnpatchSelf(); they hand on to the real Lib.Harmony. No code taken from HarmonyX.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches of one [HarmonyPatch] class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
