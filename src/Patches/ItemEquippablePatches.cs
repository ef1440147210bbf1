/*
 * Breaks every hitch link of a cart before the networked item-state RPC moves it out of idle.
 * Non-cart items, and carts that are not in the hitchable registry, pass through untouched.
 */
using HarmonyLib;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Patches
{
    [HarmonyPatch(typeof(ItemEquippable))]
    internal static class ItemEquippablePatches
    {
        /// <summary>
        /// A cart leaving the idle state to go into an inventory drops all its hitch links first.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("RPC_UpdateItemState")]
        private static void RPC_UpdateItemState_Prefix(ItemEquippable __instance, int state)
        {
            // Early exit when nothing anywhere is hitched.
            if (HitchManager.Links.Count == 0)
            {
                return;
            }
            // A change back to idle keeps the links; only the other states trigger the disconnect.
            if (state == (int)ItemState.Idle)
            {
                return;
            }
            PhysGrabCart cart = __instance.GetComponent<PhysGrabCart>();
            if (cart == null)
            {
                return;
            }
            if (HitchableRegistry.TryGet(cart, out HitchableObject obj))
            {
                HitchManager.DisconnectAll(obj, $"'{obj.ObjectName}' is being put into an inventory", true);
            }
        }
    }
}
