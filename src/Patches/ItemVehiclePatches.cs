/*
 * Connects vehicle items to the hitch system. Each vehicle registers as hitchable when it starts.
 * A towed vehicle that is active and not held coasts down in place of running its own fixed
 * update. A vehicle's hurt collider is also given every object in its hitch chain to ignore.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Patches
{
    [HarmonyPatch(typeof(ItemVehicle))]
    internal static class ItemVehiclePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(ItemVehicle.Start))]
        private static void Start_Postfix(ItemVehicle __instance)
        {
            HitchableRegistry.Register(__instance);
        }

        /// <summary>
        /// A towed vehicle that is active and not grabbed skips its own update and
        /// just slows down.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(ItemVehicle.FixedUpdate))]
        private static bool FixedUpdate_Prefix(ItemVehicle __instance)
        {
            // Returning true lets the original FixedUpdate run, and every case except the coasting
            // one takes this path.
            if (!TowingPhysics.IsTowedVehicle(__instance))
            {
                return true;
            }
            if (__instance.currentState != ItemVehicle.State.Active)
            {
                return true;
            }
            if (__instance.physGrabObject == null || __instance.physGrabObject.grabbed)
            {
                return true;
            }

            // Both speeds lose twice the deceleration per second and stop at zero; for example,
            // deceleration 1 with a 0.02 s step takes 0.04 off each tick.
            float step = Time.fixedDeltaTime * __instance.deceleration * 2f;
            __instance.speedOverTime = Mathf.Max(0f, __instance.speedOverTime - step);
            __instance.hyperSpeedOverTime = Mathf.Max(0f, __instance.hyperSpeedOverTime - step);
            // False skips the original FixedUpdate for this tick.
            return false;
        }

        /// <summary>
        /// Adds every object in the vehicle's hitch chain to its hurt collider's ignore list.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(nameof(ItemVehicle.SetupHurtColliderIgnoreList))]
        private static void SetupHurtColliderIgnoreList_Postfix(ItemVehicle __instance, HurtCollider _hurtCollider)
        {
            if (HitchManager.Links.Count == 0 || _hurtCollider == null)
            {
                return;
            }
            if (!HitchableRegistry.TryGet(__instance, out HitchableObject obj))
            {
                return;
            }
            // One static list is the destination for CollectChain, so no new list is allocated on
            // each call.
            HitchManager.CollectChain(obj, ChainBuffer);
            foreach (HitchableObject other in ChainBuffer)
            {
                PhysGrabObject pgo = other.PhysGrabObject;
                // The Contains check stops repeated setups from adding the same object twice.
                if (pgo != null && !_hurtCollider.ignoreObjects.Contains(pgo))
                {
                    _hurtCollider.ignoreObjects.Add(pgo);
                }
            }
        }

        private static readonly List<HitchableObject> ChainBuffer = new List<HitchableObject>();
    }
}
