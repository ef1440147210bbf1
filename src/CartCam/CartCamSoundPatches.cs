using HarmonyLib;
using UnityEngine;

namespace UniversalCartHitch.CartCam;

// Every world sound in the game is played through one of two calls: Sound.Play (one shot) or
// Sound.PlayLoop (looping). Hooking both means a sound added by a tutorial, a map, a boss or another
// mod is heard the moment it starts — nothing has to be listed anywhere.
[HarmonyPatch(typeof(Sound))]
internal static class CartCamSoundPatches
{
    /// <summary>
    /// A postfix, so __result is the AudioSource this play actually used.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Sound.Play), new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) })]
    private static void PlayPostfix(Sound __instance, UnityEngine.AudioSource __result, float volumeMultiplier)
    {
        if (!CartCamAudioMonitor.Listening || __result == null) return;
        // For example, a Sound volume of 0.5 played with multiplier 0.8 is recorded as 0.4.
        CartCamAudioMonitor.OnSoundPlayed(__result, __instance.Volume * volumeMultiplier);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Sound.PlayLoop))]
    private static void PlayLoopPostfix(Sound __instance, bool playing)
    {
        // Only the call that turns a loop on is reported; turning it off needs nothing here.
        if (!playing || !CartCamAudioMonitor.Listening) return;
        CartCamAudioMonitor.OnLoopPlaying(__instance.Source);
    }
}
