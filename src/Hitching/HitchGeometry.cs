using System.Collections.Generic;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UnityEngine;

namespace UniversalCartHitch.Hitching;

/// Measures objects so an item can hitch to the end of any of them.
/// Each object is measured along its own local Z axis, so one measurement of each
/// object is enough to find its front and rear ends.
internal static class HitchGeometry
{
    /// <summary>
    /// Keyed by object reference, so an entry stays until Forget drops it. A failed measurement is
    /// never stored, so it is retried, and logged again, on every call.
    /// </summary>
    private static readonly Dictionary<HitchableObject, HitchExtents> Cache = new();

    /// The same measurement with the rolling colliders left out.
    private static readonly Dictionary<HitchableObject, HitchExtents> BodyCache = new();

    /// Drops this object's measured extents. Call when it changes bodies or is despawned,
    /// otherwise the cache would reuse the old object's length for a new one.
    internal static void Forget(HitchableObject obj)
    {
        Cache.Remove(obj);
        BodyCache.Remove(obj);
    }

    /// Wheel colliders: anything on the "CartWheels" layer, the cart's own capsule
    /// colliders, or a collider named like them.
    internal static bool IsRollingCollider(Collider collider, HitchableObject obj)
    {
        // NameToLayer returns -1 for an unknown layer, so int.MinValue marks "not looked up yet"
        // and a missing layer is looked up only once.
        if (WheelLayer == int.MinValue) WheelLayer = LayerMask.NameToLayer("CartWheels");
        if (WheelLayer >= 0 && collider.gameObject.layer == WheelLayer) return true;

        if (obj.Cart != null && obj.Cart.capsuleColliders.Contains(collider)) return true;

        // Props that ship their own wheel colliders are named like them.
        return collider.name.Contains("Capsule");
    }

    /// The solid body (wheels left out), in the object's own axes. False when the
    /// object cannot be measured at all. Falls back to the whole extents when no
    /// solid collider remains or the body is implausibly short.
    internal static bool TryGetBodyExtents(HitchableObject obj, out HitchExtents body)
    {
        if (BodyCache.TryGetValue(obj, out body)) return true;

        if (!TryGetExtents(obj, out var whole))
        {
            return false;
        }

        var root = RootOf(obj);
        var found = false;
        var min = Vector3.zero;
        var max = Vector3.zero;
        // This is the same pass as TryGetExtents, except that rolling colliders are skipped.
        foreach (var collider in root.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled) continue;
            if (IsRollingCollider(collider, obj)) continue;
            Encapsulate(collider, root, ref min, ref max, ref found);
        }

        // Clamping to the whole extents keeps the body inside them, so the overhangs HitchLink
        // takes from the difference cannot go negative. CenterX stays that of the whole object, so
        // both measurements share one centre line.
        body = found
            ? new HitchExtents(Mathf.Max(min.z, whole.RearZ), Mathf.Min(max.z, whole.FrontZ), whole.CenterX)
            : whole;
        // A body under 0.3 m means the wheels carried most of the length, so the whole extents are
        // used instead.
        if (body.Length < MinPlausibleLength)
        {
            body = whole;
        }

        BodyCache[obj] = body;
        UniversalCartHitch.Logger.LogInfo(
            $"Hitch geometry: '{obj.ObjectName}' visible body runs from z={body.RearZ:F2} to z={body.FrontZ:F2} " +
            $"(rolling colliders reach {whole.RearZ:F2} to {whole.FrontZ:F2}).");
        return true;
    }

    /// Axis-aligned bounds of the object's solid colliders in its root transform's
    /// local space, optionally including the rolling colliders.
    internal static bool TryGetLocalBounds(HitchableObject obj, bool includeRolling, out Bounds bounds)
    {
        bounds = default;
        var root = RootOf(obj);
        var found = false;
        var min = Vector3.zero;
        var max = Vector3.zero;
        foreach (var collider in root.GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled) continue;
            if (!includeRolling && IsRollingCollider(collider, obj)) continue;
            Encapsulate(collider, root, ref min, ref max, ref found);
        }

        if (!found)
        {
            return false;
        }

        bounds = new Bounds((min + max) * 0.5f, max - min);
        return true;
    }

    /// <summary>
    /// Measuring in the Rigidbody's transform keeps extents in the same space as the joint anchors
    /// and Rigidbody.centerOfMass.
    /// </summary>
    internal static Transform RootOf(HitchableObject obj)
        => obj.Rigidbody != null ? obj.Rigidbody.transform : obj.Transform;

    internal static bool TryGetExtents(HitchableObject obj, out HitchExtents extents)
    {
        if (Cache.TryGetValue(obj, out extents)) return true;

        var root = RootOf(obj);
        var found = false;
        var min = Vector3.zero;
        var max = Vector3.zero;

        foreach (var collider in root.GetComponentsInChildren<Collider>())
        {
            // Triggers are zones you pass through (cart steering zones, pickup triggers),
            // they are not solid and would make the object look longer than it is.
            if (collider == null || collider.isTrigger || !collider.enabled) continue;
            Encapsulate(collider, root, ref min, ref max, ref found);
        }

        if (!found)
        {
            UniversalCartHitch.Logger.LogError($"Hitch geometry: '{obj.ObjectName}' has no solid colliders to measure.");
            return false;
        }

        // Only the z range and the x centre are kept. For example, colliders spanning x from -0.4
        // to 0.6 give CenterX 0.1, so anchors sit on that line and not on the root's origin.
        extents = new HitchExtents(min.z, max.z, (min.x + max.x) * 0.5f);
        // Accepted lengths run from 0.3 m to 8 m inclusive.
        if (extents.Length < MinPlausibleLength || extents.Length > MaxPlausibleLength)
        {
            // A bogus measurement would hitch things to the wrong place entirely.
            UniversalCartHitch.Logger.LogError(
                $"Hitch geometry: '{obj.ObjectName}' measured an implausible length of {extents.Length:F2} m; refusing to hitch it.");
            return false;
        }

        Cache[obj] = extents;
        UniversalCartHitch.Logger.LogInfo(
            $"Hitch geometry: '{obj.ObjectName}' is {extents.Length:F2} m long (rear z={extents.RearZ:F2}, front z={extents.FrontZ:F2}), " +
            $"{max.x - min.x:F2} m wide.");
        return true;
    }

    internal static Vector3 EndLocal(HitchExtents extents, HitchEnd end)
        => new(extents.CenterX, 0f, end == HitchEnd.Front ? extents.FrontZ : extents.RearZ);

    internal static Vector3 AnchorLocal(HitchExtents extents, HitchEnd end, float reach, float height = 0f)
    {
        // A positive reach always moves the point outwards. With reach 0.1, a front at 1.2 gives
        // 1.3 and a rear at -1.0 gives -1.1.
        var z = end == HitchEnd.Front ? extents.FrontZ + reach : extents.RearZ - reach;
        return new Vector3(extents.CenterX, height, z);
    }

    /// Height of a vehicle's attach point: its center of mass height in its own axes (the
    /// same basis the anchors use).
    internal static float HitchHeight(HitchableObject obj)
        => obj.IsVehicle && obj.Rigidbody != null ? obj.Rigidbody.centerOfMass.y : 0f;

    /// The outward direction of the requested end, horizontal and normalised.
    internal static Vector3 OutwardDirection(HitchableObject obj, HitchEnd end)
    {
        var forward = RootOf(obj).forward;
        var outward = end == HitchEnd.Front ? forward : -forward;
        outward.y = 0f;
        // Falls back to world forward when the end points nearly straight up or down, that is,
        // when the flattened length is under 0.01.
        return outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
    }

    /// Local-space bounds of one collider, box or mesh, regardless of scale.
    internal static Bounds ColliderLocalBounds(Collider collider, Transform root)
    {
        var found = false;
        var min = Vector3.zero;
        var max = Vector3.zero;
        // One collider always sets found, so the result is never built from the zero seeds.
        Encapsulate(collider, root, ref min, ref max, ref found);
        return new Bounds((min + max) * 0.5f, max - min);
    }

    private const float MinPlausibleLength = 0.3f;
    private const float MaxPlausibleLength = 8f;

    private static int WheelLayer = int.MinValue;

    /// Grows min/max by the eight corners of the collider's own box, taken into the
    /// root's local space. Collider.bounds is world-axis-aligned, so it is only the
    /// fallback for collider types without a local shape.
    private static void Encapsulate(Collider collider, Transform root, ref Vector3 min, ref Vector3 max, ref bool any)
    {
        Vector3 center;
        Vector3 size;
        var world = false;

        switch (collider)
        {
            case BoxCollider box:
                center = box.center;
                size = box.size;
                break;
            case SphereCollider sphere:
                center = sphere.center;
                size = Vector3.one * (sphere.radius * 2f);
                break;
            case CapsuleCollider capsule:
                center = capsule.center;
                var d = capsule.radius * 2f;
                size = new Vector3(d, d, d);
                // Capsule height includes the end caps, and a height below the diameter still
                // makes a sphere. For example, radius 0.2 and height 0.3 give 0.4 along the
                // capsule's axis.
                size[capsule.direction] = Mathf.Max(capsule.height, d);
                break;
            // Mesh bounds are in the collider transform's space, so they go through TransformPoint
            // like the primitive shapes.
            case MeshCollider mesh when mesh.sharedMesh != null:
                center = mesh.sharedMesh.bounds.center;
                size = mesh.sharedMesh.bounds.size;
                break;
            default:
                // These are corners of a world-axis box, so a rotated collider of another type
                // measures larger than it is.
                center = collider.bounds.center;
                size = collider.bounds.size;
                world = true;
                break;
        }

        var half = size * 0.5f;
        // Bits 0, 1 and 2 of i pick the sign on x, y and z; for example, i = 5 is (+x, -y, +z).
        // TransformPoint carries rotation and scale from every parent.
        for (var i = 0; i < 8; i++)
        {
            var local = new Vector3(
                (i & 1) == 0 ? -half.x : half.x,
                (i & 2) == 0 ? -half.y : half.y,
                (i & 4) == 0 ? -half.z : half.z);
            var worldPoint = world ? center + local : collider.transform.TransformPoint(center + local);
            var p = root.InverseTransformPoint(worldPoint);
            // The first corner seeds min and max. Seeding from zero would drag the origin into the
            // bounds.
            if (!any)
            {
                min = max = p;
                any = true;
            }
            else
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
    }
}
