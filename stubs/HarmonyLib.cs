// Stands in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks; Lib.Harmony does the patching.
namespace HarmonyLib;

public static class HarmonyPatchAllType
{
    public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
}
