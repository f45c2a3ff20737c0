// Stand-in for the one member the plug-in calls that Lib.Harmony does not have (its fork has it):
// UnpatchSelf removes this instance's patches only, handing on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
