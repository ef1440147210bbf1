using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Visuals
{
    /// <summary>Where one end's hitch sits on a vehicle, in the vehicle's bar space.</summary>
    internal readonly struct HookMount
    {
        /// <summary>
        /// A default HookMount has a null Space; Find always sets one.
        /// </summary>
        internal HookMount(Transform space, Vector3 local)
        {
            Space = space;
            Local = local;
        }

        internal Transform Space { get; }
        internal Vector3 Local { get; }
    }

    internal static class HookMountFinder
    {
        // Pocket Truck: hitch position in the pocket sections' local space.
        private const float PocketCenterX = 0.02f;
        private const float PocketHeight = -0.08f;
        private const float PocketFrontZ = 0.39f;
        private const float PocketRearZ = -0.401f;

        // Cartini Scout: hitch position in the visible model's local space.
        private const float ScoutRearHeight = 0.25f;
        private const float ScoutRearZ = -0.89f;
        private const float ScoutFrontHeight = 0.22f;
        private const float ScoutFrontZ = 0.935f;

        // Unfolder Hauler: hitch position in the visible model's local space.
        private const float HaulerRearHeight = 0.25f;
        private const float HaulerRearZ = -1.299f;
        private const float HaulerFrontHeight = 0.22f;
        private const float HaulerFrontZ = 0.935f;

        // How far outside the end faces the rays start.
        private const float StartOutside = 0.5f;

        /// <summary>
        /// Local is in Space's local frame. Space is the root, or the visible model for Scout and
        /// Hauler.
        /// </summary>
        internal static HookMount Find(HitchableObject obj, HitchEnd end, bool log = true)
        {
            var space = HitchGeometry.RootOf(obj);
            bool front = end == HitchEnd.Front;
            // +1 at the front, -1 at the rear. Multiplying the config adjustments by it makes a
            // positive value always move the hitch outward. Example: rear pocket -0.401 + (-1 ×
            // 0.05) = -0.451.
            float sign = front ? 1f : -1f;

            HookMount mount;
            switch (obj.Kind)
            {
                case HitchableKind.LargeCart:
                {
                    // Large Cart: found on the body surface, with separate front
                    // and rear depths from the config.
                    mount = new HookMount(
                        space,
                        FindOnBodySurface(obj, end,
                            PluginConfig.LargeCartMountHeight.Value,
                            front ? PluginConfig.LargeCartFrontDepth.Value
                                  : PluginConfig.LargeCartRearDepth.Value));
                    break;
                }
                case HitchableKind.PocketCart:
                {
                    // Pocket Truck: fixed position plus the config adjustments;
                    // see the constants above.
                    mount = new HookMount(
                        space,
                        new Vector3(PocketCenterX,
                            PocketHeight + PluginConfig.PocketCartHeightAdjust.Value,
                            (front ? PocketFrontZ : PocketRearZ)
                                + sign * (front ? PluginConfig.PocketCartFrontAdjust.Value
                                                : PluginConfig.PocketCartRearAdjust.Value)));
                    break;
                }
                case HitchableKind.Scout:
                {
                    float height = (front ? ScoutFrontHeight : ScoutRearHeight) + PluginConfig.ScoutHeightAdjust.Value;
                    mount = OnVisibleModel(obj, space, new Vector3(0f, height,
                            (front ? ScoutFrontZ : ScoutRearZ)
                                + sign * (front ? PluginConfig.ScoutFrontAdjust.Value
                                                : PluginConfig.ScoutRearAdjust.Value)));
                    break;
                }
                case HitchableKind.Hauler:
                {
                    float height = (front ? HaulerFrontHeight : HaulerRearHeight) + PluginConfig.HaulerHeightAdjust.Value;
                    mount = OnVisibleModel(obj, space, new Vector3(0f, height,
                            (front ? HaulerFrontZ : HaulerRearZ)
                                + sign * (front ? PluginConfig.HaulerFrontAdjust.Value
                                                : PluginConfig.HaulerRearAdjust.Value)));
                    break;
                }
                default:
                {
                    // Other kinds: find the body surface at this end by raycast.
                    mount = new HookMount(space, FindOnBodySurface(obj, end, HitchGeometry.HitchHeight(obj), 0f));
                    break;
                }
            }

            if (log)
            {
                UniversalCartHitch.Logger.LogDebug($"Hook mount: {obj.Kind} '{obj.ObjectName}' [{end}] at local {mount.Local.ToString("F3")} of '{mount.Space.name}'.");
            }
            return mount;
        }

        /// <summary>Places the mount in the vehicle's visible model when it has one.</summary>
        private static HookMount OnVisibleModel(HitchableObject obj, Transform root, Vector3 local)
        {
            // Without a visible model the constants are applied to the root. Those numbers were
            // set for the model's frame, so the hitch can land elsewhere.
            var modelRoot = obj.Vehicle != null && obj.Vehicle.meshTransform != null
                ? obj.Vehicle.meshTransform
                : root;
            return new HookMount(modelRoot, local);
        }

        /// <summary>
        /// Raycast inward from just outside the end face, at several heights, until
        /// something is hit. Returns the point in root space moved by the depth, or
        /// the default position if nothing is found at any tried height.
        /// </summary>
        private static Vector3 FindOnBodySurface(HitchableObject obj, HitchEnd end, float height, float depth)
        {
            var root = HitchGeometry.RootOf(obj);
            float sign = end == HitchEnd.Front ? 1f : -1f;
            HitchExtents e;
            // No extents: the hitch goes to the root's axis at the given height, and depth is not
            // applied on this path.
            if (!HitchGeometry.TryGetExtents(obj, out e))
            {
                return new Vector3(0f, height, 0f);
            }
            float endZ = end == HitchEnd.Front ? e.FrontZ : e.RearZ;
            // Reach past the end face, at most 0.8. Example: a 1.2-long cart gives min(0.8, 0.54)
            // = 0.54, so a ray runs 0.5 + 0.54 = 1.04 from its start.
            float maxDistance = Mathf.Min(0.8f, e.Length * 0.45f);

            // From beyond the end face, horizontally back toward the body.
            var inward = root.TransformDirection(new Vector3(0f, 0f, -sign));

            // Every collider on the cart.
            var colliders = root.GetComponentsInChildren<Collider>();

            // Used when every height misses: the centre of the end face at the wanted height.
            var found = new Vector3(e.CenterX, height, endZ);
            foreach (float drop in HeightSearch)
            {
                var origin = new Vector3(e.CenterX, height + drop, endZ + sign * StartOutside);
                var ray = new Ray(root.TransformPoint(origin), inward);

                float best = float.MaxValue;
                Vector3 hitPoint = Vector3.zero;
                foreach (var collider in colliders)
                {
                    // Triggers, disabled colliders and rolling colliders are skipped so the hitch
                    // sits on the body, not on a wheel.
                    if (collider == null || collider.isTrigger || !collider.enabled
                        || HitchGeometry.IsRollingCollider(collider, obj))
                    {
                        continue;
                    }
                    RaycastHit hit;
                    // Keeps the nearest hit among all colliders at this height.
                    if (collider.Raycast(ray, out hit, StartOutside + maxDistance) && hit.distance < best)
                    {
                        best = hit.distance;
                        hitPoint = hit.point;
                    }
                }
                // The first height with any hit wins, so heights closest to the wanted one are
                // preferred.
                if (best < float.MaxValue)
                {
                    // The hit point is world space; turned back into root space, so its Y is the
                    // actual ray height including the drop.
                    found = root.InverseTransformPoint(hitPoint);
                    break;
                }
            }

            // Positive depth pushes the point outward at either end, because it is multiplied by
            // sign.
            found.z += sign * depth;
            return found;
        }

        /// <summary>Drops tried when a horizontal ray misses everything at the mounting height.</summary>
        private static readonly float[] HeightSearch = { 0f, -0.05f, 0.05f, -0.1f, 0.1f, -0.15f, 0.15f, -0.2f, 0.2f, -0.3f, 0.3f };
    }
}
