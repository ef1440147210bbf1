using System.Collections.Generic;
using HarmonyLib;
using UniversalCartHitch.Belt;
using UniversalCartHitch.Hanging;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch]
internal static class StackerPersistencePatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.ItemPurchase))]
    private static void ItemPurchase_Postfix(string itemName)
    {
        // This runs for every purchase; OnPurchased receives the item name exactly as the game
        // passes it.
        StackerItemRegistration.OnPurchased(itemName);
    }

    /// <summary>
    /// Puts each upper back on its cart's point before the level swaps. Everything that
    /// could disturb the link is disabled first (FloaterPopper would pop the wood boxes;
    /// the floater toggle stops the per-frame popping even with that bypassed), so the
    /// copies are faithful. Master only, grounded only, like the vanilla cart.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    private static void ChangeLevel_Prefix()
    {
        // As a prefix, this runs while the ending level's objects still exist. Head hanging is
        // cleared on every level change and every game, just as it is at run start.
        HeadHanging.Clear("the level ended");
        // Only the master re-seats uppers and ends the belt.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
        StackerManager.OnLevelEnding();
        BeltManager.OnLevelEnding();
    }

    /// <summary>
    /// Some truck stockings run after the shop one - weapon and shield attachments are
    /// guaranteed regardless of a low shop roll, so they must be covered even if the truck
    /// itself is empty - and no other seam can see what those passes produced.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes), new[] { typeof(List<PunManager.ItemSpawn>) })]
    private static void TruckPopulateItemVolumes_Postfix(PunManager __instance, List<PunManager.ItemSpawn> _spawns)
    {
        if (SemiFunc.IsNotMasterClient()) { return; }
        // Being a postfix, this sees the spawn list after the truck pass has filled it. Non-master
        // clients skip it.
        StackerItemRegistration.EnsureInTruck(__instance, _spawns);
    }
}
