/*
 * Drives the local player's Belt Connector prompts and inputs each frame. It decides which line
 * the crosshair prompt shows and turns key presses into wear, hook, unhook, rope-length and
 * take-off requests. Update handles the wearer's own hooked rope first and then a held connector.
 * BeforeHitch and AfterHitch bracket the hitch prompt and pass the hook target between them
 * through a candidate stamped with Time.frameCount, so both must run in the same frame. The
 * removal hold keeps its start time across frames in static fields that ResetHold and Yield clear,
 * and every request is forwarded to BeltNetwork on a client and applied through BeltManager or
 * BeltRope otherwise.
 */
using System;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Networking;
using UnityEngine;

namespace UniversalCartHitch.Belt
{
    // The whole belt player experience:
    //
    //   * Holding a Belt Connector and aiming at a C.A.R.T./Scout/Hauler: a prompt to put
    //     it on and hook it across to the vehicle.
    //   * Wearing it unhooked and aiming at a towable: the hook prompt, offered around
    //     the hitch's own prompt (BeforeHitch / AfterHitch).
    //   * Aiming at the wearer's own rope: a prompt to unhook it; holding the spacing
    //     modifier key turns scrolling into a rope length change.
    //   * Wearing it unhooked with nothing aimed: "[Hold interact] Remove Belt".
    internal static class BeltInteraction
    {
        // Hold state.
        private static float _holdStarted = -1.0f;
        /// <summary>
        /// Set once a hold reaches the configured time and a take-off is requested, so keeping the
        /// key down does not send it again; a _holdStarted of -1 means no hold is in progress.
        /// </summary>
        private static bool _holdDone;

        // The crosshair object for this frame, reused for the hook prompt further down.
        private static int _hookCandidateFrame = -1;
        /// <summary>
        /// Set by BeforeHitch and read by AfterHitch; _hookCandidateFrame records the frame it was
        /// found in, so AfterHitch only acts on a target aimed at during the current frame.
        /// </summary>
        private static HitchableObject _hookCandidate;

        /// <summary>
        /// Identity object passed to HoldProgressRing.Show so the ring is tied to this class's
        /// removal hold.
        /// </summary>
        private static readonly object RingOwner = new object();

        // True while the spacing modifier turns the scroll wheel into a rope length change.
        internal static bool ConsumesScroll { get; private set; }

        // Returns true when this class owns the crosshair prompt right now.
        internal static bool Update()
        {
            // Both are per-frame results, cleared first so that a frame taking one of the early
            // returns below keeps no scroll capture and no hook target from the previous frame.
            ConsumesScroll = false;
            _hookCandidate = null;
            if (!BeltItemRegistration.Registered || PlayerController.instance == null)
                return false;

            try
            {
                // The wearer's own hooked rope takes priority over the held-item case; when it
                // owns the prompt nothing below runs.
                if (HandleOwnRope())
                    return true;

                PhysGrabObject held = HeldObject();
                // This method only takes the prompt while a Belt Connector is in the grabber;
                // holding anything else, or nothing, leaves the prompt to other handlers.
                if (held == null || held.GetComponent<BeltConnectorItem>() == null)
                    return false;

                // Any other use of the wearer's hand aborts the removal hold.
                ResetHold();

                if (!TryGetRay(out Ray ray))
                    return false;
                // The two distance outputs are discarded; only the hitchable under the crosshair
                // matters here.
                CrosshairTargeting.FindObject(
                    ray, PluginConfig.InteractionRange.Value,
                    out HitchableObject target, out _, out _);
                if (target == null)
                    return false;

                // A non-towable target still returns true, so the refusal text replaces any other
                // prompt for that object.
                if (!IsTowable(target.Kind))
                {
                    InteractionPrompt.ShowText(
                        "The Belt Connector only hooks onto C.A.R.T.s, Scouts and Haulers",
                        InteractionPrompt.Style.Problem);
                    return true;
                }

                // An avatar can wear only one belt, so with one already on the held connector
                // cannot be put on and the prompt only explains why.
                if (BeltManager.GetWornBy(PlayerAvatar.instance) != null)
                {
                    InteractionPrompt.ShowText(
                        "You are already wearing a Belt Connector", InteractionPrompt.Style.Problem);
                    return true;
                }

                string interactKeyDisplay = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
                InteractionPrompt.ShowText(
                    $"[{interactKeyDisplay}] Put on Belt Connector and hook it to {InteractionPrompt.DisplayName(target)}",
                    InteractionPrompt.Style.Hint);
                // InputDown fires only on the press frame, so one request is sent per press;
                // NoTextInputsActive stops typing in a text field from triggering it.
                if (SemiFunc.InputDown(InputKey.Interact) && SemiFunc.NoTextInputsActive())
                    RequestWear(held, target);
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported as not owning the prompt, so a failure here
                // does not block other prompts.
                UniversalCartHitch.Logger.LogError(
                    $"Error in the Belt Connector interaction: {e}");
                return false;
            }
        }

        // Wearing the belt unhooked and aiming at a towable: queues the hook line
        // before the hitch's own prompt is built.
        internal static void BeforeHitch()
        {
            // Cleared first so any early return leaves no candidate for AfterHitch.
            _hookCandidate = null;
            if (!BeltItemRegistration.Registered || PlayerAvatar.instance == null)
                return;

            WornBelt belt = BeltManager.GetWornBy(PlayerAvatar.instance);
            // The hook line is only for a worn, unhooked belt with empty hands and the player out
            // of every vehicle seat; a hooked belt is handled by HandleOwnRope instead.
            if (belt == null || belt.Target != null || HeldObject() != null || IsSeated())
                return;
            if (!TryGetRay(out Ray ray))
                return;

            CrosshairTargeting.FindObject(
                ray, PluginConfig.InteractionRange.Value,
                out HitchableObject target, out _, out _);
            if (target == null || !IsTowable(target.Kind))
                return;

            _hookCandidate = target;
            _hookCandidateFrame = Time.frameCount;
            // WhyCannotHook returns null when hooking is allowed; otherwise its text replaces the
            // key hint, shown as "Belt rope: " followed by the reason.
            string refusal = BeltRope.WhyCannotHook(belt, target);
            string interactKeyDisplay = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
            // AddLine only queues the text; AfterHitch shows it through ShowPendingLine after the
            // hitch prompt has been built.
            InteractionPrompt.AddLine(refusal == null
                ? $"[{interactKeyDisplay}] Hook belt rope"
                : "Belt rope: " + refusal);
        }

        // After the hitch's own prompt: the queued hook line, or the "Remove Belt" hold.
        internal static void AfterHitch(bool hitchBusy)
        {
            if (!BeltItemRegistration.Registered || PlayerAvatar.instance == null)
            {
                // Clearing the hold here keeps a half-finished removal from resuming once
                // registration or the avatar becomes available again.
                ResetHold();
                return;
            }
            try
            {
                // A candidate stamped with another frame means BeforeHitch did not run this frame,
                // so it is dropped rather than hooked.
                if (_hookCandidate != null && _hookCandidateFrame != Time.frameCount)
                    _hookCandidate = null;

                if (_hookCandidate != null)
                {
                    // While a hook line is shown, the interact press hooks the rope and the
                    // removal hold is cancelled, so one press never does both.
                    InteractionPrompt.ShowPendingLine();
                    ResetHold();
                    WornBelt wearer = BeltManager.GetWornBy(PlayerAvatar.instance);
                    if (wearer != null && SemiFunc.InputDown(InputKey.Interact) && SemiFunc.NoTextInputsActive())
                        RequestHook(wearer, _hookCandidate);
                    return;
                }

                WornBelt belt = BeltManager.GetWornBy(PlayerAvatar.instance);
                // Any of these aborts the removal hold: the belt must be worn and unhooked, the
                // hitch not busy, the hands empty, the player unseated and no text field active.
                if (belt == null || belt.Target != null || hitchBusy || HeldObject() != null || IsSeated() || !SemiFunc.NoTextInputsActive())
                {
                    ResetHold();
                    return;
                }
                // Crosshair sweep on purpose: aiming at a vehicle must not arm a removal.
                if (TryGetRay(out Ray rayCheck))
                {
                    CrosshairTargeting.FindObject(
                        rayCheck, PluginConfig.InteractionRange.Value,
                        out HitchableObject aimed, out _, out _);
                    if (aimed != null)
                    {
                        ResetHold();
                        return;
                    }
                }

                // Only the press frame starts the timer; if the key was already down before these
                // conditions held, _holdStarted stays at -1 and nothing happens until the key is
                // pressed again.
                if (SemiFunc.InputDown(InputKey.Interact))
                {
                    _holdStarted = Time.unscaledTime;
                    _holdDone = false;
                }

                // Both a recorded press and the key still being down are needed, so a single frame
                // with the key released resets the timer.
                bool holdingInput = _holdStarted >= 0.0f && SemiFunc.InputHold(InputKey.Interact);
                if (!holdingInput)
                {
                    ResetHold();
                    return;
                }

                // After the take-off request the method stays silent until the key is released,
                // which clears _holdDone through ResetHold.
                if (_holdDone)
                    return;

                string removeKeyText = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
                InteractionPrompt.ShowText(
                    $"[Hold {removeKeyText}] Remove Belt",
                    InteractionPrompt.Style.Hint);

                // The bar only appears once some time is really gone - a normal click
                // must not flash a progress bar.
                float heldFor = Time.unscaledTime - _holdStarted;
                // The 0.05 s floor keeps the division finite when the configured time is zero or
                // negative. Example: with a 1.5 s hold, after 0.15 s shown is 0.1 and no ring
                // appears; after 0.3 s it is 0.2 and the ring shows.
                float holdTotal = Mathf.Max(0.05f, PluginConfig.BeltRemoveHoldTime.Value);
                float shown = heldFor / holdTotal;
                if (shown >= 0.12f)
                    HoldProgressRing.Show(RingOwner, shown, "REMOVING BELT");

                // Completion compares against the configured time itself, not the floored
                // holdTotal; with 1.5 s the request goes out on the first frame at least 1.5 s
                // after the press.
                if (Time.unscaledTime - _holdStarted >= PluginConfig.BeltRemoveHoldTime.Value)
                {
                    _holdDone = true;
                    RequestTakeOff(belt);
                }
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogError(
                    $"Error in the Belt Connector interaction: {e}");
            }
        }

        /// <summary>
        /// The four hitchable kinds the belt accepts; any other kind gets the refusal text in
        /// Update and no hook line in BeforeHitch.
        /// </summary>
        internal static bool IsTowable(HitchableKind kind)
        {
            return kind == HitchableKind.LargeCart
                || kind == HitchableKind.PocketCart
                || kind == HitchableKind.Scout
                || kind == HitchableKind.Hauler;
        }

        // The wearer's prompts for their own rope, and the scroll redirection of that
        // prompt.
        private static bool HandleOwnRope()
        {
            // Only a belt worn by the local avatar and hooked to a target has a rope to aim at.
            WornBelt belt = BeltManager.GetWornBy(PlayerAvatar.instance);
            if (belt == null || belt.Target == null || !TryGetRay(out Ray ray))
                return false;

            float range = PluginConfig.InteractionRange.Value;
            CrosshairTargeting.FindObject(
                ray, range, out _, out float playerDistance, out float rayDistance);
            // The rope only counts as aimed at within the shortest of the configured range,
            // FindObject's ray distance and its player distance plus 0.6 m. Example: range 3, ray
            // distance 2.2 and player distance 1.0 give a reach of 1.6 m.
            float reach = Mathf.Min(range, rayDistance, playerDistance + 0.6f);
            if (!BeltRope.IsAimedAt(belt, ray, reach))
                return false;

            string unhookKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
            KeyCode modifier = PluginConfig.SpacingModifierKey.Value;
            // GetKey reads the modifier key directly each frame, so ConsumesScroll is true only on
            // frames where the key is down while the rope is aimed at.
            if (UnityEngine.Input.GetKey(modifier))
            {
                ConsumesScroll = true;
                float scroll = UnityEngine.Input.mouseScrollDelta.y;
                // Deltas of 0.01 or less are ignored. Scrolling up shortens the rope and scrolling
                // down lengthens it: with a step of 0.25 and a length of 2.00, one notch up
                // requests 1.75.
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    float step = PluginConfig.BeltRopeStep.Value * (scroll > 0.0f ? -1.0f : 1.0f);
                    RequestLength(belt, belt.TargetLength + step);
                }
                InteractionPrompt.ShowText(
                    $"Belt rope length: {belt.TargetLength:F2} m",
                    InteractionPrompt.Style.Good);
                return true;
            }

            InteractionPrompt.ShowText(
                $"[{unhookKey}] Unhook rope   [Hold {modifier} + scroll] Length {belt.TargetLength:F2} m",
                InteractionPrompt.Style.Action);
            if (SemiFunc.InputDown(InputKey.Interact) && SemiFunc.NoTextInputsActive())
                RequestUnhook(belt);
            return true;
        }

        // --- Requests -------------------------------------------------------------------
        //
        // On a client each request becomes an RPC to the server and the server
        // re-validates everything through the public BeltManager/BeltRope methods.

        private static void RequestWear(PhysGrabObject item, HitchableObject target)
        {
            // On a client the request is only forwarded; the checks and notifications below run
            // only when HitchNetwork.IsClient is false.
            if (HitchNetwork.IsClient)
            {
                BeltNetwork.RequestWear(item, target);
                return;
            }
            // Wearing and hooking are two steps: a failed Wear stops here, while a failed Hook
            // afterwards leaves the belt worn but unhooked, which the second notice tells the
            // player.
            if (!BeltManager.Wear(PlayerAvatar.instance, item, out string refusal))
            {
                UniversalCartHitch.Logger.LogInfo($"Belt Connector: refused: {refusal}.");
                InteractionPrompt.Notify(Capitalise(refusal), 2.5f);
                return;
            }

            WornBelt belt = BeltManager.GetWornBy(PlayerAvatar.instance);
            // Wear returns no belt, so the worn belt is looked up again before hooking.
            if (belt != null && !BeltRope.Hook(belt, target, out string hookRefusal))
            {
                UniversalCartHitch.Logger.LogInfo($"Belt rope: not hooked: {hookRefusal}.");
                InteractionPrompt.Notify(
                    $"Belt worn, but the rope could not be hooked: {hookRefusal}", 2.5f);
                return;
            }

            InteractionPrompt.Notify(
                "Belt worn and rope hooked. Walk away to pull; aim at the rope to unhook or change its length",
                2.5f);
        }

        private static void RequestHook(WornBelt belt, HitchableObject target)
        {
            if (HitchNetwork.IsClient)
            {
                BeltNetwork.RequestHook(target);
                return;
            }
            if (!BeltRope.Hook(belt, target, out string refusal))
            {
                UniversalCartHitch.Logger.LogInfo($"Belt rope: refused: {refusal}.");
                InteractionPrompt.Notify(Capitalise(refusal), 2.5f);
            }
        }

        private static void RequestUnhook(WornBelt belt)
        {
            if (HitchNetwork.IsClient)
            {
                BeltNetwork.RequestUnhook();
                return;
            }
            BeltRope.Unhook(belt, "unhooked by its wearer", false, null);
        }

        private static void RequestLength(WornBelt belt, float length)
        {
            if (HitchNetwork.IsClient)
            {
                BeltNetwork.RequestLength(belt, length);
                return;
            }
            BeltRope.SetLength(belt, length);
        }

        private static void RequestTakeOff(WornBelt belt)
        {
            if (HitchNetwork.IsClient)
            {
                BeltNetwork.RequestTakeOff();
                return;
            }
            // A refused take-off is logged and shown for 2.5 s; _holdDone stays set until the key
            // is released, so the request is not retried while the key stays down.
            if (!BeltManager.TakeOff(belt, out string refusal))
            {
                UniversalCartHitch.Logger.LogInfo($"Belt Connector: could not take it off: {refusal}.");
                InteractionPrompt.Notify(Capitalise(refusal), 2.5f);
            }
        }

        // --- Helpers --------------------------------------------------------------------

        internal static bool IsSeated()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            // Walks the seats of every registered hitchable's vehicle, skipping null vehicles,
            // seat arrays and seats; any seat holding the local avatar counts as seated.
            foreach (HitchableObject hitchable in HitchableRegistry.All)
            {
                ItemVehicle vehicle = hitchable.Vehicle;
                if (vehicle == null || vehicle.seats == null)
                    continue;
                foreach (ItemVehicle.VehicleSeat seat in vehicle.seats)
                {
                    if (seat != null && seat.seatedPlayer == avatar)
                        return true;
                }
            }
            return false;
        }

        private static bool TryGetRay(out Ray ray)
        {
            // With no main camera there is no crosshair ray; Update and BeforeHitch then stop, and
            // AfterHitch skips its aim check.
            Camera camera = Camera.main;
            if (camera == null)
            {
                ray = default(Ray);
                return false;
            }
            // The ray starts at the camera and follows its forward axis, the line through the
            // centre of the screen.
            ray = new Ray(camera.transform.position, camera.transform.forward);
            return true;
        }

        private static PhysGrabObject HeldObject()
        {
            PhysGrabber grabber = PhysGrabber.instance;
            // Returns null when the grabber is missing or not grabbing, so callers test for empty
            // hands with one null check.
            if (grabber == null || !grabber.grabbed)
                return null;
            return grabber.grabbedPhysGrabObject;
        }

        /// <summary>
        /// Clears all per-frame and hold state at once, so nothing half-done carries into later
        /// frames.
        /// </summary>
        internal static void Yield()
        {
            _hookCandidate = null;
            _hookCandidateFrame = -1;
            ConsumesScroll = false;
            ResetHold();
        }

        private static void ResetHold()
        {
            _holdStarted = -1.0f;
            _holdDone = false;
        }

        private static string Capitalise(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // Only the first character changes, so "already wearing one" becomes "Already wearing
            // one"; null or empty text comes back as it is.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
