/*
 * Zeroes the scroll and pull/push input values that InputManager returns while the hitch or belt
 * interaction reports that it consumes scroll, so the game's own handlers see no input for those
 * frames.
 */
using HarmonyLib;

namespace UniversalCartHitch.Patches
{
    [HarmonyPatch(typeof(InputManager))]
    internal static class InputManagerPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(InputManager.GetScrollY))]
        private static void GetScrollY_Postfix(ref float __result)
        {
            if (Interaction.HitchInteraction.ConsumesScroll || Belt.BeltInteraction.ConsumesScroll)
            {
                __result = 0f;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(InputManager.KeyPullAndPush))]
        private static void KeyPullAndPush_Postfix(ref float __result)
        {
            if (Interaction.HitchInteraction.ConsumesScroll || Belt.BeltInteraction.ConsumesScroll)
            {
                __result = 0f;
            }
        }
    }
}
