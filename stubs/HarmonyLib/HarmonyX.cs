// Stand-in for the two HarmonyX members the plug-in calls, which Lib.Harmony lacks; both hand on
// to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches that one class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }

        /// <summary>Removes every patch that this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
