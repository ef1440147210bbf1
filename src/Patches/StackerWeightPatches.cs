using HarmonyLib;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Patches;

/// <summary>
/// Makes a loaded lower cart report the combined weight of its stack. The player's lift
/// rating and the tow train's motor/surface tables all read <c>physGrabCart.mass</c>, so
/// this one feed is what makes the whole stack lift, balance and drive as one cart. The
/// tow ratio is untouched: it scales motor power, not weight.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart))]
internal static class StackerWeightPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(PhysGrabCart.CartMassOverride))]
    private static void CartMassOverride_Prefix(PhysGrabCart __instance, ref float mass)
    {
        if (StackerManager.Mounts.Count == 0) { return; }
        // The ref argument is raised before the original runs, so the game applies the combined
        // figure. For example, if the game passes 4 and ExtraWeightFor returns 3, the cart applies
        // 7.
        mass += StackerManager.ExtraWeightFor(__instance);
    }
}
