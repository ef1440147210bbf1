/*
 * Builds one multi-line text report and sends it to the plugin logger in a single LogInfo call.
 * LogAll first rescans the registry, then writes one block per registered object through
 * AppendObject, which hands the physics lines to AppendRigidbody. After that it appends, in a
 * fixed order, the network role, belts and walking speed, the two cart camera reports, hanging
 * heads, stackers and active hitch links. No state is kept between calls; every value is read at
 * the moment the report is built.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hanging;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Networking;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Debugging;

/// <summary>
/// Writes a full report of every detected cart and vehicle: position, rotation, velocity,
/// mass, interpolation and the other rigidbody settings, followed by the network role,
/// the worn belts, the hanging heads, the cart stackers and the active hitches.
/// </summary>
internal static class DetectionDebugLogger
{
    /// <summary>
    /// Entry point for the whole report; each call rescans and rebuilds the text from scratch.
    /// </summary>
    internal static void LogAll()
    {
        // The rescan runs before All is read, so the list below already includes anything it
        // added. The returned count picks between the OK and WARNING lines.
        int missed = HitchableRegistry.Rescan();
        // Read after the rescan, so the count in the header and the loop below see the same list.
        IReadOnlyList<HitchableObject> all = HitchableRegistry.All;

        var report = new StringBuilder();
        report.AppendLine($"=== Universal Cart Attachments detection report: {all.Count} object(s) ===");
        report.AppendLine(missed == 0
            ? "Patches OK: the scene search found nothing the registry had missed."
            : $"WARNING: the scene search found {missed} object(s) the patches had missed.");

        // Objects are numbered from 1 in the report, so the first registry entry prints as "#1".
        for (int i = 0; i < all.Count; i++)
        {
            AppendObject(report, i + 1, all[i]);
        }

        // Taken here, but printed only in the last section; the count and the indexing there both
        // use this one reference.
        IReadOnlyList<HitchLink> links = HitchManager.Links;

        // The host is checked first, so a machine that is host never reaches the client branch.
        // When it is neither host nor client, it is labelled singleplayer.
        string role = HitchNetwork.IsHost ? "multiplayer HOST (controls all hitches)"
            : HitchNetwork.IsClient
                ? $"multiplayer non-host (host has mod: {HitchNetwork.HostHasMod}, hitches waiting for objects: {HitchNetwork.UnresolvedCount})"
                : "singleplayer";
        report.AppendLine($"--- network role: {role} ---");

        report.AppendLine(
            $"--- Belt Connector: shop item {(Belt.BeltItemRegistration.Registered ? "registered" : "NOT registered")}, " +
            $"{Belt.BeltManager.All.Count} worn ---");
        foreach (Belt.WornBelt belt in Belt.BeltManager.All)
        {
            // The rope details read fields of Target, so they are built only when a target exists;
            // otherwise the fixed "rope not hooked" text is used.
            string rope = belt.Target != null
                ? $"rope on {belt.Target.Kind} '{belt.Target.ObjectName}' [{belt.TargetEnd}], {belt.Length:F2} m " +
                  $"(set {belt.TargetLength:F2} m), {(belt.Taut ? "taut" : "slack")}, " +
                  $"load {Belt.BeltRope.TowLoad(belt.Target):F1} kg"
                : "rope not hooked";
            // The two optional parts are added only when the belt mirrors the host or has a
            // nonzero pending view; a view of 0 adds nothing.
            report.AppendLine(
                $"belt: worn by {belt.OwnerName} | item '{belt.InstanceName ?? "?"}' " +
                $"{(belt.Item != null ? "hidden in this level" : "waiting to be re-created")} | " +
                $"harness {(belt.Harness != null ? "shown" : "not shown")} | {rope}" +
                (belt.Mirrored ? " | copy of the host's state" : string.Empty) +
                (belt.PendingTargetView != 0 ? $" | waiting for rope object view {belt.PendingTargetView} to appear" : string.Empty));
        }
        // Without a local player the walking speed line is skipped entirely.
        var player = PlayerController.instance;
        if (player != null)
        {
            // The game override is shown only while its timer is above zero. A timer of 1.5 with
            // multiplier 0.5 prints "x0.50 for 1.50 s".
            report.AppendLine(
                $"walking speed: rope factor x{Belt.BeltRope.CurrentSpeedFactor:F2} | " +
                $"game speed override {(player.overrideSpeedTimer > 0f ? $"x{player.overrideSpeedMultiplier:F2} for {player.overrideSpeedTimer:F2} s" : "none")}");
        }
        // Both cart camera classes write their own lines into the same builder, so they appear
        // between the walking speed and the hanging heads.
        CartCam.CartCamPrototype.Report(report);
        CartCam.CartCamInteraction.Report(report);
        report.AppendLine(
            $"--- Hanging heads: {Hanging.HeadHanging.All.Count} " +
            $"(Huntsman feature {(Configuration.PluginConfig.HangEnabled.Value ? "on" : "off")}) ---");
        foreach (Hanging.HangRecord record in Hanging.HeadHanging.All)
        {
            // The duration is Time.time minus Since with no decimals. Since 10.0 and now 42.6
            // gives 32.6, printed as "for 33 s".
            report.AppendLine(
                $"hanging {record.Id}: {(record.Player != null ? record.Player.playerName : "?")} | " +
                $"{(record.FromHost ? "copy received from the host" : "decided here (host)")} | " +
                $"head view {record.HeadView} {(record.Head != null ? "found" : "NOT FOUND")} | " +
                $"rope {record.Length:F2} m | ceiling knot {record.Anchor} | " +
                $"for {Time.time - record.Since:F0} s");
            // A record can exist without a rope drawing on this machine; that case gets a single
            // line instead of the geometry lines.
            Hanging.HangingRopeVisual visual = record.Visual;
            if (visual == null)
            {
                report.AppendLine("    rope drawing: NOT CREATED on this game");
            }
            else
            {
                Hanging.HeadGeometry g = visual.Geometry;
                // Shell can be destroyed while the record remains. The radius is scaled by the shell's
                // x scale only, giving world metres: LoopRadius 0.1 at scale 1.5 prints 0.150 m.
                string shell = g.Shell != null
                    ? $"centre {g.Shell.TransformPoint(g.LoopCentre)} | loop up {g.Shell.up} | radius {g.LoopRadius * g.Shell.lossyScale.x:F3} m | knot {g.KnotWorld}"
                    : "shell gone";
                report.AppendLine($"    loop on {g.Source} (transform '{(g.Shell != null ? g.Shell.name : "?")}') | {shell}");
                report.AppendLine(
                    $"    rope drawing: {visual.VertexCount} vertices | renderer {(visual.RendererOn ? "on" : "OFF")} | " +
                    $"material {visual.MaterialInfo}");
            }
        }
        report.AppendLine(
            $"--- Cart Stacker: shop item {(StackerItemRegistration.Registered ? "registered" : "NOT registered")}, " +
            $"{StackerManager.Mounts.Count} installed ---");
        foreach (StackerMount mount in StackerManager.Mounts)
        {
            // Quoted name when a cart sits on top, otherwise "none".
            string upper = mount.Upper != null ? $"'{mount.Upper.ObjectName}'" : "none";
            // Any Side that is not positive, including zero, is printed as the left side.
            report.AppendLine(
                $"stacker (id {mount.Id}{(mount.IsReplica ? ", replica" : "")}): " +
                $"on '{mount.Cart.ObjectName}' ({(mount.Side > 0 ? "right" : "left")} side) | " +
                $"{mount.Phase} | upper cart: {upper} | item hidden: {(mount.Item != null ? "yes" : "not found")}");
        }

        report.AppendLine($"--- {links.Count} active hitch(es) ---");
        // The "#" number is the position in the list plus one and is separate from the link's own
        // Id.
        for (int i = 0; i < links.Count; i++)
        {
            HitchLink link = links[i];
            report.AppendLine(
                $"hitch #{i + 1} (id {link.Id}{(link.IsReplica ? ", replica" : "")}): {link.Describe()} | " +
                $"spacing: {link.Spacing:F2} m (target {link.TargetSpacing:F2} m) | " +
                $"pivot separation: {link.Separation:F2} m (horizontal {link.HorizontalSeparation:F2} m)");
        }

        // Append rather than AppendLine, so the log entry ends without a trailing newline.
        report.Append("=== end of report ===");
        // One log call for everything keeps the report in one piece in the log.
        UniversalCartHitch.Logger.LogInfo(report.ToString());
    }

    /// <summary>
    /// Writes a header line with the number and kind, then indented detail lines. The rigidbody and
    /// PhysGrabObject lines are always written, with a "none found" line when the component is
    /// absent. The cart and vehicle lines appear only when that component exists.
    /// </summary>
    private static void AppendObject(StringBuilder report, int number, HitchableObject item)
    {
        Transform t = item.Transform;
        report.AppendLine($"#{number} {item.Kind}");
        report.AppendLine(
            $"    object name: \"{item.ObjectName}\" | item name: \"{item.ItemName}\" | " +
            $"class: {item.Source.GetType().Name} | active: {item.Source.gameObject.activeInHierarchy}");
        // ToString("F2") and ("F1") format each vector component to two or one decimals.
        report.AppendLine($"    position: {t.position.ToString("F2")} | rotation: {t.eulerAngles.ToString("F1")}");

        AppendRigidbody(report, item.Rigidbody);

        PhysGrabObject grab = item.PhysGrabObject;
        if (grab != null)
        {
            // Prints "none" when the object has no photon view instead of reading a missing
            // ViewID.
            string viewId = grab.photonView != null ? grab.photonView.ViewID.ToString() : "none";
            report.AppendLine(
                $"    PhysGrabObject: grabbed={grab.grabbed} | grabbers={grab.playerGrabbing.Count} | " +
                $"massOriginal={grab.massOriginal:F2} | photonViewID={viewId}");
        }
        else
        {
            report.AppendLine("    PhysGrabObject: none found");
        }

        PhysGrabCart cart = item.Cart;
        if (cart != null)
        {
            // "n/a" marks a cart with no equippable component, as opposed to True or False.
            string equipped = cart.itemEquippable != null ? cart.itemEquippable.isEquipped.ToString() : "n/a";
            report.AppendLine(
                $"    cart: state={cart.currentState} | isSmallCart={cart.isSmallCart} | equippedInInventory={equipped}");
        }

        ItemVehicle vehicle = item.Vehicle;
        if (vehicle != null)
        {
            report.AppendLine(
                $"    vehicle: state={vehicle.currentState} | hasValuableBox={vehicle.valuableBox != null} | " +
                $"isRacingVehicle={vehicle.isRacingVehicle}");
        }
    }

    /// <summary>
    /// Writes three lines for a rigidbody, or one "none found" line and returns early when rb is
    /// null.
    /// </summary>
    private static void AppendRigidbody(StringBuilder report, Rigidbody rb)
    {
        if (rb == null)
        {
            report.AppendLine("    Rigidbody: none found");
            return;
        }

        report.AppendLine(
            $"    Rigidbody: mass={rb.mass:F2} | velocity={rb.linearVelocity.ToString("F2")} " +
            $"(speed {rb.linearVelocity.magnitude:F2} m/s) | angularVelocity={rb.angularVelocity.ToString("F2")}");
        // The continuation lines are indented to line up under the text after "Rigidbody:".
        report.AppendLine(
            $"               drag={rb.linearDamping:F2} | angularDrag={rb.angularDamping:F2} | " +
            $"useGravity={rb.useGravity} | isKinematic={rb.isKinematic} | sleeping={rb.IsSleeping()}");
        report.AppendLine(
            $"               constraints={rb.constraints} | interpolation={rb.interpolation} | " +
            $"collisionDetection={rb.collisionDetectionMode} | centerOfMass={rb.centerOfMass.ToString("F2")}");
    }
}
