/*
 * Stand-in for the one HarmonyX method the plug-in calls that Lib.Harmony lacks: UnpatchSelf,
 * which removes every patch this Harmony instance made. It hands on to Lib.Harmony's UnpatchAll
 * with the instance's own id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
