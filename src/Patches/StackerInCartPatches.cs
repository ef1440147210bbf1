using HarmonyLib;
using UnityEngine;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch(typeof(PhysGrabObjectImpactDetector))]
internal static class StackerInCartPatches
{
    /// <summary>
    /// A carried item stays under the cart's protection, and the anti-flip timer counts
    /// down only while <c>currentCart</c> is null. A mounted upper is carried by the
    /// player, so without this its live detector flags the lower as flipped and the lower
    /// flip-breaks - every handover would take over a second to recover.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabObjectImpactDetector.FixedUpdate))]
    private static void FixedUpdate_Prefix(PhysGrabObjectImpactDetector __instance)
    {
        // Nothing to do without a stack, or when the detector already has no cart.
        if (StackerManager.Mounts.Count == 0 || __instance.currentCart == null) { return; }

        var physGrabObject = __instance.physGrabObject;
        if (physGrabObject != null && StackerManager.IsUpper(physGrabObject)) {
            // Cleared before vanilla FixedUpdate runs, so the anti-flip timer counts down for the
            // upper. Other carried items keep their cart.
            __instance.currentCart = null;
        }
    }
}
