/*
 * Registers each cart with the hitchable registry right after its Start runs, so it can be looked
 * up as a hitchable object.
 */
using HarmonyLib;
using UniversalCartHitch.Detection;

namespace UniversalCartHitch.Patches
{
    [HarmonyPatch(typeof(PhysGrabCart))]
    internal static class PhysGrabCartPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(PhysGrabCart.Start))]
        private static void Start_Postfix(PhysGrabCart __instance)
        {
            HitchableRegistry.Register(__instance);
        }
    }
}
