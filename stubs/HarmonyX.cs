// Stand-in for the one HarmonyX member the plug-in calls: BepInEx ships HarmonyX, while
// Lib.Harmony does the patching here, so UnpatchSelf hands on to UnpatchAll with the instance's id.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
