using HarmonyLib;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

/// <summary>
/// A Harmony prefix that returns false skips the game's method, so each false here drops the equip
/// request entirely.
/// </summary>
[HarmonyPatch(typeof(ItemEquippable))]
internal static class StackerEquipPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemEquippable.RequestEquip))]
    private static bool RequestEquip_Prefix(ItemEquippable __instance)
    {
        // Items outside a stack fall through to the normal equip.
        if (!InStack(__instance)) {
            return true;
        }

        // Only this local path shows a prompt; the RPC backstop below just logs.
        InteractionPrompt.Notify("Unstack this cart before storing it", 2.5f);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemEquippable.RPC_RequestEquip))]
    private static bool RPC_RequestEquip_Prefix(ItemEquippable __instance)
    {
        // Backstop: this is the call that actually puts an item into the inventory,
        // so blocking it here covers paths that never go through RequestEquip.
        var physGrabObject = __instance.GetComponent<PhysGrabObject>();
        // The worn-item check runs only on the master or in singleplayer; other clients go on to
        // the stack check.
        if (physGrabObject != null && SemiFunc.IsMasterClientOrSingleplayer()
            && Belt.BeltManager.IsWornItem(physGrabObject))
        {
            UniversalCartHitch.Logger.LogInfo(
                $"Inventory request for '{__instance.name}' refused: that Belt Connector is being worn.");
            return false;
        }

        if (!InStack(__instance)) {
            return true;
        }

        UniversalCartHitch.Logger.LogInfo(
            $"Inventory request for '{__instance.name}' refused: it is part of a stack.");
        return false;
    }

    /// <summary>
    /// True if this item is a cart that is part of a stack.
    /// </summary>
    private static bool InStack(ItemEquippable equippable)
    {
        // With no mounts nothing can be stacked, so the component and registry lookups are
        // skipped.
        if (StackerManager.Mounts.Count == 0) { return false; }

        var cart = equippable.GetComponent<PhysGrabCart>();
        return cart != null
            && HitchableRegistry.TryGet(cart, out var hitchable)
            && StackerManager.IsInStack(hitchable);
    }
}
