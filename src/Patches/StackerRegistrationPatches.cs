using HarmonyLib;
using UniversalCartHitch.Belt;
using UniversalCartHitch.Hanging;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch(typeof(StatsManager))]
internal static class StackerRegistrationPatches
{
    /// <summary>
    /// Runs after the game has read its item folder - inserting the Stacker at this moment
    /// makes its prefab reachable through <c>StatsManager.instance.itemDictionary</c> for
    /// every later spawn export. Also the best general-purpose configuration sync point:
    /// it runs exactly once apiece on the host and on every client.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(StatsManager.LoadItemsFromFolder))]
    private static void LoadItemsFromFolder_Postfix(StatsManager __instance)
    {
        // Both items are registered before anything else, so the item dictionary holds them. The
        // belt and hanging state are then reset, since this hook marks a new run.
        StackerItemRegistration.Register(__instance);
        BeltItemRegistration.Register(__instance);
        BeltManager.OnRunStart();
        HeadHanging.Clear("a new run started");
    }
}
