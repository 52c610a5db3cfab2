// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony lacks: it patches the one class.
namespace HarmonyLib
{
    public static class HarmonyXPatchAll
    {
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
