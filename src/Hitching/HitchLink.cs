using System.Collections.Generic;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UnityEngine;

namespace UniversalCartHitch.Hitching;

/// One hitch: a ConfigurableJoint that keeps two attach points within a limit of
/// each other, while both objects stay free to turn.
///
/// The anchors are derived from the ends of the objects, and the spacing is divided
/// between the two ends. The limit reels in towards the configured slack and the
/// spacing eases towards its target.
internal sealed class HitchLink
{
    private HitchLink(HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB)
    {
        A = a;
        EndA = endA;
        B = b;
        EndB = endB;
    }

    internal int Id { get; set; }

    internal bool IsReplica { get; private set; }

    internal HitchableObject A { get; }

    internal HitchEnd EndA { get; }

    internal HitchableObject B { get; }

    internal HitchEnd EndB { get; }

    /// Anchor in A's root local space.
    internal Vector3 AnchorA { get; private set; }

    /// Anchor in B's root local space.
    internal Vector3 AnchorB { get; private set; }

    internal Vector3 WorldAnchorA => HitchGeometry.RootOf(A).TransformPoint(AnchorA);

    internal Vector3 WorldAnchorB => HitchGeometry.RootOf(B).TransformPoint(AnchorB);

    /// Each object's end point (no neck offset), in its own root local space.
    internal Vector3 TipA { get; private set; }

    internal Vector3 TipB { get; private set; }

    internal Vector3 WorldTipA => HitchGeometry.RootOf(A).TransformPoint(TipA);

    internal Vector3 WorldTipB => HitchGeometry.RootOf(B).TransformPoint(TipB);

    /// How far the two ends reach past their solid bodies (the rolling colliders
    /// stick out further, see HitchGeometry.TryGetBodyExtents).
    internal float Overhang { get; private set; }

    /// The spacing the joint currently rests at; eases towards the target.
    internal float Spacing { get; private set; }

    internal float TargetSpacing { get; private set; }

    internal const float MinSpacing = 0.03f;

    /// How far the separation may exceed the limit before widening the spacing waits.
    private const float MaxLag = 0.15f;

    /// Widest gap any hitch may rest at.
    internal static float MaxSpacing
        => Mathf.Max(MinSpacing + 0.1f, PluginConfig.MaxHitchSpacing.Value);

    internal bool InvolvesVehicle => A.IsVehicle || B.IsVehicle;

    internal ConfigurableJoint Joint { get; private set; }

    /// Separation of the two attach points right now, in metres.
    internal float Separation => Vector3.Distance(WorldAnchorA, WorldAnchorB);

    /// Separation measured on the ground, ignoring height.
    internal float HorizontalSeparation
    {
        get
        {
            var delta = WorldAnchorB - WorldAnchorA;
            delta.y = 0f;
            return delta.magnitude;
        }
    }

    private float _currentLimit;
    private float _centerXA;
    private float _centerXB;
    private float _heightA;
    private float _heightB;
    private float _colliderTipA;
    private float _colliderTipB;
    private bool _hostIsA;

    private bool _rollingOverlapAllowed;
    private float _rollingRefreshTimer;
    private readonly List<Collider> _rollingA = new();
    private readonly List<Collider> _rollingB = new();
    private readonly List<Collider> _solidA = new();
    private readonly List<Collider> _solidB = new();

    internal bool Involves(HitchableObject obj)
        => ReferenceEquals(A, obj) || ReferenceEquals(B, obj);

    /// <summary>
    /// Gives B only for A and A for anything else, so callers must pass one of the two hitched
    /// objects.
    /// </summary>
    internal HitchableObject Other(HitchableObject obj)
        => ReferenceEquals(A, obj) ? B : A;

    internal bool UsesEnd(HitchableObject obj, HitchEnd end)
        => (ReferenceEquals(A, obj) && EndA == end) || (ReferenceEquals(B, obj) && EndB == end);

    internal string Describe()
        => $"{A.Kind} '{A.ObjectName}' [{EndA}] <-> {B.Kind} '{B.ObjectName}' [{EndB}]";

    /// Sets the spacing the hitch eases towards. A replica has no joint to ease, so it
    /// takes the new spacing at once.
    internal void SetTargetSpacing(float spacing)
    {
        // The result always lies between 0.03 and MaxSpacing, which is itself at least 0.13. For
        // example, 0.01 becomes 0.03.
        TargetSpacing = Mathf.Clamp(spacing, MinSpacing, MaxSpacing);
        if (IsReplica)
        {
            Spacing = TargetSpacing;
            UpdateAnchors();
        }
    }

    /// Builds a hitch between two ends. A replica only gets the geometry, without a
    /// joint: a client's copy exists only to draw the rope and match the host's gap.
    internal static HitchLink Create(
        HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB,
        bool replica = false, float? spacing = null)
    {
        var bodyA = a.Rigidbody;
        var bodyB = b.Rigidbody;
        if (bodyA == null || bodyB == null)
        {
            UniversalCartHitch.Logger.LogError("Cannot hitch: one of the objects has no Rigidbody.");
            return null;
        }

        if (!HitchGeometry.TryGetExtents(a, out var extentsA)
            || !HitchGeometry.TryGetExtents(b, out var extentsB)
            || !HitchGeometry.TryGetBodyExtents(a, out var bodyExtentsA)
            || !HitchGeometry.TryGetBodyExtents(b, out var bodyExtentsB))
        {
            return null;
        }

        var link = new HitchLink(a, endA, b, endB)
        {
            TipA = HitchGeometry.EndLocal(extentsA, endA),
            TipB = HitchGeometry.EndLocal(extentsB, endB),
            _centerXA = extentsA.CenterX,
            _centerXB = extentsB.CenterX,
            _heightA = HitchGeometry.HitchHeight(a),
            _heightB = HitchGeometry.HitchHeight(b),
            _colliderTipA = endA == HitchEnd.Front ? extentsA.FrontZ : extentsA.RearZ,
            _colliderTipB = endB == HitchEnd.Front ? extentsB.FrontZ : extentsB.RearZ
        };

        // How far each end's colliders reach past its solid body; that part of the gap
        // is already taken up by the ends themselves.
        var overhangA = endA == HitchEnd.Front
            ? extentsA.FrontZ - bodyExtentsA.FrontZ
            : bodyExtentsA.RearZ - extentsA.RearZ;
        var overhangB = endB == HitchEnd.Front
            ? extentsB.FrontZ - bodyExtentsB.FrontZ
            : bodyExtentsB.RearZ - extentsB.RearZ;
        link.Overhang = Mathf.Max(0f, overhangA) + Mathf.Max(0f, overhangB);

        // By default the rest spacing is HitchGap plus the overhang, so the solid bodies, not the
        // wheels, end up HitchGap apart. A passed spacing is used as given apart from the clamp.
        link.Spacing = Mathf.Clamp(
            spacing ?? (PluginConfig.HitchGap.Value + link.Overhang), MinSpacing, MaxSpacing);
        link.TargetSpacing = link.Spacing;
        link.UpdateAnchors();

        if (replica)
        {
            link.IsReplica = true;
            return link;
        }

        link.CollectColliders();

        // Start the limit wide enough to cover the current separation, so the joint
        // does not snap the objects together; Tick reels it in from there.
        var bothVehicles = a.IsVehicle && b.IsVehicle;
        var separation = bothVehicles ? link.Separation : link.HorizontalSeparation;
        // For example, ends 1.4 m apart with 0.1 slack start at a 1.42 limit, which Tick then
        // reels down to 0.1.
        link._currentLimit = Mathf.Max(PluginConfig.JointSlack.Value, separation + 0.02f);

        // The joint sits on A unless A is a vehicle and B is not.
        link._hostIsA = !a.IsVehicle || b.IsVehicle;
        // This puts the joint on the non-vehicle whenever exactly one object is a vehicle. The
        // anchor choices below follow the same flag.
        var host = link._hostIsA ? bodyA : bodyB;
        var other = link._hostIsA ? bodyB : bodyA;

        var joint = host.gameObject.AddComponent<ConfigurableJoint>();
        // Without this, Unity derives the connected anchor from the current pose and AnchorB would
        // be ignored.
        joint.autoConfigureConnectedAnchor = false;
        // With axis up, the joint's X axis is the host's up, so a free xMotion leaves height
        // unconstrained. This matches limiting only the horizontal separation.
        joint.axis = Vector3.up;
        joint.secondaryAxis = Vector3.forward;

        joint.anchor = link._hostIsA ? link.AnchorA : link.AnchorB;
        joint.connectedBody = other;
        joint.connectedAnchor = link._hostIsA ? link.AnchorB : link.AnchorA;

        // The limit holds the attach points together along Y and Z, and along X too
        // when both objects are vehicles; rotation stays free.
        joint.xMotion = bothVehicles ? ConfigurableJointMotion.Limited : ConfigurableJointMotion.Free;
        joint.yMotion = ConfigurableJointMotion.Limited;
        joint.zMotion = ConfigurableJointMotion.Limited;

        joint.angularXMotion = ConfigurableJointMotion.Free;
        joint.angularYMotion = ConfigurableJointMotion.Free;
        joint.angularZMotion = ConfigurableJointMotion.Free;

        // The two bodies still collide with each other; only the rolling pairs are switched off,
        // through IgnoreCollision.
        joint.enableCollision = true;
        // The joint never breaks from force or torque; it lasts until Destroy.
        joint.breakForce = float.PositiveInfinity;
        joint.breakTorque = float.PositiveInfinity;
        link.Joint = joint;

        link.ApplyLimit();
        link.UpdateRollingOverlap();
        bodyA.WakeUp();
        bodyB.WakeUp();

        return link;
    }

    /// Moves the rest spacing towards its target at the configured speed, so changing
    /// the setting stretches or shortens the hitch gradually instead of jolting it.
    /// While not reeling, the move waits as long as the objects are more than MaxLag
    /// past the limit.
    /// Returns whether the rest spacing is still changing.
    private bool TickSpacing(float deltaTime, bool reeling)
    {
        if (Mathf.Approximately(Spacing, TargetSpacing))
        {
            return false;
        }

        var joint = Joint;
        if (joint == null)
        {
            return false;
        }

        // Measured the same way the limit is.
        var separation = A.IsVehicle && B.IsVehicle ? Separation : HorizontalSeparation;
        // Returning true while waiting keeps both bodies awake until they close back within MaxLag
        // of the limit.
        if (!reeling && separation - _currentLimit > MaxLag)
        {
            return true;
        }

        Spacing = Mathf.MoveTowards(
            Spacing, TargetSpacing, PluginConfig.SpacingAdjustSpeed.Value * deltaTime);
        UpdateAnchors();
        // Vector3 is a value type, so the joint keeps its own anchors, and they must be written
        // again after every change.
        joint.anchor = _hostIsA ? AnchorA : AnchorB;
        joint.connectedAnchor = _hostIsA ? AnchorB : AnchorA;

        UpdateRollingOverlap();
        return true;
    }

    /// Recomputes the attach points for the current spacing: each collider tip is set
    /// back by half of the spacing less the overhang.
    private void UpdateAnchors()
    {
        // Example: with Spacing 0.5 and Overhang 0.2 each anchor sits 0.15 beyond its collider
        // tip. When the anchors meet, the tips are 0.3 apart and the solid bodies 0.5 apart. A
        // spacing below the overhang puts the anchors inside the tips, so the colliders overlap.
        var setback = (Spacing - Overhang) * 0.5f;
        var pointA = EndA == HitchEnd.Front ? _colliderTipA + setback : _colliderTipA - setback;
        var pointB = EndB == HitchEnd.Front ? _colliderTipB + setback : _colliderTipB - setback;
        AnchorA = new Vector3(_centerXA, _heightA, pointA);
        AnchorB = new Vector3(_centerXB, _heightB, pointB);
    }

    /// Solid and rolling colliders per side, cached at hitch time.
    private void CollectColliders()
    {
        Collect(A, _rollingA, _solidA);
        Collect(B, _rollingB, _solidB);
    }

    private static void Collect(HitchableObject obj, List<Collider> rolling, List<Collider> solid)
    {
        foreach (var collider in HitchGeometry.RootOf(obj).GetComponentsInChildren<Collider>())
        {
            if (collider == null || collider.isTrigger || !collider.enabled) continue;
            // Every collider, rolling ones included, goes into solid, so rolling colliders of the
            // two objects also ignore each other.
            solid.Add(collider);
            if (HitchGeometry.IsRollingCollider(collider, obj))
            {
                rolling.Add(collider);
            }
        }
    }

    /// Rolling colliders may pass through the other side's colliders only once the
    /// rest spacing leaves less than 2 cm beyond the overhang.
    private void UpdateRollingOverlap()
        => SetRollingOverlap(Spacing - Overhang < 0.02f);

    /// Only acts when the state actually changes.
    private void SetRollingOverlap(bool allowed)
    {
        // The flag starts false, so an early call with false touches no pairs.
        if (allowed == _rollingOverlapAllowed)
        {
            return;
        }

        _rollingOverlapAllowed = allowed;
        IgnorePairs(_rollingA, _solidB, allowed);
        IgnorePairs(_rollingB, _solidA, allowed);
    }

    private static void IgnorePairs(List<Collider> first, List<Collider> second, bool ignore)
    {
        foreach (var a in first)
        {
            if (!IsUsable(a)) continue;
            foreach (var b in second)
            {
                // Skips a collider paired with itself, which can only happen when both objects
                // share colliders.
                if (IsUsable(b) && a != b)
                {
                    Physics.IgnoreCollision(a, b, ignore);
                }
            }
        }
    }

    private static bool IsUsable(Collider collider)
        => collider != null && collider.enabled && collider.gameObject.activeInHierarchy;

    /// Reels the limit in towards the resting slack at a steady speed, eases the
    /// spacing, and keeps both bodies awake while either is changing.
    internal void Tick(float deltaTime)
    {
        var slack = PluginConfig.JointSlack.Value;
        // Only a limit above the slack reels in. Raising JointSlack widens the limit at once
        // through the else branch; lowering it reels in at ReelInSpeed.
        var reeling = _currentLimit > slack;
        if (reeling)
        {
            _currentLimit = Mathf.MoveTowards(
                _currentLimit, slack, PluginConfig.ReelInSpeed.Value * deltaTime);
        }
        else
        {
            _currentLimit = slack;
        }

        var spacingMoved = TickSpacing(deltaTime, reeling);

        if (reeling || spacingMoved)
        {
            if (A.Rigidbody != null) A.Rigidbody.WakeUp();
            if (B.Rigidbody != null) B.Rigidbody.WakeUp();
        }

        // Re-applies the ignore pairs once a second while rolling overlap is allowed.
        if (_rollingOverlapAllowed)
        {
            // Unity drops an ignore pair when either collider is deactivated, so the pairs are set
            // again. A timer at zero or below refreshes on the next Tick.
            _rollingRefreshTimer -= deltaTime;
            if (_rollingRefreshTimer <= 0f)
            {
                _rollingRefreshTimer = 1f;
                IgnorePairs(_rollingA, _solidB, true);
                IgnorePairs(_rollingB, _solidA, true);
            }
        }

        // Applied every tick so changes to slack, spring and damper settings reach hitches that
        // already exist.
        ApplyLimit();
    }

    internal void Destroy()
    {
        // Restore the collisions this link switched off before the joint goes.
        SetRollingOverlap(false);

        if (Joint != null) Object.Destroy(Joint);
        // With Joint null, ApplyLimit and TickSpacing do nothing from here on.
        Joint = null;
    }

    private void ApplyLimit()
    {
        var joint = Joint;
        if (joint == null)
        {
            return;
        }

        // linearLimit and linearLimitSpring are structs, so the edited copy must be written back
        // before the joint sees it.
        var limit = joint.linearLimit;
        limit.limit = _currentLimit;
        joint.linearLimit = limit;

        var spring = InvolvesVehicle
            ? PluginConfig.VehicleJointSpring.Value
            : PluginConfig.JointSpring.Value;
        var damper = InvolvesVehicle
            ? PluginConfig.VehicleJointDamper.Value
            : PluginConfig.JointDamper.Value;

        var linearSpring = joint.linearLimitSpring;
        linearSpring.spring = spring;
        linearSpring.damper = damper;
        joint.linearLimitSpring = linearSpring;
    }
}
