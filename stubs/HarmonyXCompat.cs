// Stand-in for the one member of HarmonyX (BepInEx's fork of Harmony) that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
