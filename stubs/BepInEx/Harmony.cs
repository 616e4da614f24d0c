// Stand-in for the one HarmonyX call the plug-in makes that Lib.Harmony lacks: PatchAll(Type),
// handed on to Lib.Harmony's class processor.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
