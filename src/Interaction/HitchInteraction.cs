/*
 * Runs the two-press hitch flow each time Update is called. It re-aims through CrosshairTargeting
 * at a throttled rate, keeps a selected object and a ConnectionPlan from it toward whatever else
 * is aimed at, and turns key presses into select, cancel, connect or disconnect requests through
 * HitchCommands. All state sits in static fields shared across calls, and clearing the selection
 * always clears the plan. After the key is handled, either the spacing readout or the normal
 * prompt is drawn, and the preview controller receives the current selection and plan. Reset and
 * Yield drop the aim whenever interaction has to stop.
 */
using System;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Networking;
using UnityEngine;

namespace UniversalCartHitch.Interaction
{
    /// <summary>
    /// Handles the hitch key: pick a vehicle, pick another, confirm.
    /// Two keypresses from the same player, no radial menus.
    /// </summary>
    internal static class HitchInteraction
    {
        /// <summary>
        /// Seconds between throttled crosshair scans; a key press scans at once regardless.
        /// </summary>
        private const float ScanInterval = 0.1f;
        /// <summary>
        /// Seconds a selection may sit unused, in unscaled time: a selection made at 10 s is
        /// dropped on the first update after 40 s.
        /// </summary>
        private const float SelectionTimeout = 30f;

        /// <summary>
        /// First object of a pending hitch; null means nothing is selected.
        /// </summary>
        private static HitchableObject _selected;
        private static float _selectedAt;
        /// <summary>
        /// Unscaled time when the next throttled scan is due; Scan sets it to now plus
        /// ScanInterval.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Plan from the selection to the aimed object, rebuilt by every Scan; null when there is
        /// no selection or no distinct aimed object.
        /// </summary>
        private static ConnectionPlan _plan;

        /// <summary>True while this update consumed the scroll wheel.</summary>
        internal static bool ConsumesScroll { get; private set; }

        internal static bool HasSelection => _selected != null;
        internal static bool HasTarget => _target.Kind != HitchTargetKind.None;

        // There is exactly one thing under the crosshair. The scan is
        // throttled, so the aim must persist between scans or the highlight
        // and prompt vanish for up to 100 ms at a time.
        private static HitchTarget _target = HitchTarget.None;

        internal static void Update()
        {
            // The key is ignored while a text input is active, so typing it into a field neither
            // selects nor hitches.
            var keyPressed = global::UnityEngine.Input.GetKeyDown(PluginConfig.HitchKey.Value)
                             && SemiFunc.NoTextInputsActive();

            // With nothing registered or no local player there is nothing to aim at, so the
            // selection, aim and preview are all cleared.
            if (HitchableRegistry.Count == 0 || PlayerController.instance == null)
            {
                Reset();
                return;
            }

            // Without the host's mod the mechanic does not run. Nothing is shown
            // until the host has answered the hitch status query.
            if (!HitchCommands.Available)
            {
                if (keyPressed)
                {
                    UniversalCartHitch.Logger.LogInfo("Hitch key ignored: the host has not answered, so the host probably does not have Universal Cart Attachments installed.");
                    InteractionPrompt.Notify("Host does not have Universal Cart Attachments");
                }
                Reset();
                // Show is still called with an empty target so an active notice keeps being
                // painted.
                InteractionPrompt.Show(HitchTarget.None, null, null);
                return;
            }

            // Runs before the scan so a dead, unhitchable or timed-out selection is never planned
            // against.
            ValidateSelection();

            // The key re-aims before it acts: the most recent view direction
            // is the one that fires, and a hitch is never made at a stale
            // vehicle from an up-to-100ms-old scan.
            if (keyPressed || global::UnityEngine.Time.unscaledTime >= _nextScan)
            {
                // The key press keeps the plan the preview was drawn from, for Confirm to check
                // the ends against.
                var displayedPlan = _plan;
                // Scan overwrites _plan, so on a key press the plan the preview was drawn from is
                // put back for Confirm to compare against.
                Scan();
                if (keyPressed)
                {
                    _plan = displayedPlan;
                }
            }

            if (keyPressed)
            {
                // An exception from the key handling is logged and swallowed so the prompt and
                // preview still update in this call.
                try
                {
                    HandleKeyPress(_target);
                }
                catch (Exception e)
                {
                    UniversalCartHitch.Logger.LogError($"Error while handling the hitch key: {e}");
                }
                // Rescans after the action so the prompt and plan reflect a selection that was
                // just made, cleared or connected.
                Scan();
            }

            // While the modifier is held over a link, the spacing readout takes the prompt line in
            // place of the normal prompt.
            var scrollHandled = HandleSpacing();
            if (!scrollHandled)
            {
                InteractionPrompt.Show(_target, _selected, _plan);
            }
            InteractionPreviewController.Update(_selected, _plan);
        }

        /// <summary>
        /// Drops the aim when a UI opens so no action fires on a stale target
        /// later; on close the next scan picks the world back up.
        /// </summary>
        internal static void Yield()
        {
            // Unlike Reset, the selection is kept, so the player can carry on once the UI closes.
            ConsumesScroll = false;
            _target = HitchTarget.None;
            _plan = null;
            InteractionPreviewController.Clear();
        }

        private static bool HandleSpacing()
        {
            // Spacing applies only to an aimed link; any other aim releases the scroll.
            var aimedLink = _target.Kind == HitchTargetKind.Link ? _target.Link : null;

            var held = aimedLink != null && global::UnityEngine.Input.GetKey(PluginConfig.SpacingModifierKey.Value)
                       && SemiFunc.NoTextInputsActive();
            // False whenever no link is aimed or the modifier is up, so the wheel is claimed only
            // while spacing is being adjusted.
            ConsumesScroll = held;
            if (!held || aimedLink == null)
            {
                return false;
            }

            var delta = global::UnityEngine.Input.mouseScrollDelta.y;
            // Deltas of 0.01 or less are treated as no scroll.
            if (Mathf.Abs(delta) > 0.01f)
            {
                // Scrolling up shortens the link: with a step of 0.1 and a positive delta the
                // request is TargetSpacing - 0.1. Nothing clamps the value here.
                var step = PluginConfig.SpacingStep.Value * (delta > 0f ? -1f : 1f);
                HitchCommands.SetSpacing(aimedLink, aimedLink.TargetSpacing + step);
            }
            // The readout is drawn on every update while the modifier is held, even when the wheel
            // is still.
            InteractionPrompt.ShowSpacing(aimedLink);
            return true;
        }

        private static void Scan()
        {
            _target = CrosshairTargeting.Find();
            _nextScan = global::UnityEngine.Time.unscaledTime + ScanInterval;
            var aimedObject = _target.Kind == HitchTargetKind.Object ? _target.Object : null;
            // A plan is made only between two distinct objects while one is selected; aiming at
            // the selection itself, at a link or at nothing leaves it null.
            _plan = _selected != null && aimedObject != null && aimedObject != _selected
                ? ConnectionPlanner.Plan(_selected, aimedObject)
                : null;
        }

        /// <summary>
        /// Unlike Yield, this also drops the selection.
        /// </summary>
        private static void Reset()
        {
            ConsumesScroll = false;
            ClearSelection();
            _target = HitchTarget.None;
            InteractionPreviewController.Clear();
        }

        /// <summary>
        /// An aimed link is disconnected and any selection is cleared. A null object or link, or an
        /// empty aim, falls through to the cancel-or-log branch.
        /// </summary>
        private static void HandleKeyPress(HitchTarget target)
        {
            switch (target.Kind)
            {
                case HitchTargetKind.Object:
                    if (target.Object != null)
                    {
                        HandleObject(target.Object);
                        return;
                    }
                    break;
                case HitchTargetKind.Link:
                    if (target.Link != null)
                    {
                        HitchCommands.Disconnect(target.Link);
                        PlayFeedback(target.Link.A, target.Link.B, connected: false);
                        ClearSelection();
                        return;
                    }
                    break;
            }

            if (_selected != null)
            {
                UniversalCartHitch.Logger.LogInfo($"Hitch selection cancelled ({Describe(_selected)}): the key was pressed while aiming at nothing.");
                ClearSelection();
            }
            else
            {
                UniversalCartHitch.Logger.LogInfo($"Hitch key: nothing under the crosshair within {PluginConfig.InteractionRange.Value:F1} m.");
            }
        }

        /// <summary>
        /// A press on the selected object cancels. With nothing selected, the object is selected
        /// only if HitchManager gives no reason against it. Otherwise it becomes the second object
        /// and Confirm decides.
        /// </summary>
        private static void HandleObject(HitchableObject aimed)
        {
            if (_selected != null && _selected == aimed)
            {
                UniversalCartHitch.Logger.LogInfo($"Hitch selection cancelled ({Describe(aimed)}).");
                ClearSelection();
                return;
            }

            if (_selected == null)
            {
                var reason = HitchManager.WhyNotHitchable(aimed);
                if (reason != null)
                {
                    UniversalCartHitch.Logger.LogInfo($"Hitch key: {Describe(aimed)} cannot be hitched: {reason}.");
                    InteractionPrompt.Notify($"{InteractionPrompt.DisplayName(aimed)}: cannot hitch");
                    return;
                }

                _selected = aimed;
                // Starts the SelectionTimeout clock.
                _selectedAt = global::UnityEngine.Time.unscaledTime;
                UniversalCartHitch.Logger.LogInfo($"Hitch selection: {Describe(aimed)}. Aim at a second object and press the key again.");
                return;
            }

            // A refused, changed or failed connect keeps the first object selected so the player
            // can try again.
            if (Confirm(_selected, aimed))
            {
                ClearSelection();
            }
        }

        /// <summary>
        /// Replans from scratch and stores the fresh plan in _plan, so the preview redraws whatever
        /// was actually decided.
        /// </summary>
        private static bool Confirm(HitchableObject a, HitchableObject b)
        {
            var displayedPlan = _plan;
            var plan = ConnectionPlanner.Plan(a, b);
            _plan = plan;

            if (!plan.Valid)
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Hitch refused between {Describe(a)} and {Describe(b)}: {plan.Reason}. The first object stays selected.");
                InteractionPrompt.Notify(plan.Notice);
                return false;
            }

            // The key may only confirm the ends the preview was showing. If the
            // closest ends moved since it was drawn, the player confirms again.
            var endsChanged = PluginConfig.ShowHitchPreview.Value && displayedPlan != null && displayedPlan.Valid
                              && ReferenceEquals(displayedPlan.B, b) && !plan.SameEndsAs(displayedPlan);
            // The check applies only when previews are on and a valid plan to this same second
            // object was on screen. The press is then refused with the selection kept, and because
            // _plan now holds the fresh plan, the next press confirms it.
            if (endsChanged)
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Hitch not made yet between {Describe(a)} and {Describe(b)}: the closest ends changed since the preview was drawn. Press the key again to confirm the updated preview.");
                InteractionPrompt.Notify("Hitch point changed - press again");
                return false;
            }

            // A false result leaves the selection in place for a retry.
            if (!HitchCommands.Connect(a, plan.EndA, b, plan.EndB))
            {
                InteractionPrompt.Notify("Cannot hitch (see log)");
                return false;
            }

            PlayFeedback(a, b, connected: true);
            return true;
        }

        /// <summary>
        /// Drops a selection that is gone or no longer hitchable without a log line; a timeout is
        /// logged.
        /// </summary>
        private static void ValidateSelection()
        {
            if (_selected == null)
            {
                return;
            }

            if (!_selected.IsAlive || HitchManager.WhyNotHitchable(_selected) != null)
            {
                ClearSelection();
                return;
            }

            if (global::UnityEngine.Time.unscaledTime - _selectedAt > SelectionTimeout)
            {
                UniversalCartHitch.Logger.LogInfo($"Hitch selection cancelled ({Describe(_selected)}): timed out.");
                ClearSelection();
            }
        }

        /// <summary>
        /// Every plan is made from the selected object, so the plan goes with it.
        /// </summary>
        private static void ClearSelection()
        {
            _selected = null;
            _plan = null;
        }

        private static string Describe(HitchableObject obj)
        {
            return $"{obj.Kind} '{obj.ObjectName}'";
        }

        /// <summary>
        /// The sound comes from the first object's cart if it has one, otherwise from the second's.
        /// A connect plays the handled sound and a disconnect the locked sound. Any failure is
        /// logged at debug level and never interrupts the hitch.
        /// </summary>
        private static void PlayFeedback(HitchableObject first, HitchableObject second, bool connected)
        {
            try
            {
                var cart = first.Cart != null ? first.Cart : second.Cart;
                if (cart == null)
                {
                    return;
                }
                var sound = connected ? cart.soundHandled : cart.soundLocked;
                if (sound != null)
                {
                    sound.Play(cart.transform.position);
                }
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogDebug($"Could not play hitch feedback sound: {e.Message}");
            }
        }
    }

    /// <summary>
    /// What the crosshair is on. Kind says whether Object or Link is set, and the other stays null;
    /// None has both null and a distance of zero.
    /// </summary>
    internal readonly struct HitchTarget
    {
        private HitchTarget(HitchTargetKind kind, HitchableObject obj, HitchLink link, float distance)
        {
            Kind = kind;
            Object = obj;
            Link = link;
            Distance = distance;
        }

        internal HitchTargetKind Kind { get; }
        internal HitchableObject Object { get; }
        internal HitchLink Link { get; }
        internal float Distance { get; }

        internal static HitchTarget None => new HitchTarget(HitchTargetKind.None, null, null, 0f);

        internal static HitchTarget ForObject(HitchableObject obj, float distance)
        {
            return new HitchTarget(HitchTargetKind.Object, obj, null, distance);
        }

        internal static HitchTarget ForLink(HitchLink link, float distance)
        {
            return new HitchTarget(HitchTargetKind.Link, null, link, distance);
        }
    }
}
