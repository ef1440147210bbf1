using System.Collections.Generic;
using HarmonyLib;
using UniversalCartHitch.Belt;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch(typeof(ShopManager))]
internal static class StackerShopPatches
{
    /// <summary>
    /// Builds the shop's location-keyed item dictionary, runs for every shop and every
    /// client - the safe point to rewrite the Stacker's per-shop percentage.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(ShopManager.GetAllItemsFromStatsManager))]
    private static void GetAllItemsFromStatsManager_Postfix(ShopManager __instance)
    {
        // Non-master clients return early, so the chance rewrite happens only where items are
        // rolled.
        if (SemiFunc.IsNotMasterClient()) { return; }
        StackerItemRegistration.ApplyShopChance(__instance);
        BeltItemRegistration.ApplyShopChance(__instance);
    }

    /// <summary>
    /// Runs exactly once per shop visit and is the one place the finished list of
    /// placements is guaranteed to exist - the only sound hook for reporting them.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.ShopPopulateItemVolumes), new[] { typeof(List<PunManager.ItemSpawn>) })]
    private static void ShopPopulateItemVolumes_Postfix()
    {
        // The report reads the static ShopManager instance, so it is skipped when none exists.
        if (SemiFunc.IsNotMasterClient() || ShopManager.instance == null) { return; }
        StackerItemRegistration.ReportPlacement(ShopManager.instance);
        BeltItemRegistration.ReportPlacement(ShopManager.instance);
    }
}
