// Stand-in for HarmonyX's Harmony.UnpatchSelf, which BepInEx's Harmony has and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches made under this instance's id, leaving other mods' patches.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
