/*
 * Hands each player death RPC to the head hanging feature after the game's own handler has run.
 * Any exception it throws is logged and goes no further than this patch.
 */
using HarmonyLib;
using UniversalCartHitch.Hanging;

namespace UniversalCartHitch.Patches
{
    /// <summary>
    /// Passes player deaths on to the head hanging feature.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
    internal static class HangingDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerAvatar __instance, int enemyIndex)
        {
            // Harmony fills __instance and enemyIndex from the patched method's instance and its
            // parameter of the same name.
            try
            {
                HeadHanging.OnPlayerDeath(__instance, enemyIndex);
            }
            catch (System.Exception ex)
            {
                UniversalCartHitch.Logger.LogError($"Error checking a death for the Huntsman head hanging: {ex}");
            }
        }
    }
}
