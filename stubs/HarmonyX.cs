// Stand-in for the HarmonyX extra that Lib.Harmony lacks: UnpatchSelf removes every patch made
// under this Harmony instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
