using System.Collections.Generic;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UnityEngine;

namespace UniversalCartHitch.Stacking;

/// <summary>
/// Where things sit on a cart the player is standing next to, measured from the renderers.
/// </summary>
internal static class StackerGeometry
{
    /// <summary>The clearance left between a loaded cart and anything it's unloaded onto.</summary>
    internal const float UnloadGap = 0.3f;

    /// <summary>The most a slide may cost along the cart before the mount is blocked by the basket instead.</summary>
    private const float MaxSlideFraction = 0.3f;

    /// <summary>
    /// Profiles are cached per cart and only on success, so a cart is measured once and kept until
    /// Forget removes it.
    /// </summary>
    private static readonly Dictionary<HitchableObject, CartProfile> Profiles = new();

    internal static bool IsStackableKind(HitchableKind kind) =>
        kind == HitchableKind.LargeCart || kind == HitchableKind.PocketCart;

    /// <summary>
    /// Dropping the entry makes the next query measure the cart again from its current colliders
    /// and meshes.
    /// </summary>
    internal static void Forget(HitchableObject cart) => Profiles.Remove(cart);

    internal static bool TryGetBody(HitchableObject cart, out Bounds body)
    {
        body = default;
        if (!TryGetProfile(cart, out var profile) || profile == null) { return false; }
        body = profile.Body;
        return true;
    }

    internal static bool TryGetFull(HitchableObject cart, out Bounds full)
    {
        full = default;
        if (!TryGetProfile(cart, out var profile) || profile == null) { return false; }
        full = profile.Full;
        return true;
    }

    /// <summary>
    /// A failed measurement is never cached, so a cart whose bounds can't be read yet is retried on
    /// every call.
    /// </summary>
    internal static bool TryGetProfile(HitchableObject cart, out CartProfile profile)
    {
        if (Profiles.TryGetValue(cart, out profile)) { return true; }

        profile = null;
        if (!HitchGeometry.TryGetLocalBounds(cart, false, out var body)) { return false; }
        if (!HitchGeometry.TryGetLocalBounds(cart, true, out var full)) { return false; }

        var root = HitchGeometry.RootOf(cart);
        var colliderBounds = new List<Bounds>();
        foreach (var collider in root.GetComponentsInChildren<Collider>())
        {
            // Triggers and disabled colliders can't hold anything up, and colliders reported as
            // rolling are left out so they don't count toward the rim or basket.
            if (collider == null || collider.isTrigger || !collider.enabled) { continue; }
            if (HitchGeometry.IsRollingCollider(collider, cart)) { continue; }
            colliderBounds.Add(HitchGeometry.ColliderLocalBounds(collider, root));
        }

        // The rim is the highest top among colliders at least half the body's depth and 0.2 tall.
        // For a body 1.2 deep, a collider needs z size 0.6 or more.
        var rim = float.MinValue;
        foreach (var b in colliderBounds)
        {
            // A thin panel on a pipe is not a surface a box can stand on.
            if (b.size.z >= body.size.z * 0.5f && b.size.y >= 0.2f) { rim = Mathf.Max(rim, b.max.y); }
        }
        // With no qualifying collider, the rim falls back to the top of the body bounds.
        if (rim == float.MinValue) { rim = body.max.y; }

        var result = new CartProfile
        {
            Body = body,
            Full = full,
            Rim = rim,
            Top = body.max.y,
            VisibleBottom = MeasureVisibleBottom(cart, root, body.min.y),
            BasketZMin = float.MaxValue,
            BasketZMax = float.MinValue,
            ProtrusionZMin = float.MaxValue,
            ProtrusionZMax = float.MinValue,
        };

        // Colliders topping out more than 0.03 above the rim widen the protrusion's z range. All
        // the others widen the basket's.
        foreach (var b in colliderBounds)
        {
            // Anything rising above the rim surface is a protrusion, with a little padding.
            if (b.max.y > rim + 0.03f)
            {
                result.HasProtrusion = true;
                result.ProtrusionZMin = Mathf.Min(result.ProtrusionZMin, b.min.z);
                result.ProtrusionZMax = Mathf.Max(result.ProtrusionZMax, b.max.z);
            }
            else
            {
                result.BasketZMin = Mathf.Min(result.BasketZMin, b.min.z);
                result.BasketZMax = Mathf.Max(result.BasketZMax, b.max.z);
            }
        }
        // If no collider landed in the basket, min is still above max, so the basket takes the
        // body's full z range instead.
        if (result.BasketZMin > result.BasketZMax)
        {
            result.BasketZMin = body.min.z;
            result.BasketZMax = body.max.z;
        }

        Profiles[cart] = result;
        profile = result;
        UniversalCartHitch.Logger.LogInfo($"Stacker geometry: '{cart.ObjectName}' rim at y={rim:F2}, highest point y={result.Top:F2}, " +
                                          $"visible underside y={result.VisibleBottom:F2} (rolling colliders reach y={full.min.y:F2})" +
                                          $" | basket z={result.BasketZMin:F2} to {result.BasketZMax:F2}" +
                                          (result.HasProtrusion
                                              ? $" | handle above the rim at z={result.ProtrusionZMin:F2} to {result.ProtrusionZMax:F2}"
                                              : " | nothing above the rim"));
        return true;
    }

    /// <summary>
    /// This is the lowest point of the enabled meshes under cartMesh, in root space. Unlike the
    /// colliders, it is where the cart looks like it sits.
    /// </summary>
    private static float MeasureVisibleBottom(HitchableObject cart, Transform root, float fallback)
    {
        var physGrabCart = cart.Cart;
        if (physGrabCart == null || physGrabCart.cartMesh == null) { return fallback; }

        var any = false;
        var lowestY = float.MaxValue;
        foreach (var meshFilter in physGrabCart.cartMesh.GetComponentsInChildren<MeshFilter>())
        {
            if (meshFilter == null || meshFilter.sharedMesh == null) { continue; }
            var renderer = meshFilter.GetComponent<MeshRenderer>();
            if (renderer == null || !renderer.enabled) { continue; }

            var b = meshFilter.sharedMesh.bounds;
            var extents = b.extents;
            // Each of the 8 corners is transformed on its own, so rotation and scale of nested
            // mesh transforms are counted. Bit 1 picks x, bit 2 picks y and bit 4 picks z.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -extents.x : extents.x,
                                         (i & 2) == 0 ? -extents.y : extents.y,
                                         (i & 4) == 0 ? -extents.z : extents.z);
                var local = root.InverseTransformPoint(meshFilter.transform.TransformPoint(b.center + corner));
                lowestY = Mathf.Min(lowestY, local.y);
                any = true;
            }
        }

        // With no enabled mesh renderer, the body's bottom is used.
        return any ? lowestY : fallback;
    }

    /// <summary>How much empty space a cart of this kind adds - a small cart needs far less drop than a big one.</summary>
    private static float GapFor(HitchableObject cart)
    {
        // The total gap is the shared vertical gap plus a per-kind adjustment. For example, a gap
        // of 0.1 plus an adjustment of -0.04 leaves 0.06.
        var perKind = cart.Kind == HitchableKind.PocketCart
            ? PluginConfig.StackerPocketHeightAdjust.Value
            : PluginConfig.StackerLargeHeightAdjust.Value;
        return PluginConfig.StackerVerticalGap.Value + perKind;
    }

    /// <summary>
    /// Where a held cart's hitch has to be for it to come to rest on this cart, with how far short of
    /// that it stops.
    /// </summary>
    internal static bool TryGetMountLocal(HitchableObject cart, int side, out Vector3 local, out float reach)
    {
        local = Vector3.zero;
        reach = 0f;
        if (!TryGetProfile(cart, out var profile) || profile == null) { return false; }

        var body = profile.Body;
        // The pad sits 0.1 below the rim, scaled by the model's scale for this kind.
        var padHeight = profile.Rim - 0.1f * StackerModel.ScaleFor(cart.Kind);

        // A side of 1 or -1 puts the mount on the body's right or left edge, at the body's centre
        // in z.
        local = new Vector3(body.center.x + side * body.extents.x, padHeight, body.center.z);
        // Reach runs from the pad up to the rest height plus the gap. With rim 0.8, pad 0.7 and
        // gap 0.1, reach is 0.2.
        reach = RestingHeight(profile) + GapFor(cart) - padHeight;
        return true;
    }

    /// <summary>The height a cart rests at on this one - the rim, or the top of the handle if it can't slide clear of it.</summary>
    private static float RestingHeight(CartProfile lower)
    {
        // When sliding is enabled this always answers the rim, even where TryGetSeatPose would
        // fall back to the handle top because the slide is too long.
        if (!lower.HasProtrusion || PluginConfig.StackerSlideClearOfHandle.Value) { return lower.Rim; }
        return lower.Top;
    }

    /// <summary>
    /// Where an upper cart's hitch has to be for its body to rest on the lower one.
    /// <paramref name="reversedOverride"/> turns the upper cart around; left out, it faces the same way as the lower one.
    /// </summary>
    internal static bool TryGetSeatPose(HitchableObject lower, HitchableObject upper, out Vector3 position, out Quaternion rotation, bool? reversedOverride = null)
    {
        position = Vector3.zero;
        rotation = Quaternion.identity;
        if (!TryGetProfile(lower, out var lowerProfile) || lowerProfile == null) { return false; }
        if (!TryGetProfile(upper, out var upperProfile) || upperProfile == null) { return false; }

        var lowerRoot = HitchGeometry.RootOf(lower);
        var reversed = reversedOverride ?? false;
        var flip = reversed ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;

        rotation = lowerRoot.rotation * flip;

        // Line the lower cart's body up with the placed cart's body on X and Z, so they come to the same
        // place whichever order they were placed in.
        var bodyOffset = flip * new Vector3(upperProfile.Body.center.x, 0f, upperProfile.Body.center.z);
        var localX = lowerProfile.Body.center.x - bodyOffset.x;
        var localZ = lowerProfile.Body.center.z - bodyOffset.z;

        // The placed cart's basket, as a fore-and-aft extent, slid along until it clears anything standing in
        // its way. A body that lines up but sits over the handle is a box balanced on three sharp edges.
        var basketMin = reversed ? -upperProfile.BasketZMax : upperProfile.BasketZMin;
        var basketMax = reversed ? -upperProfile.BasketZMin : upperProfile.BasketZMax;
        basketMin += localZ;
        basketMax += localZ;

        var restingHeight = lowerProfile.Rim;
        if (lowerProfile.HasProtrusion)
        {
            var clearance = PluginConfig.StackerHandleClearance.Value;
            var protrusionMin = lowerProfile.ProtrusionZMin - clearance;
            var protrusionMax = lowerProfile.ProtrusionZMax + clearance;

            // The inequalities are strict, so a basket edge exactly touching the padded handle
            // range is not an overlap.
            if (basketMax > protrusionMin && basketMin < protrusionMax)
            {
                // Whichever way out of the handle is shorter, so a handle near the front slides back rather than
                // the cart being set further forward still.
                var slideForward = protrusionMax - basketMin;
                var slideBack = protrusionMin - basketMax;
                // slideForward is positive and slideBack negative, and the shorter one wins, with
                // ties going forward. For a basket from -0.5 to 0.5 and a padded handle from 0.3
                // to 0.7, forward is 1.2 and back is -0.2, so the cart slides back 0.2.
                var slide = Mathf.Abs(slideForward) <= Mathf.Abs(slideBack) ? slideForward : slideBack;

                // A slide may be at most 30% of the lower body's depth. A body 1.5 deep allows
                // 0.45.
                if (PluginConfig.StackerSlideClearOfHandle.Value && Mathf.Abs(slide) <= lowerProfile.Body.size.z * MaxSlideFraction)
                {
                    localZ += slide;
                }
                else
                {
                    // Rests on top of the handle instead.
                    restingHeight = lowerProfile.Top;
                }
            }
        }

        // Subtracting the upper cart's visible underside puts its meshes, not its colliders, one
        // gap above the resting height.
        var localY = restingHeight + GapFor(lower) - upperProfile.VisibleBottom;
        position = lowerRoot.TransformPoint(new Vector3(localX, localY, localZ));
        return true;
    }

    /// <summary>True if the two carts face opposite ways - a reversed cart's handle points the other way.</summary>
    internal static bool IsReversed(HitchableObject lower, HitchableObject upper)
    {
        var lowerRoot = HitchGeometry.RootOf(lower);
        var upperRoot = HitchGeometry.RootOf(upper);
        // Only a turn of more than 90 degrees counts as reversed. Exactly perpendicular carts are
        // not.
        return Vector3.Dot(lowerRoot.forward, upperRoot.forward) < 0f;
    }

    /// <summary>
    /// Where a cart being set down next to the lower one goes - on the ground, one whole-cart width to
    /// <paramref name="side"/>, facing the way it's pointing.
    /// </summary>
    internal static bool TryGetUnloadPose(HitchableObject lower, HitchableObject upper, int side, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.zero;
        // The rotation is filled in before the check, so it holds the upper cart's current
        // rotation even when this returns false.
        rotation = HitchGeometry.RootOf(upper).rotation;
        if (!TryGetFull(lower, out var lowerFull) || !TryGetFull(upper, out var upperFull)) { return false; }

        var lowerRoot = HitchGeometry.RootOf(lower);
        // The carts sit side by side with a 0.3 clearance between them. Half-widths of 0.6 and 0.5
        // give 1.4 between centres.
        var across = lowerFull.extents.x + upperFull.extents.x + UnloadGap;
        // The upper cart's bottom is aligned with the lower cart's bottom, then raised 0.05.
        var local = new Vector3(lowerFull.center.x + side * across,
                                lowerFull.min.y - upperFull.min.y + 0.05f,
                                lowerFull.center.z);
        position = lowerRoot.TransformPoint(local);
        return true;
    }

    /// <summary>
    /// True if another cart's body is close enough to the lower one in every direction that it can be
    /// loaded onto it.
    /// </summary>
    internal static bool InLoadingZone(HitchableObject lower, HitchableObject candidate, float snapRange)
    {
        if (!TryGetFull(lower, out var lowerFull) || !TryGetFull(candidate, out var candidateFull)) { return false; }
        var lowerCenter = HitchGeometry.RootOf(lower).TransformPoint(lowerFull.center);
        var candidateCenter = HitchGeometry.RootOf(candidate).TransformPoint(candidateFull.center);

        var offset = candidateCenter - lowerCenter;
        var height = offset.y;
        offset.y = 0f;
        var maxHorizontal = lowerFull.extents.x + candidateFull.extents.x + snapRange;
        // Horizontal distance is limited by the two half-widths on x plus the snap range, whatever
        // direction the candidate is in.
        if (offset.magnitude > maxHorizontal) { return false; }

        // The candidate's centre may be from 1 below the lower cart's centre up to 1 above both
        // carts' heights combined.
        return height > -1f && height < lowerFull.size.y + candidateFull.size.y + 1f;
    }

    /// <summary>Where one of a cart's body bounds sits, as a world oriented box - for overlap tests against other carts.</summary>
    internal static bool TryGetWorldBox(HitchableObject cart, Vector3 rootPosition, Quaternion rootRotation,
        out Vector3 centre, out Vector3 halfExtents)
    {
        centre = rootPosition;
        // Without a profile, the box falls back to a 1 unit cube at the given root position.
        halfExtents = Vector3.one * 0.5f;
        if (!TryGetProfile(cart, out var profile) || profile == null) { return false; }

        // The box uses the pose passed in, not the cart's current transform, so a pose can be
        // tested before the cart is moved.
        centre = rootPosition + rootRotation * profile.Body.center;
        halfExtents = profile.Body.extents;
        return true;
    }
}
