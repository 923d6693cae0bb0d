// Stand-in for the loader-era Harmony call UnpatchSelf, which Lib.Harmony 2.4.3 names UnpatchAll(id).
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
