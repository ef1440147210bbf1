using HarmonyLib;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

[HarmonyPatch(typeof(ItemToggle))]
internal static class StackerInteractPatches
{
    /// <summary>
    /// Suppresses the vanilla pop when "20 - Interact" is used on the Stacker/Stacker Head/
    /// Boost Booster. The vanilla Update runs before the mod's grounded controls, so with
    /// the original letting it through the pop would already have happened by the time this
    /// mod's check runs. Held-only: detached devices are still the vanilla toggle.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemToggle.Update))]
    private static bool Update_Prefix(ItemToggle __instance)
    {
        // When interact is not being consumed, vanilla Update always runs.
        if (!StackerInteraction.ConsumesInteract) { return true; }

        var physGrabObject = __instance.physGrabObject;
        // Vanilla Update is skipped only while the local player holds the object. A null object,
        // or one held by someone else, keeps the vanilla toggle.
        return physGrabObject == null || !physGrabObject.heldByLocalPlayer;
    }
}
