// Stand-in for HarmonyX, the fork of Harmony that BepInEx ships: its one member that Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? Guid.NewGuid().ToString());
                harmony.CreateClassProcessor(type).Patch();
                return harmony;
            }
        }
    }
}
