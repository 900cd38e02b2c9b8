// Stand-in of HarmonyX's extras over Lib.Harmony: PatchAll(Type), which Lib.Harmony does as CreateClassProcessor(type).Patch().
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
