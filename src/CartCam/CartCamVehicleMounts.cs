/*
 * Finds where a CartCam camera can mount on one end of a cart or vehicle. TryGetSlot measures the
 * object in its root's local space and builds candidate poses: two corners just below the rim for
 * carts, or three surface points near the end for Scouts and Haulers. It tests each candidate with
 * Blocked against hooks, hitches, belt clamps, handles and stacker plates. The first clear
 * candidate is stored relative to the transform it should follow. EndAt chooses the end from a
 * clicked point, Occupant finds a device already on that end, and TryGetVisibleBounds caches the
 * largest drawn mesh for each object.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Stacking;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.CartCam
{
    // Where a CartCam camera sits on a cart or vehicle end, stored relative to the transform it follows.
    internal struct CartCamVehicleSlot
    {
        /// <summary>
        /// The local values are stored relative to Follow, and the World properties recompute them
        /// from its current pose, so the slot moves with the object; Follow must be set before they
        /// are read.
        /// </summary>
        internal UnityEngine.Transform Follow;
        internal UnityEngine.Vector3 LocalPosition;
        /// <summary>
        /// LocalRotation is the mount's axle orientation, and LocalBody is the tilted orientation
        /// of the camera body.
        /// </summary>
        internal UnityEngine.Quaternion LocalRotation, LocalBody;
        internal UnityEngine.Vector3 LocalNormal;
        internal string Label;
        internal UnityEngine.Vector3 WorldPosition => Follow.TransformPoint(LocalPosition);
        internal UnityEngine.Quaternion WorldRotation => Follow.rotation * LocalRotation;
        internal UnityEngine.Quaternion WorldBody => Follow.rotation * LocalBody;
        internal UnityEngine.Vector3 WorldNormal => Follow.rotation * LocalNormal;
    }

    internal static class CartCamVehicleMounts
    {
        /// <summary>
        /// Holds one result per object, including null when no drawn mesh was found, so the mesh
        /// search runs only once for each object.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<HitchableObject, Bounds?> VisibleCache = new System.Collections.Generic.Dictionary<HitchableObject, Bounds?>();

        /// <summary>
        /// Distances in metres in root space: the inset from a cart corner, the drop below the rim,
        /// the inset from a vehicle end, and the clearance radii used by Blocked.
        /// </summary>
        private const float CornerInset = 0.075f;
        private const float BelowRim = 0.11f;
        private const float VehicleEndInset = 0.22f;
        private const float HookClearance = 0.17f;
        private const float HandleClearance = 0.22f;
        private const float StackerClearance = 0.24f;

        internal static bool IsSupported(HitchableObject obj)
        {
            return obj.Kind == HitchableKind.LargeCart || obj.Kind == HitchableKind.PocketCart || obj.Kind == HitchableKind.Scout || obj.Kind == HitchableKind.Hauler;
        }

        // The end nearer the clicked point: the forward half of its length is the front.
        internal static HitchEnd EndAt(HitchableObject obj, Vector3 worldPoint)
        {
            Transform root = HitchGeometry.RootOf(obj);
            // Ties go to Front. Example: bounds z -0.5..0.7 give a middle of 0.1, so a click at
            // local z 0.3 picks Front; without bounds the middle is 0.
            float localZ = root.InverseTransformPoint(worldPoint).z;
            Bounds b; float mid = HitchGeometry.TryGetLocalBounds(obj, false, out b) ? b.center.z : 0f;
            return localZ >= mid ? HitchEnd.Front : HitchEnd.Rear;
        }

        internal static CartCamDevice Occupant(HitchableObject obj, HitchEnd end, CartCamDevice except = null)
        {
            // Returns the first mounted device on the same object and end, skipping except, so a
            // caller can ask whether any other device holds that end.
            foreach (var other in CartCamDevice.All)
                if (other != null && other != except && other.Mounted && other.Vehicle == obj && other.VehicleEnd == end)
                    return other;
            return null;
        }

        internal static bool TryGetSlot(HitchableObject obj, HitchEnd end, out CartCamVehicleSlot slot, out string reason)
        {
            // On failure, reason keeps the most recent blocker or error message.
            slot = default(CartCamVehicleSlot); reason = null;
            if (!obj.IsAlive || !IsSupported(obj)) { reason = "only on C.A.R.T.s, Scouts and Haulers"; return false; }
            if (obj.IsStowed) { reason = "it is in an inventory"; return false; }
            Transform root = HitchGeometry.RootOf(obj);
            Bounds b;
            if (!HitchGeometry.TryGetLocalBounds(obj, false, out b)) { reason = "could not measure it"; return false; }

            float outward = end == HitchEnd.Front ? 1f : -1f;
            string label = InteractionPrompt.DisplayName(obj) + " " + (end == HitchEnd.Front ? "FRONT" : "REAR");
            bool vehicle = obj.Kind == HitchableKind.Scout || obj.Kind == HitchableKind.Hauler;
            // Scouts and Haulers follow their mesh transform when one exists; carts, and vehicles
            // without one, follow the root.
            Transform follow = vehicle && obj.Vehicle != null && obj.Vehicle.meshTransform != null ? obj.Vehicle.meshTransform : root;
            var candidates = new List<(Vector3 desiredCenter, Quaternion axle, Quaternion body, Vector3 normal)>();

            if (!vehicle)
            {
                float rim; CartProfile profile;
                // The rim comes from the stacker profile when one exists, otherwise from the top
                // of the bounds.
                rim = StackerGeometry.TryGetProfile(obj, out profile) && profile != null ? profile.Rim : b.max.y;
                // Sit just below the rim, falling back to mid-height on shallow bounds.
                float y = rim - BelowRim;
                // Example: a rim of 0.5 gives y 0.39; with min.y 0.35 the limit is 0.45, so y
                // falls back to the bounds centre.
                if (y < b.min.y + 0.1f) y = b.center.y;
                float depthEnd = end == HitchEnd.Front ? b.max.z : b.min.z;
                float centerX = b.center.x;
                float sideX = b.extents.x;
                if (obj.Kind == HitchableKind.PocketCart)
                {
                    // A Pocket cart centres on its hook and is no wider than its drawn shell.
                    var stockHook = HookMountFinder.Find(obj, end, false);
                    Bounds drawn;
                    if (stockHook.Space != null)
                    {
                        // The hook point is converted into root space so it can be compared with
                        // the bounds.
                        Vector3 h = root.InverseTransformPoint(stockHook.Space.TransformPoint(stockHook.Local));
                        depthEnd = h.z;
                        centerX = h.x;
                    }
                    // The half-width can only shrink to the drawn shell, never grow.
                    if (TryGetVisibleBounds(obj, root, out drawn)) sideX = Mathf.Min(sideX, drawn.extents.x);
                }
                Vector3 normal = new Vector3(0f, 0f, outward);
                // The axle points up with the outward direction as its up hint; the body faces
                // outward, tipped 4 degrees about x.
                Quaternion axle = Quaternion.LookRotation(Vector3.up, normal);
                Quaternion body = Quaternion.LookRotation(normal, Vector3.up) * Quaternion.Euler(4f, 0f, 0f);
                float opposite = end == HitchEnd.Front ? 1f : -1f;
                // Front tries the +x corner first and rear tries -x first. Example: centre 0 and
                // half-width 0.3 give x = ±0.225, then each candidate is pushed 0.075 outward.
                foreach (float sign in new[] { opposite, -opposite })
                {
                    Vector3 desired = new Vector3(centerX + sign * (sideX - CornerInset), y, depthEnd);
                    candidates.Add((desired + normal * 0.075f, axle, body, normal));
                }
            }
            else
            {
                // Vehicles: seat the camera on the surface near the end, trying the middle and both sides.
                float depthEnd = (end == HitchEnd.Front ? b.max.z - VehicleEndInset : b.min.z + VehicleEndInset);
                Vector3 normal = Vector3.up;
                Quaternion axle = Quaternion.LookRotation(new Vector3(0f, 0f, outward), Vector3.up);
                Quaternion body = axle * Quaternion.Euler(6f, 0f, 0f);
                foreach (float sx in new[] { 0f, 0.14f, -0.14f })
                {
                    float x = b.center.x + sx;
                    float surface;
                    // The ray starts 0.4 above the top and reaches 0.2 below the bottom; when
                    // nothing is hit, the top of the bounds is used.
                    surface = SurfaceBelow(obj, root, new Vector3(x, b.max.y + 0.4f, depthEnd), b.max.y + 0.6f - b.min.y) ?? b.max.y;
                    candidates.Add((new Vector3(x, surface, depthEnd) + normal * 0.075f, axle, body, normal));
                }
            }

            foreach (var candidate in candidates)
            {
                // The knuckle and housing positions are derived in root space from the model
                // offsets, matching the space Blocked works in.
                Vector3 knuckle = candidate.desiredCenter + candidate.axle * CartCamModels.KnuckleLocal;
                Vector3 housingPosition = knuckle + candidate.body * CartCamModels.HousingOffset;
                string blocker = Blocked(obj, root, end, housingPosition, knuckle);
                // A blocked candidate records its reason and the next one is tried, so if every
                // candidate fails, the last blocker is reported.
                if (blocker != null) { reason = blocker; continue; }

                // The pose is taken from root space to world space and then into the follow
                // transform's space; the normal is rotated the same way.
                Vector3 position = root.TransformPoint(candidate.desiredCenter);
                Quaternion axle = root.rotation * candidate.axle;
                Quaternion body = root.rotation * candidate.body;
                slot = new CartCamVehicleSlot
                {
                    Follow = follow,
                    LocalPosition = follow.InverseTransformPoint(position),
                    LocalRotation = Quaternion.Inverse(follow.rotation) * axle,
                    LocalBody = Quaternion.Inverse(follow.rotation) * body,
                    LocalNormal = Quaternion.Inverse(follow.rotation) * (root.rotation * candidate.normal),
                    Label = label
                };
                reason = null;
                return true;
            }
            return false;
        }

        private static string Blocked(HitchableObject obj, Transform root, HitchEnd end, Vector3 housing, Vector3 knuckle)
        {
            // Near counts a point as blocking when either the housing or the knuckle is within the
            // given distance. All points are in root space, and the first matching check gives the
            // message.
            bool Near(Vector3 point, float distance) { return Vector3.Distance(housing, point) < distance || Vector3.Distance(knuckle, point) < distance; }
            foreach (var hookEnd in new[] { HitchEnd.Front, HitchEnd.Rear })
            {
                var hook = HookMountFinder.Find(obj, hookEnd, false);
                if (hook.Space != null && Near(root.InverseTransformPoint(hook.Space.TransformPoint(hook.Local)), HookClearance))
                    return "too close to the hitch hook";
                // Cover detached/renderer-hidden hooks and Scout/Hauler mechanisms too.
                HitchExtents ext;
                // Also checks the hitch point at hitch height on each end, using the object's
                // extents.
                if (HitchGeometry.TryGetExtents(obj, out ext))
                {
                    Vector3 candidate = HitchGeometry.EndLocal(ext, hookEnd);
                    candidate.y = HitchGeometry.HitchHeight(obj);
                    if (Near(candidate, HookClearance)) return "too close to the hitch";
                }
            }
            foreach (var belt in Belt.BeltManager.All)
            {
                // Only belts clamped to this object that have a mount space are checked.
                if (belt == null || belt.Target != obj || belt.Mount.Space == null) continue;
                if (Near(root.InverseTransformPoint(belt.Mount.Space.TransformPoint(belt.Mount.Local)), HookClearance))
                    return "a belt rope is clamped there";
            }
            if (obj.Cart != null)
            {
                if (obj.Cart.handlePoint != null && Near(root.InverseTransformPoint(obj.Cart.handlePoint.position), HandleClearance)) return "too close to the handle";
                // The grab point uses a tighter 0.176 radius than the handle point's 0.22.
                if (obj.Cart.cartGrabPoint != null && Near(root.InverseTransformPoint(obj.Cart.cartGrabPoint.position), 0.176f)) return "too close to the handle";
                CartProfile extension;
                if (StackerGeometry.TryGetProfile(obj, out extension) && extension != null && extension.HasProtrusion)
                {
                    // The candidate is blocked if the housing's top edge reaches within 0.01 of
                    // the rim and its z lies within 0.1 of the protrusion's z range.
                    float top = housing.y + CartCamModels.HousingSize.y * 0.5f;
                    if (housing.z > extension.ProtrusionZMin - 0.1f && housing.z < extension.ProtrusionZMax + 0.1f &&
                        top > extension.Rim - 0.01f)
                        return "too close to the handle";
                }
            }
            // Cart Stacker plates on stackable kinds are obstacles too.
            if (StackerGeometry.IsStackableKind(obj.Kind))
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 localMount; float ratio;
                    if (StackerGeometry.TryGetMountLocal(obj, side, out localMount, out ratio) && Near(localMount, StackerClearance))
                        return "too close to the Cart Stacker plate";
                }
            return null;
        }

        internal static bool TryGetVisibleBounds(HitchableObject obj, Transform root, out Bounds bounds)
        {
            bounds = default(Bounds);
            Bounds? cached;
            // A cached null returns false without searching again.
            if (VisibleCache.TryGetValue(obj, out cached))
            {
                if (!cached.HasValue) return false;
                bounds = cached.Value;
                return true;
            }

            float best = 0f;
            string bestName = "";
            // The largest enabled rendered mesh is the drawn shell. Stock child transform names
            // differ, and collider/bounds extents can include non-rendered blockers.
            Bounds? chosen = null;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
            {
                if (filter == null || filter.sharedMesh == null) continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled) continue;
                Bounds local = filter.sharedMesh.bounds;
                bool set = false; Bounds rootBounds = default(Bounds);
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, which gives the box's
                    // eight corners; each corner is taken into root space and enclosed.
                    var corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!set) { rootBounds = new Bounds(p, Vector3.zero); set = true; }
                    else rootBounds.Encapsulate(p);
                }
                // The score is volume, and only a score above 0 can win, so meshes that are flat
                // in root space are never chosen.
                float score = rootBounds.size.x * rootBounds.size.y * rootBounds.size.z;
                if (score > best) { best = score; chosen = rootBounds; bestName = filter.sharedMesh.name; }
            }
            // The result is stored even when it is null; because later calls return from the
            // cache, the log line below appears only on the first successful measurement.
            VisibleCache[obj] = chosen;
            if (!chosen.HasValue) return false;
            bounds = chosen.Value;
            UniversalCartHitch.Logger.LogInfo("CartCam dashcam geometry: '" + obj.ObjectName + "' visible shell '" + bestName + "' x " + bounds.min.x.ToString("F3") + ".." + bounds.max.x.ToString("F3") + ", y " + bounds.min.y.ToString("F3") + ".." + bounds.max.y.ToString("F3") + ", z " + bounds.min.z.ToString("F3") + ".." + bounds.max.z.ToString("F3") + " (root space).");
            return true;
        }

        private static float? SurfaceBelow(HitchableObject obj, Transform root, Vector3 startLocal, float distance)
        {
            // Casts from the local start point along the root's down axis, testing each collider
            // on its own with Collider.Raycast.
            var ray = new Ray(root.TransformPoint(startLocal), -root.up);
            float best = float.MaxValue;
            foreach (var collider in root.GetComponentsInChildren<Collider>())
            {
                RaycastHit hit;
                // Triggers, disabled colliders and rolling colliders are skipped, so wheels do not
                // count as a surface.
                if (collider == null || collider.isTrigger || !collider.enabled || HitchGeometry.IsRollingCollider(collider, obj)) continue;
                if (collider.Raycast(ray, out hit, distance) && hit.distance < best) best = hit.distance;
            }
            // Returns the nearest hit's height in root space, or null when no collider was hit.
            return best == float.MaxValue ? (float?)null : root.InverseTransformPoint(ray.GetPoint(best)).y;
        }
    }
}
