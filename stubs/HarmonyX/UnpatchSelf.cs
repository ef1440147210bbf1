// Stand-in for HarmonyX's Harmony.UnpatchSelf (the Harmony that BepInEx hands its plug-ins), on the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes the patches made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
