using UniversalCartHitch.Hitching;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Networking;
using UnityEngine;

namespace UniversalCartHitch.Stacking;

/// <summary>
/// Everything the Cart Stacker does in response to the player's own input.
/// </summary>
internal static class StackerInteraction
{
    /// <summary>The camera-to-button distance at which a button counts as aimed at.</summary>
    private const float ButtonAimRadius = 0.085f;

    /// <summary>The pad flange is a wider target than the button.</summary>
    private const float BracketAimRadius = 0.13f;

    /// <summary>
    /// How far behind an object's own extent a dock can still be aimed at - they sit on its rim, but a
    /// lower cart's base bounds will catch a ray that goes well past it.
    /// </summary>
    private const float BehindObjectAllowance = 0.6f;

    /// <summary>
    /// -1 means no hold is running.
    /// </summary>
    private static float _holdStarted = -1f;
    private static string _lateHint;
    private static InteractionPrompt.Style _lateHintStyle = InteractionPrompt.Style.Good;
    private static StackerMount _holdMount;
    private static bool _holdDone;
    /// <summary>
    /// This object identifies this class's progress ring to HoldProgressRing.
    /// </summary>
    private static readonly object RingOwner = new();

    private enum Aim { None, Button, Bracket }

    /// <summary>
    /// Set while a stacker button takes the interact press - a button sits just in front of a cart's own
    /// hitch ring and the plain hitch prompt would otherwise win.
    /// </summary>
    internal static bool ConsumesInteract { get; private set; }

    internal static bool Update()
    {
        // The hint is rebuilt every tick, so a stale one never shows.
        _lateHint = null;
        ConsumesInteract = false;

        // With nothing to act on, the ghost and any hold in progress are cleared.
        if (HitchableRegistry.Count == 0 || PlayerController.instance == null || !HitchCommands.Available)
        {
            StackerVisuals.HideGhost();
            ResetHold();
            return false;
        }

        try
        {
            var held = HeldObject();
            // Holding the stacker item itself means the install flow runs instead of anything on
            // installed mounts.
            if (held != null && held.GetComponent<CartStackerItem>() != null)
            {
                StackerVisuals.HideGhost();
                ResetHold(); // the trigger was the grab, not a hold on a cart
                return HandleHeldItem(held);
            }

            UpdateGhost(held);

            if (StackerManager.Mounts.Count == 0) { ResetHold(); return false; }

            return HandleInstalled();
        }
        catch (System.Exception e)
        {
            // The exception is logged and the tick reports nothing consumed.
            UniversalCartHitch.Logger.LogError($"Error in the Cart Stacker interaction: {e}");
            return false;
        }
    }

    /// <summary>
    /// Runs after the hitch selection tick, and only speaks for itself if nothing else is showing a prompt.
    /// </summary>
    internal static void LateHint(bool hitchSelectionInProgress)
    {
        if (_lateHint != null && !hitchSelectionInProgress)
        {
            InteractionPrompt.ShowText(_lateHint, _lateHintStyle);
        }
    }

    private static bool HandleHeldItem(PhysGrabObject item)
    {
        if (!TryGetRay(out var ray)) { return false; } // menu open - the interact key isn't meant for this

        CrosshairTargeting.FindObject(ray, PluginConfig.InteractionRange.Value, out var aimed, out _, out _);

        // Whatever it's aimed at is the cart to dock onto - no selection gate here.
        if (aimed == null) { return false; }

        var key = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");

        if (!StackerGeometry.IsStackableKind(aimed.Kind))
        {
            InteractionPrompt.ShowText("Cart Stacker only fits C.A.R.T.s", InteractionPrompt.Style.Problem);
            // Refusals also return true, so aiming the item at a cart always counts as handled.
            return true;
        }

        if (StackerManager.WhyCannotInstall(aimed) is { } why)
        {
            InteractionPrompt.ShowText("Cart Stacker: " + why, InteractionPrompt.Style.Problem);
            return true;
        }

        InteractionPrompt.ShowText($"[{key}] Install Cart Stacker on {InteractionPrompt.DisplayName(aimed)}", InteractionPrompt.Style.Hint);

        if (SemiFunc.InputDown(InputKey.Interact) && SemiFunc.NoTextInputsActive())
        {
            // Which pad leads is decided by which side of the cart the player stood on, so either
            // orientation works without an extra step.
            var root = HitchGeometry.RootOf(aimed);
            // A player on the root's right gets side 1. Standing exactly on the cart's centre
            // plane also gives 1.
            var side = Vector3.Dot(ray.origin - root.position, root.right) >= 0f ? 1 : -1;
            StackNetwork.Install(aimed, side, item);
        }
        return true;
    }

    /// <summary>Shows the ghost of the held cart sitting where it would rest - and explains itself if there's no room.</summary>
    private static void UpdateGhost(PhysGrabObject held)
    {
        if (held == null || StackerManager.Mounts.Count == 0) { StackerVisuals.HideGhost(); return; }

        var physGrabCart = held.GetComponent<PhysGrabCart>();
        if (physGrabCart == null || !HitchableRegistry.TryGet(physGrabCart, out var carrier))
        {
            StackerVisuals.HideGhost();
            return;
        }

        // A player in or on the lower cart is reported ahead of a lack of clearance.
        var mount = StackerManager.FindLoadTarget(carrier, out var crowded, out var intruder);
        if (mount == null)
        {
            StackerVisuals.HideGhost();
            if (intruder != null)
            {
                _lateHint = "Can't stack while a player is in or on the lower cart";
                _lateHintStyle = InteractionPrompt.Style.Problem;
            }
            else if (crowded)
            {
                _lateHint = "Not enough clearance - move valuables";
                _lateHintStyle = InteractionPrompt.Style.Problem;
            }
            // With neither reason, no hint is shown at all.
            return;
        }

        StackerVisuals.ShowGhost(mount, carrier);
        _lateHint = "Let go to stack this cart";
        _lateHintStyle = InteractionPrompt.Style.Good;
    }

    private static bool HandleInstalled()
    {
        if (!TryGetRay(out var ray)) { ResetHold(); return false; }

        var range = PluginConfig.InteractionRange.Value;

        // Limited to where the view actually landed - a dock hanging off a cart's far side can be aimed
        // straight through it otherwise, and would get matched on nothing but distance.
        CrosshairTargeting.FindObject(ray, range, out var cargoCart, out var missToCargo, out var missToOther);
        // The search stops at the nearer of the range, the first non-cargo hit, or 0.6 past the
        // cargo hit. With range 3, cargo at 1.2 and another hit at 2.5, the limit is 1.8.
        var limit = Mathf.Min(new[] { range, missToOther, missToCargo + BehindObjectAllowance });
        var mount = FindAimed(ray, limit, out var aim);
        if (mount == null) { ResetHold(); return false; }

        // Button first and on its own, so the plain "Hold" prompt doesn't show while the press is taken.
        if (aim == Aim.Button)
        {
            ResetHold();
            switch (mount.Phase)
            {
                case StackPhase.Empty:
                    InteractionPrompt.ShowText("Cart Stacker: empty", InteractionPrompt.Style.Hint);
                    break;
                case StackPhase.Locked:
                    // The press is taken from the hitch prompt only when there is a cart to
                    // release.
                    ConsumesInteract = true;
                    var releaseKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
                    InteractionPrompt.ShowText($"[{releaseKey}] Release Cart", InteractionPrompt.Style.Action);

                    if (SemiFunc.InputDown(InputKey.Interact) && SemiFunc.NoTextInputsActive())
                        StackNetwork.Release(mount);
                    break;
                default:
                    InteractionPrompt.ShowText("Cart Stacker: working...", InteractionPrompt.Style.Hint);
                    break;
            }
            return true;
        }

        // A mount with a cart seated on it belongs to that cart's fitting - nothing mid-ride, mid-load or
        // still riding down onto the clamps speaks for it.
        if (mount.Phase != StackPhase.Empty)
        {
            ResetHold();
            InteractionPrompt.ShowText("Release the stacked cart first (red lever)", InteractionPrompt.Style.Problem);
            return true;
        }

        // The bracket is aim-only and never consumes Interact - the hitch prompt keeps ownership of it.
        // A hold, not a press - pressing it is also how you hitch a cart, and a removal done in its
        // place is far harder to get back from than the other way round.
        var key = PluginConfig.HitchKey.Value;
        // A hold starts only on the key-down frame while this mount is aimed at.
        if (Input.GetKeyDown(key) && SemiFunc.NoTextInputsActive()) { _holdMount = mount; _holdStarted = Time.unscaledTime; _holdDone = false; }
        // Looking at another mount or letting go of the key ends the hold.
        var holding = ReferenceEquals(_holdMount, mount) && _holdStarted >= 0f && Input.GetKey(key);
        if (!holding) { ResetHold(); }

        // After a removal, the prompt stays hidden until the key is released and the hold resets.
        if (!_holdDone) InteractionPrompt.ShowText($"[Hold {key}] Remove Cart Stacker", InteractionPrompt.Style.Hint);

        if (holding && !_holdDone)
        {
            // The hold lasts at least 0.2 seconds. Progress is elapsed over hold time, so 0.5
            // seconds into 1.5 shows about 0.33.
            var hold = Mathf.Max(0.2f, PluginConfig.StackerRemoveHoldTime.Value);
            HoldProgressRing.Show(RingOwner, (Time.unscaledTime - _holdStarted) / hold, "REMOVING STACKER");

            if (Time.unscaledTime - _holdStarted >= hold)
            {
                // This stops Uninstall from being sent again on each frame the key stays down.
                _holdDone = true;
                StackNetwork.Uninstall(mount);
            }
        }
        return true;
    }

    /// <summary>Works out which dock the player is aiming at - the button first, because it sits just in front of a cart's own hitch ring.</summary>
    private static StackerMount FindAimed(Ray ray, float limit, out Aim aim)
    {
        aim = Aim.None;
        StackerMount best = null;
        var bestScore = float.MaxValue;

        foreach (var mount in StackerManager.Mounts)
        {
            if (!mount.Cart.IsAlive) { continue; } // the cart is coming off - not a target for anyone any more

            if (StackerVisuals.TryGetButtonPosition(mount, out var buttonCenter) &&
                Miss(ray, buttonCenter, limit, out var buttonMiss) && buttonMiss < ButtonAimRadius)
            {
                const float buttonCloseness = 1f; // out-rank even a closer pad
                // A button within 0.085 scores below zero, so it beats any bracket, which scores 0
                // or more. A miss of 0.08 scores -0.92.
                var score = buttonMiss - buttonCloseness;
                if (score < bestScore) { bestScore = score; best = mount; aim = Aim.Button; }
                // Once a mount's button matches, its bracket is not tested.
                continue;
            }

            if (StackerVisuals.TryGetBracketPosition(mount, out var bracketCenter) &&
                Miss(ray, bracketCenter, limit, out var miss) && miss < BracketAimRadius && miss < bestScore)
            {
                bestScore = miss; best = mount; aim = Aim.Bracket;
            }
        }
        return best;
    }

    private static bool Miss(Ray ray, Vector3 point, float limit, out float miss)
    {
        var along = Vector3.Dot(point - ray.origin, ray.direction);
        miss = float.MaxValue;
        // Points less than 0.05 ahead of the camera, behind it, or past the limit are never aimed
        // at.
        if (along <= 0.05f || along > limit) { return false; }
        miss = Vector3.Distance(ray.origin + ray.direction * along, point);
        return true;
    }

    private static bool TryGetRay(out Ray ray)
    {
        var cam = Camera.main;
        if (cam == null) { ray = default; return false; }
        ray = new Ray(cam.transform.position, cam.transform.forward);
        return true;
    }

    /// <summary>The object the local player is holding, if any.</summary>
    private static PhysGrabObject HeldObject()
    {
        var grabber = PhysGrabber.instance;
        if (grabber == null || !grabber.grabbed) { return null; }
        var grabbed = grabber.grabbedPhysGrabObject;
        if (grabbed == null) { return null; }
        return grabbed;
    }

    private static void ResetHold()
    {
        _holdMount = null;
        _holdStarted = -1f;
        _holdDone = false;
    }
}
