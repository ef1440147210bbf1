using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch(typeof(PhysGrabCart))]
internal static class StackerCargoPatches
{
    /// <summary>
    /// Runs after the game's own FixedUpdate so the lower cart's accounting is unchanged
    /// and the stack vehicle can override it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PhysGrabCart.FixedUpdate))]
    private static void FixedUpdate_Postfix(PhysGrabCart __instance)
    {
        StackerManager.AfterCartStep(__instance);
    }

    /// <summary>
    /// The game's own method for forgetting items it no longer considers carried, so
    /// deliveries, profit and hauling tasks stay correct.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PhysGrabCart.ObjectsInCart))]
    private static void ObjectsInCart_Postfix(PhysGrabCart __instance)
    {
        // Cheap exit when nothing is stacked.
        if (StackerManager.Mounts.Count == 0) { return; }

        if (!HitchableRegistry.TryGet(__instance, out var hitchable)) { return; }

        var upper = StackerManager.GetMountOn(hitchable)?.Upper?.PhysGrabObject;
        if (upper == null) { return; }

        // The upper cart rests on the lower, so the game counts it as cargo. The count is resynced
        // only when something was removed, keeping both fields equal.
        if (__instance.itemsInCart.Remove(upper)) {
            __instance.itemsInCartCount = __instance.itemsInCart.Count;
        }
    }
}
