// Stand-in for the loader's Harmony fork: its Harmony.PatchAll(Type), which Lib.Harmony lacks,
// handed on to Lib.Harmony's class processor (which applies method-level [HarmonyPatch] too).
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
