using UnityEngine;

namespace UniversalCartHitch.CartCam;

/// <summary>
/// Where a CartCam bracket should be placed, and how the camera is held there.
/// </summary>
internal struct CartCamMountPose
{
    internal string Kind { get; set; }                 // wall / floor / ceiling description
    internal Vector3 Position { get; set; }
    internal Quaternion Rotation { get; set; }         // bracket orientation on the mount
    /// <summary>
    /// World-space: Find applies it directly, not on top of Rotation.
    /// </summary>
    internal Quaternion BodyRotation { get; set; }     // where the camera body points
    internal Vector3 Normal { get; set; }              // surface normal
    /// <summary>
    /// Set only for ceiling mounts.
    /// </summary>
    internal bool Inverted { get; set; }
}

internal static class CartCamMounting
{
    /// <summary>
    /// -1 marks the masks as not yet built.
    /// </summary>
    private static int _levelMask = -1, _clearanceMask = -1, _fixtureMask = -1;

    private static void EnsureMasks()
    {
        if (_levelMask != -1) return;
        _levelMask = LayerMask.GetMask("Default");
        _clearanceMask = LayerMask.GetMask(new[]
        {
            "Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge",
            "StaticGrabObject", "CartWheels", "Player",
        });
        // Doors and other hinged or fixed grab objects.
        _fixtureMask = LayerMask.GetMask("PhysGrabObjectHinge", "StaticGrabObject");
    }

    /// <summary>Raycasts along the view for a mount spot. Returns false when
    /// nothing is hit; otherwise returns the pose, with a reason set when the
    /// spot is refused.</summary>
    internal static bool Find(CartCamDevice held, out CartCamMountPose pose, out string reason)
    {
        pose = default;
        reason = null;
        EnsureMasks();
        var cam = Camera.main;
        if (cam == null) return false;

        var origin = cam.transform.position;
        var dir = cam.transform.forward;
        var reach = Configuration.PluginConfig.KitMountReach.Value;

        // Casts against everything that can block the camera, players included, so the first thing
        // along the view decides the spot.
        if (!Physics.Raycast(origin, dir, out var hit, reach,
                             _clearanceMask, QueryTriggerInteraction.Ignore))
            return false;

        // The held camera can be in the way; cast once more from 1 cm past it.
        if (held.Grab != null && hit.collider.transform.IsChildOf(held.Grab.transform))
        {
            if (!Physics.Raycast(hit.point + dir * 0.01f, dir, out hit, reach,
                                 _clearanceMask, QueryTriggerInteraction.Ignore))
                return false;
        }

        var forward = new Vector3(dir.x, 0f, dir.z);
        // When looking nearly straight up or down (flat part under about 0.03 long), fall back to
        // the avatar's facing, then world forward.
        var flatLook = forward.sqrMagnitude > 0.001f
            ? forward.normalized
            : PlayerAvatar.instance != null ? PlayerAvatar.instance.transform.forward : Vector3.forward;
        var n = hit.normal;
        // The pose is built before the checks, so a refused spot still carries one.
        Build(hit.point, n, flatLook, out pose);
        // Only Default-layer colliders count as building surfaces; anything under a grab object is
        // refused even on that layer.
        var levelHit = ((1 << hit.collider.gameObject.layer) & _levelMask) != 0;
        var isFixed = hit.collider.GetComponentInParent<PhysGrabObject>() != null
                   || hit.collider.GetComponentInParent<StaticGrabObject>() != null;
        if (!levelHit || isFixed)
        {
            reason = "only on walls, floors, tables, shelves or ceilings";
            return true;
        }
        // Normal y between 0.35 and 0.6 is a slope of about 53 to 69.5 degrees: too steep for a
        // floor, too flat for a wall. Build splits at the same 0.6.
        if (Mathf.Abs(n.y) > 0.35f && Mathf.Abs(n.y) < 0.6f)
        {
            reason = "surface is too slanted";
            return true;
        }
        // Keep clear of doors.
        if (Physics.CheckSphere(hit.point, 0.35f, _fixtureMask, QueryTriggerInteraction.Ignore))
        {
            reason = "too close to a door";
            return true;
        }
        // Same nesting as BuildCamera: knuckle under the bracket, housing offset inside the body.
        var center = pose.Position + pose.Rotation * CartCamModels.KnuckleLocal
                   + pose.BodyRotation * CartCamModels.HousingOffset;
        // 92% of the housing, half-extents (0.046, 0.0391, 0.069), so bare contact with nearby
        // surfaces does not refuse a spot.
        var halfSize = CartCamModels.HousingSize * 0.5f * 0.92f;
        foreach (var col in Physics.OverlapBox(center, halfSize, pose.BodyRotation,
                                               _clearanceMask,
                                               QueryTriggerInteraction.Ignore))
        {
            // Any other collider refuses the spot.
            if (held.Grab != null && col.transform.IsChildOf(held.Grab.transform)) continue;
            reason = "not enough room there";
            return true;
        }
        // Accepted: reason stays null.
        return true;
    }

    /// <summary>Builds the mount pose for a surface normal and the facing
    /// direction (flat, where the player is looking). Walls: camera a little
    /// downward. Ceilings: flipped underneath.</summary>
    internal static void Build(Vector3 point, Vector3 n, Vector3 flatLook, out CartCamMountPose pose)
    {
        pose = default;
        pose.Normal = n;
        // Bracket forward: up a wall, or the look direction on floors and ceilings.
        var up = Mathf.Abs(n.y) > 0.6f ? flatLook : Vector3.up;
        var zAxis = Vector3.ProjectOnPlane(up, n);
        // Keeps LookRotation from getting a zero vector when the chosen forward lies along the
        // normal.
        if (zAxis.sqrMagnitude < 0.0001f) zAxis = Vector3.ProjectOnPlane(Vector3.forward, n);
        // Bracket up is the surface normal, so the base plate lies flat against the surface.
        pose.Rotation = Quaternion.LookRotation(zAxis.normalized, n);
        // With the plate underside at local y -0.073, this leaves it 0.002 off the surface.
        pose.Position = point + n * 0.075f;

        if (n.y > 0.6f)
        {
            pose.Kind = "on the floor";
            pose.BodyRotation = Quaternion.LookRotation(flatLook, Vector3.up);
        }
        else if (n.y < -0.6f)
        {
            pose.Kind = "on the ceiling";
            // Pitched 35 degrees down, then rolled 180 about its own forward: the pitch is kept,
            // and the housing, above the knuckle in body space, hangs below it.
            var look = Quaternion.LookRotation(flatLook, Vector3.up) * Quaternion.Euler(35f, 0f, 0f);
            pose.BodyRotation = look * Quaternion.Euler(0f, 0f, 180f);
            pose.Inverted = true;
        }
        else
        {
            pose.Kind = "on a wall";
            var flat = new Vector3(n.x, 0f, n.z).normalized;
            // Faces straight out from the wall, tipped 10 degrees down.
            pose.BodyRotation = Quaternion.LookRotation(flat, Vector3.up) * Quaternion.Euler(10f, 0f, 0f);
        }
    }
}
