/*
 * Connects a belt wearer's waist to one free end of a towable object with a rope, and pulls that
 * object only when the rope is stretched past its length. The host hooks and unhooks through Hook
 * and Unhook, and drives the pull each physics step through FixedTick and TickRope. TickRope
 * unhooks the rope when the target disappears, is stowed or stacked, or gets too far away. Clients
 * copy the host's rope through ApplyRemoteRope and ease its length in ClientTick. UpdateResistance
 * slows the local wearer according to the towed mass. RopeDisconnectNotifier tags each hook with a
 * connection id so that each disconnect warning is shown once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Networking;
using UniversalCartHitch.Stacking;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// The belt's rope: hook it onto one C.A.R.T. end and pull.
    ///
    /// The rope only pulls when stretched (slack rope pulls nothing). The host runs the
    /// pull; clients mirror the host's rope state. While the rope is taut the wearer's
    /// walking speed drops with the towed load.
    /// </summary>
    internal static class BeltRope
    {
        /// <summary>
        /// Rate in metres per second at which Length shrinks toward TargetLength; a longer target
        /// is applied at once instead.
        /// </summary>
        private const float LengthEaseSpeed = 1f;
        /// <summary>
        /// Upper limit in m/s on the closing speed that TickRope asks for, however far the rope is
        /// overstretched.
        /// </summary>
        private const float MaxCatchUpSpeed = 3f;
        /// <summary>
        /// Hit radius in metres around the clamp point in IsAimedAt; it is wider than the rope's
        /// own radius.
        /// </summary>
        private const float ClampAimRadius = 0.2f;
        private const float RopeAimRadius = 0.12f;
        /// <summary>
        /// Body speed in m/s above which a towing rope keeps towing after it goes slack, so towed
        /// behaviour holds while the object coasts.
        /// </summary>
        private const float MovingSpeed = 0.3f;

        /// <summary>
        /// Shared buffer that TowLoad refills on every call; UpdateResistance reads its Count right
        /// after TowLoad for the log.
        /// </summary>
        private static readonly List<HitchableObject> Chain = new List<HitchableObject>();

        private static bool _initialized;
        /// <summary>
        /// Set by LogResistance and cleared by ResistanceOff; CurrentSpeedFactor reports 1 while it
        /// is false.
        /// </summary>
        private static bool _resistanceOn;
        private static float _nextResistanceLog;
        /// <summary>
        /// Last multiplier this class passed to OverrideSpeed, or -1 before the first one;
        /// UpdateResistance compares it to tell its own override from another system's.
        /// </summary>
        private static float _lastApplied = -1f;
        private static float _lastLogged = -1f;

        internal static void Initialize()
        {
            // Repeated calls return here, so the Removed handler is subscribed only once and a
            // removal unhooks each affected belt once.
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            HitchableRegistry.Removed += OnObjectRemoved;
        }

        /// <summary>
        /// True only for a belt that is hooked to obj and currently towing it; IsHookedTo also
        /// counts slack ropes.
        /// </summary>
        internal static bool IsPulling(HitchableObject obj)
        {
            foreach (WornBelt belt in BeltManager.All)
            {
                if (belt.Towing && belt.Target == obj)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsHookedTo(HitchableObject obj)
        {
            foreach (WornBelt belt in BeltManager.All)
            {
                if (belt.Target == obj)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The clamp's world position is the mount's local point transformed by its Space. The
        /// method returns false, with both ends at zero, when nothing is hooked, the wearer is
        /// missing, or the mount has no Space.
        /// </summary>
        internal static bool TryGetEnds(WornBelt belt, out Vector3 waist, out Vector3 clamp)
        {
            waist = Vector3.zero;
            clamp = Vector3.zero;
            if (belt.Target == null || belt.Owner == null || belt.Mount.Space == null)
            {
                return false;
            }
            waist = WaistPoint(belt);
            clamp = belt.Mount.Space.TransformPoint(belt.Mount.Local);
            return true;
        }

        /// <summary>
        /// The estimate is the configured waist height above the avatar's origin and 0.345 m behind
        /// it. The D-ring's position replaces the estimate only when the ring lies within 0.6 m of
        /// it.
        /// </summary>
        internal static Vector3 WaistPoint(WornBelt belt)
        {
            PlayerAvatar owner = belt.Owner;
            Vector3 estimate = owner.transform.position + Vector3.up * PluginConfig.BeltWaistHeight.Value - owner.transform.forward * 0.345f;
            if (belt.DRing != null && Vector3.Distance(belt.DRing.position, estimate) < 0.6f)
            {
                return belt.DRing.position;
            }
            return estimate;
        }

        /// <summary>
        /// Returns null when hooking is allowed, otherwise a player-facing reason. The rules are
        /// checked in order, so the first one that fails is the one reported. The end picked by
        /// FreeEndNearest is discarded here; Hook picks it again.
        /// </summary>
        internal static string WhyCannotHook(WornBelt belt, HitchableObject target)
        {
            if (belt.Target != null)
            {
                return "unhook the rope first";
            }
            if (!target.IsAlive)
            {
                return "that no longer exists";
            }
            if (!BeltInteraction.IsTowable(target.Kind))
            {
                return "the rope only hooks onto C.A.R.T.s, Scouts and Haulers";
            }
            if (target.IsStowed)
            {
                return "that is in an inventory";
            }
            if (StackerManager.IsUpper(target))
            {
                return "hook the bottom cart of the stack instead";
            }
            if (belt.Owner == null)
            {
                return "the wearer could not be found";
            }
            HitchEnd end;
            if (!FreeEndNearest(belt.Owner, target, out end))
            {
                return "both ends of that are hitched";
            }
            return null;
        }

        internal static bool Hook(WornBelt belt, HitchableObject target, out string reason)
        {
            reason = string.Empty;
            // Only the host or a single-player game may hook; on success reason stays empty.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                reason = "only the host can do that";
                return false;
            }
            string why = WhyCannotHook(belt, target);
            if (why != null)
            {
                reason = why;
                return false;
            }
            HitchEnd end;
            // WhyCannotHook has already confirmed that a free end exists, so this call always
            // fills end.
            FreeEndNearest(belt.Owner, target, out end);
            belt.Target = target;
            // A fresh id for each hook; Unhook passes it to RopeDisconnectNotifier so that one
            // rope's disconnect is warned about once.
            belt.ConnectionId = RopeDisconnectNotifier.NewConnectionId();
            belt.TargetEnd = end;
            belt.Mount = HookMountFinder.Find(target, end, false);
            Vector3 waist, clamp;
            // If the ends cannot be resolved, both stay zero, gap is 0, and the configured length
            // alone sets the rope.
            TryGetEnds(belt, out waist, out clamp);
            float gap = Vector3.Distance(waist, clamp);
            // The rope starts at least 0.1 m longer than the current gap, within the configured
            // limits. Example: config 2 m and gap 2.5 m give 2.6 m. With gap 4 m and a 3 m maximum
            // it is 3 m, so the rope begins 1 m overstretched.
            float length = Mathf.Clamp(Mathf.Max(PluginConfig.BeltRopeLength.Value, gap + 0.1f), PluginConfig.BeltRopeMin.Value, PluginConfig.BeltRopeMax.Value);
            belt.Length = length;
            belt.TargetLength = length;
            // Both flags start false, and the next FixedTick decides whether the rope pulls.
            belt.Taut = false;
            belt.Towing = false;
            CreateVisuals(belt);
            BeltManager.RaiseChanged();
            UniversalCartHitch.Logger.LogInfo(string.Format("Belt rope HOOKED: {0} -> {1} '{2}' [{3}] | rope {4:F2} m (gap {5:F2} m) | load {6:F1} kg.",
                belt.OwnerName, target.Kind, target.ObjectName, end, length, gap, TowLoad(target)));
            return true;
        }

        /// <summary>
        /// Does nothing when the rope is not hooked. StopTowing must run before Target is cleared
        /// because it reads Target to release the object's physics.
        /// </summary>
        internal static void Unhook(WornBelt belt, string reason, bool automatic, string warning = null)
        {
            HitchableObject target = belt.Target;
            if (target == null)
            {
                return;
            }
            StopTowing(belt);
            belt.Target = null;
            belt.Taut = false;
            DestroyVisuals(belt);
            UniversalCartHitch.Logger.LogInfo(string.Format("Belt rope UNHOOKED: {0} from {1} '{2}' | reason: {3}. The belt stays on.",
                belt.OwnerName, target.Kind, target.ObjectName, reason));
            // Mirrored belts stop here, so a client raises no change event, keeps its connection
            // id and sends no warning.
            if (belt.Mirrored)
            {
                return;
            }
            BeltManager.RaiseChanged();
            // The id is read before it is zeroed so that an automatic unhook can still report this
            // rope's id.
            int connectionId = belt.ConnectionId;
            belt.ConnectionId = 0;
            if (automatic)
            {
                RopeDisconnectNotifier.Report(belt, connectionId, warning);
            }
        }

        /// <summary>
        /// Returns the length after clamping it to the configured limits. A longer rope takes
        /// effect at once by raising Length; a shorter one only sets TargetLength and is eased in
        /// by ClientTick or TickRope. Example: limits 1–5 m, a request for 6 m and Length 3 m give
        /// 5 m, and Length becomes 5.
        /// </summary>
        internal static float SetLength(WornBelt belt, float length)
        {
            float clamped = Mathf.Clamp(length, PluginConfig.BeltRopeMin.Value, PluginConfig.BeltRopeMax.Value);
            if (!Mathf.Approximately(clamped, belt.TargetLength))
            {
                UniversalCartHitch.Logger.LogDebug(string.Format("Belt rope length: {0} set {1:F2} m (was {2:F2} m).", belt.OwnerName, clamped, belt.TargetLength));
            }
            bool changed = !Mathf.Approximately(clamped, belt.TargetLength);
            belt.TargetLength = clamped;
            if (clamped > belt.Length)
            {
                belt.Length = clamped;
            }
            if (changed && !belt.Mirrored)
            {
                BeltManager.RaiseChanged();
            }
            return clamped;
        }

        internal static void OnLevelEnding()
        {
            foreach (WornBelt belt in BeltManager.All)
            {
                // A non-automatic unhook, so ending a level shows no disconnect warning.
                Unhook(belt, "the level ended", false, null);
            }
        }

        /// <summary>
        /// Handler for HitchableRegistry.Removed. It unhooks automatically, so the wearer is warned
        /// that the target is unavailable.
        /// </summary>
        private static void OnObjectRemoved(HitchableObject obj)
        {
            foreach (WornBelt belt in BeltManager.All)
            {
                if (belt.Target == obj)
                {
                    Unhook(belt, "'" + obj.ObjectName + "' was removed from the game", true, "target unavailable");
                }
            }
        }

        /// <summary>
        /// Applies the host's rope state on a client; targetView 0 means no rope. It returns false
        /// when the target is not yet registered, and stores the view and end as pending so that
        /// ClientTick retries.
        /// </summary>
        internal static bool ApplyRemoteRope(WornBelt belt, int targetView, HitchEnd end, float length)
        {
            if (targetView == 0)
            {
                belt.PendingTargetView = 0;
                if (belt.Target != null)
                {
                    Unhook(belt, "unhooked (from the host)", false, null);
                }
                return true;
            }
            // While the local wearer has recently set a length (before LocalLengthUntil), the
            // host's length does not replace it.
            bool localLengthHeld = belt.Owner == PlayerAvatar.instance && Time.unscaledTime < belt.LocalLengthUntil;
            if (!localLengthHeld)
            {
                belt.TargetLength = length;
            }
            HitchableObject target;
            if (!HitchableRegistry.TryGetByViewId(targetView, out target) || target == null || !target.IsAlive)
            {
                if (belt.Target != null)
                {
                    Unhook(belt, "its object is not in this game yet (from the host)", false, null);
                }
                belt.PendingTargetView = targetView;
                belt.PendingTargetEnd = end;
                return false;
            }
            belt.PendingTargetView = 0;
            // Same target and end: only a longer rope is applied at once, and shortening is left
            // to ClientTick's easing.
            if (belt.Target == target && belt.TargetEnd == end)
            {
                if (belt.TargetLength > belt.Length)
                {
                    belt.Length = belt.TargetLength;
                }
                return true;
            }
            // Switching targets rebuilds the visuals without calling Unhook, so no unhook is
            // logged or warned about.
            if (belt.Target != null)
            {
                DestroyVisuals(belt);
            }
            belt.Target = target;
            belt.TargetEnd = end;
            belt.Mount = HookMountFinder.Find(target, end, false);
            // A new hook starts at the full target length, with no easing.
            belt.Length = belt.TargetLength;
            belt.Taut = false;
            belt.Towing = false;
            CreateVisuals(belt);
            UniversalCartHitch.Logger.LogInfo(string.Format("Belt rope (from the host): {0} -> {1} '{2}' [{3}] | rope {4:F2} m.",
                belt.OwnerName, target.Kind, target.ObjectName, end, belt.TargetLength));
            return true;
        }

        /// <summary>
        /// On each pass it retries a pending hook, eases the rope toward its target length using
        /// the frame time, and, for the local wearer only, works out Taut, which UpdateResistance
        /// reads.
        /// </summary>
        internal static void ClientTick()
        {
            foreach (WornBelt belt in BeltManager.All)
            {
                if (belt.PendingTargetView != 0)
                {
                    // Passing the current TargetLength means a retry changes only the target, not
                    // the length.
                    ApplyRemoteRope(belt, belt.PendingTargetView, belt.PendingTargetEnd, belt.TargetLength);
                }
                if (belt.Target == null)
                {
                    continue;
                }
                if (belt.Length > belt.TargetLength)
                {
                    belt.Length = Mathf.Max(belt.TargetLength, belt.Length - LengthEaseSpeed * Time.deltaTime);
                }
                else if (belt.Length < belt.TargetLength)
                {
                    belt.Length = belt.TargetLength;
                }
                Vector3 waist, clamp;
                if (belt.Owner != null && belt.Owner == PlayerAvatar.instance && TryGetEnds(belt, out waist, out clamp))
                {
                    float gap = Vector3.Distance(waist, clamp);
                    // Hysteresis keeps Taut from flickering at the boundary. With Length 2 m, a
                    // slack rope turns taut above a 2.02 m gap, and a taut rope turns slack at a
                    // gap of 1.95 m or less.
                    belt.Taut = belt.Taut ? gap > belt.Length - 0.05f : gap > belt.Length + 0.02f;
                }
            }
        }

        internal static void FixedTick()
        {
            // The rope physics runs only on the host or in single player.
            if (BeltManager.All.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            try
            {
                IReadOnlyList<WornBelt> belts = BeltManager.All;
                for (int i = belts.Count - 1; i >= 0; i--)
                {
                    WornBelt belt = belts[i];
                    if (belt.Target != null)
                    {
                        TickRope(belt);
                    }
                }
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError(string.Format("Error in the belt rope physics step: {0}", ex));
            }
        }

        /// <summary>
        /// The target's state is checked in order, and the first failing check unhooks the rope. A
        /// missing wearer or belt item unhooks without a warning.
        /// </summary>
        private static void TickRope(WornBelt belt)
        {
            HitchableObject target = belt.Target;
            if (!target.IsAlive)
            {
                Unhook(belt, "it no longer exists", true, "target unavailable");
                return;
            }
            if (target.IsStowed)
            {
                Unhook(belt, "it went into an inventory", true, "cart went into an inventory");
                return;
            }
            if (StackerManager.IsUpper(target))
            {
                Unhook(belt, "it was stacked on another cart", true, "cart was stacked");
                return;
            }
            if (belt.Owner == null || belt.Item == null)
            {
                Unhook(belt, "the wearer is not here", false, null);
                return;
            }
            Rigidbody body = target.Rigidbody;
            Vector3 waist, clamp;
            if (body == null || !TryGetEnds(belt, out waist, out clamp))
            {
                return;
            }
            bool remote = IsRemoteWearer(belt.Owner);
            if (remote)
            {
                // For a wearer on another machine, the waist point is rebuilt from network data
                // plus WearerPrediction's offset.
                waist = RemoteWaistPoint(belt);
            }
            if (belt.Length > belt.TargetLength)
            {
                belt.Length = Mathf.Max(belt.TargetLength, belt.Length - LengthEaseSpeed * Time.fixedDeltaTime);
            }
            Vector3 toWaist = waist - clamp;
            float distance = toWaist.magnitude;
            float overshoot = distance - belt.Length;
            // Unhooks once the stretch beyond Length exceeds the configured break slack. Example:
            // Length 2 m, slack 1.5 m, distance 3.6 m gives overshoot 1.6, which breaks the rope.
            if (overshoot > PluginConfig.BeltBreakSlack.Value)
            {
                Unhook(belt, string.Format("it got {0:F1} m away", distance), true, "too far away");
                return;
            }
            // While a vehicle is being driven, the rope neither pulls nor keeps towed behaviour.
            if (TowingPhysics.IsDriven(target))
            {
                belt.Taut = false;
                StopTowing(belt);
                return;
            }
            belt.Taut = overshoot > 0f;
            bool moving = body.linearVelocity.magnitude > MovingSpeed;
            // A taut rope always tows. A slack rope keeps towing only if it was towing already and
            // the body moves faster than MovingSpeed.
            if (belt.Taut || (belt.Towing && moving))
            {
                StartTowing(belt);
            }
            else
            {
                StopTowing(belt);
            }
            if (!belt.Taut || body.isKinematic || distance < 0.01f)
            {
                return;
            }
            Vector3 direction = toWaist / distance;
            // The vertical part of the pull is scaled to 0.35 and the vector renormalised, so most
            // of the pull is horizontal.
            Vector3 pullDirection = new Vector3(direction.x, direction.y * 0.35f, direction.z).normalized;
            Vector3 clampVelocity = body.GetPointVelocity(clamp);
            Vector3 wearerVelocity = remote ? WearerPrediction.ReportedVelocity(belt.Owner) : WearerVelocity(belt.Owner);
            // This is the speed at which the clamp approaches the wearer along the rope, taken
            // relative to the wearer's own velocity.
            float closingSpeed = Vector3.Dot(clampVelocity - wearerVelocity, direction);
            float wantedSpeed = Mathf.Min(overshoot * PluginConfig.BeltPullStiffness.Value, MaxCatchUpSpeed);
            float deltaV = wantedSpeed - closingSpeed;
            // If the clamp is already closing at least as fast as wanted, nothing is applied, so
            // the rope never pushes.
            if (deltaV <= 0f)
            {
                return;
            }
            deltaV = Mathf.Min(deltaV, PluginConfig.BeltMaxPullAcceleration.Value * Time.fixedDeltaTime);
            // The velocity change is capped at max acceleration times the step, and the impulse is
            // scaled by mass so that heavy and light objects get the same deltaV. Example:
            // overshoot 0.2, stiffness 10, wanted 2 m/s, closing 0.5 gives deltaV 1.5. With an
            // acceleration of 20 and a step of 0.02 it is capped to 0.4, so the impulse is
            // 0.4·mass.
            body.AddForceAtPosition(pullDirection * (deltaV * body.mass), clamp, ForceMode.Impulse);
        }

        private static bool IsRemoteWearer(PlayerAvatar owner)
        {
            // Only in multiplayer, and only when the wearer is not the local avatar.
            return SemiFunc.IsMultiplayer() && owner != PlayerAvatar.instance;
        }

        private static Vector3 RemoteWaistPoint(WornBelt belt)
        {
            PlayerAvatar owner = belt.Owner;
            Vector3 position = owner.transform.position;
            Vector3 waist = position + Vector3.up * PluginConfig.BeltWaistHeight.Value - owner.transform.forward * 0.345f;
            PlayerAvatarVisuals visuals = owner.playerAvatarVisuals;
            if (belt.DRing != null && visuals != null)
            {
                // The D-ring's offset from the visuals root is added to the avatar's position. It
                // is used only when shorter than 1.5 m; otherwise the height-and-behind estimate
                // stays.
                Vector3 offset = belt.DRing.position - visuals.transform.position;
                if (offset.magnitude < 1.5f)
                {
                    waist = position + offset;
                }
            }
            return waist + WearerPrediction.PredictedOffset(owner);
        }

        private static Vector3 WearerVelocity(PlayerAvatar owner)
        {
            // The local player's velocity comes from the controller's rigidbody; other avatars use
            // rbVelocityRaw.
            if (owner == PlayerAvatar.instance && PlayerController.instance != null && PlayerController.instance.rb != null)
            {
                return PlayerController.instance.rb.linearVelocity;
            }
            return owner.rbVelocityRaw;
        }

        /// <summary>
        /// Runs on every towing tick. A target that has hitch links does not get towed behaviour
        /// applied here.
        /// </summary>
        private static void StartTowing(WornBelt belt)
        {
            belt.Towing = true;
            HitchableObject target = belt.Target;
            if (!HitchManager.HasLinks(target))
            {
                TowingPhysics.ApplyTowedBehaviour(target);
            }
        }

        private static void StopTowing(WornBelt belt)
        {
            // The early return means Release is called once per tow, not on every slack tick.
            if (!belt.Towing)
            {
                return;
            }
            belt.Towing = false;
            HitchableObject target = belt.Target;
            if (target != null && !HitchManager.HasLinks(target))
            {
                TowingPhysics.Release(target);
            }
        }

        /// <summary>
        /// Runs for the local player only and slows walking while the rope is taut. It renews a
        /// 0.15 s speed override on each call, so when the calls stop the override lapses.
        /// </summary>
        internal static void UpdateResistance()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            PlayerController controller = PlayerController.instance;
            if (avatar == null || controller == null)
            {
                return;
            }
            WornBelt belt = BeltManager.GetWornBy(avatar);
            if (belt == null || belt.Target == null || !belt.Taut || TowingPhysics.IsDriven(belt.Target) || avatar.deadSet || BeltInteraction.IsSeated())
            {
                // This chain of reasons mirrors the order of the conditions above, with the
                // vehicle being driven as the remaining case.
                ResistanceOff(belt == null ? "no belt worn"
                    : belt.Target == null ? "rope not hooked"
                    : !belt.Taut ? "rope slack"
                    : avatar.deadSet ? "wearer is dead"
                    : BeltInteraction.IsSeated() ? "you are in a vehicle seat"
                    : "vehicle is being driven");
                return;
            }
            float strength = PhysGrabber.instance != null ? Mathf.Max(1f, PhysGrabber.instance.grabStrength) : 1f;
            float load = TowLoad(belt.Target);
            // Grab strength divides the load and is floored at 1. Example: 0.002 per kg, a 150 kg
            // load and strength 1 give 0.7. With a minimum speed of 0.4, 0.7 is kept.
            float factor = 1f - PluginConfig.BeltSlowdownPerKg.Value * load / strength;
            factor = Mathf.Clamp(factor, PluginConfig.BeltMinSpeed.Value, 1f);
            if (factor >= 0.999f)
            {
                ResistanceOff("load too light to slow you");
                return;
            }
            float ours = factor;
            // An active override whose multiplier differs from the last one applied here belongs
            // to something else, and the stronger slowdown wins.
            bool otherActive = controller.overrideSpeedTimer > 0f && !Mathf.Approximately(controller.overrideSpeedMultiplier, _lastApplied);
            if (otherActive)
            {
                factor = Mathf.Min(factor, controller.overrideSpeedMultiplier);
            }
            controller.OverrideSpeed(factor, 0.15f, -1f);
            _lastApplied = factor;
            LogResistance(load, Chain.Count, strength, ours, factor, otherActive ? controller.overrideSpeedMultiplier : -1f);
        }

        /// <summary>
        /// Reports 1 while the resistance is off; otherwise the last multiplier applied, which may
        /// include another system's slowdown.
        /// </summary>
        internal static float CurrentSpeedFactor
        {
            get
            {
                if (!_resistanceOn)
                {
                    return 1f;
                }
                return _lastApplied;
            }
        }

        /// <summary>
        /// Turning _resistanceOn on happens here, so this call is what makes CurrentSpeedFactor
        /// report the slowdown. It logs on activation, after a change of 0.03 or more, and
        /// otherwise at most every 2 s.
        /// </summary>
        private static void LogResistance(float load, int chainCount, float strength, float ours, float applied, float other)
        {
            bool changed = !_resistanceOn || Mathf.Abs(applied - _lastLogged) >= 0.03f;
            if (!changed && Time.unscaledTime < _nextResistanceLog)
            {
                return;
            }
            _resistanceOn = true;
            _lastLogged = applied;
            _nextResistanceLog = Time.unscaledTime + 2f;
            string otherNote = other >= 0f ? string.Format(" | another slowdown was active (x{0:F2}); the stronger one is used", other) : string.Empty;
            UniversalCartHitch.Logger.LogInfo(string.Format("Belt resistance: rope taut | load {0:F1} kg over {1} object(s) | strength x{2:F2} | rope slowdown x{3:F2} | walking speed x{4:F2}{5}.",
                load, chainCount, strength, ours, applied, otherNote));
        }

        /// <summary>
        /// Only the change from on to off is logged. The speed override is not cancelled here; it
        /// simply runs out.
        /// </summary>
        private static void ResistanceOff(string why)
        {
            if (!_resistanceOn)
            {
                return;
            }
            _resistanceOn = false;
            _lastLogged = -1f;
            UniversalCartHitch.Logger.LogInfo("Belt resistance: off (" + why + "); normal walking speed returns within 0.15 s.");
        }

        /// <summary>
        /// Sums the natural mass of every object in the target's hitch chain, or of the target
        /// alone when the chain is empty. A locked cart stacked on top of a chain member is added
        /// as well. Example: two 40 kg carts with a locked 40 kg upper cart on one give 120 kg.
        /// </summary>
        internal static float TowLoad(HitchableObject target)
        {
            HitchManager.CollectChain(target, Chain);
            if (Chain.Count == 0)
            {
                Chain.Add(target);
            }
            float total = 0f;
            foreach (HitchableObject obj in Chain)
            {
                total += NaturalMass(obj);
                StackerMount mount = StackerManager.GetMountOn(obj);
                if (mount != null && mount.Upper != null && mount.Phase == StackPhase.Locked)
                {
                    total += NaturalMass(mount.Upper);
                }
            }
            return total;
        }

        private static float NaturalMass(HitchableObject obj)
        {
            PhysGrabObject grabObject = obj.PhysGrabObject;
            // A positive massOriginal is preferred over the rigidbody's current mass; an object
            // with neither counts as 0.
            if (grabObject != null && grabObject.massOriginal > 0f)
            {
                return grabObject.massOriginal;
            }
            if (obj.Rigidbody == null)
            {
                return 0f;
            }
            return obj.Rigidbody.mass;
        }

        /// <summary>
        /// The clamp is tested first, with its wider radius. The rope is then sampled as 10
        /// straight pieces along the parabola 4·sag·t(1−t), which dips by exactly sag at the
        /// midpoint (t = 0.5). The first piece, which touches the waist, never counts as a hit.
        /// </summary>
        internal static bool IsAimedAt(WornBelt belt, Ray ray, float limit)
        {
            Vector3 waist, clamp;
            if (!TryGetEnds(belt, out waist, out clamp))
            {
                return false;
            }
            if (PointNear(ray, clamp, limit, ClampAimRadius))
            {
                return true;
            }
            float span = Vector3.Distance(waist, clamp);
            float sag = Sag(belt, span);
            Vector3 previous = waist;
            for (int i = 1; i <= 10; i++)
            {
                float t = i / 10f;
                Vector3 point = Vector3.Lerp(waist, clamp, t) + Vector3.down * (4f * sag * t * (1f - t));
                float along, miss;
                CrosshairTargeting.ClosestApproach(ray, previous, point, out along, out miss);
                if (along > 0.05f && along < limit && miss < RopeAimRadius && i > 1)
                {
                    return true;
                }
                previous = point;
            }
            return false;
        }

        /// <summary>
        /// How far a slack rope hangs below the straight line at its middle. Sag uses a parabola
        /// approximation, sqrt(3·span·slack/8), capped at 1.5 m. For example, a span of 2 m with a
        /// 2.5 m rope gives sqrt(0.375) ≈ 0.61 m.
        /// </summary>
        internal static float Sag(WornBelt belt, float span)
        {
            // The span is floored at 0.05 m and the slack at 0, so a taut or overstretched rope
            // has zero sag.
            return Mathf.Min(1.5f, Mathf.Sqrt(3f * Mathf.Max(span, 0.05f) * Mathf.Max(0f, belt.Length - span) / 8f));
        }

        /// <summary>
        /// Projects the point onto the ray, which must reach it more than 0.05 m ahead and no
        /// farther than limit. Unity's Ray holds a unit direction, so along is a distance in
        /// metres.
        /// </summary>
        private static bool PointNear(Ray ray, Vector3 point, float limit, float radius)
        {
            float along = Vector3.Dot(point - ray.origin, ray.direction);
            if (along <= 0.05f || along > limit)
            {
                return false;
            }
            return Vector3.Distance(ray.origin + ray.direction * along, point) < radius;
        }

        /// <summary>
        /// Returns false only when both ends are linked. With one end free, that end is used. With
        /// both free, the end whose outward direction faces the wearer is chosen; a dot of exactly
        /// 0 picks Front.
        /// </summary>
        private static bool FreeEndNearest(PlayerAvatar owner, HitchableObject target, out HitchEnd end)
        {
            end = HitchEnd.Front;
            bool frontFree = HitchManager.GetLink(target, HitchEnd.Front) == null;
            bool rearFree = HitchManager.GetLink(target, HitchEnd.Rear) == null;
            if (!frontFree && !rearFree)
            {
                return false;
            }
            if (frontFree && rearFree)
            {
                Vector3 outward = HitchGeometry.OutwardDirection(target, HitchEnd.Front);
                end = Vector3.Dot(owner.transform.position - target.Transform.position, outward) >= 0f ? HitchEnd.Front : HitchEnd.Rear;
            }
            else
            {
                end = frontFree ? HitchEnd.Front : HitchEnd.Rear;
            }
            return true;
        }

        /// <summary>
        /// Old visuals are always destroyed first. Nothing is built when visuals are turned off or
        /// no shader is found.
        /// </summary>
        private static void CreateVisuals(WornBelt belt)
        {
            DestroyVisuals(belt);
            if (!PluginConfig.ShowHitchVisuals.Value || belt.Target == null)
            {
                return;
            }
            Shader shader = FindShader(belt.Target);
            if (shader == null)
            {
                return;
            }
            BeltModel.Prepare(shader);
            Transform space = belt.Mount.Space;
            GameObject clamp = new GameObject("UCH Rope Clamp");
            // Parented to the mount's space so the clamp moves with the target, and turned to face
            // the end's outward direction.
            clamp.transform.SetParent(space, false);
            clamp.transform.localPosition = belt.Mount.Local;
            Vector3 outward = HitchGeometry.OutwardDirection(belt.Target, belt.TargetEnd);
            clamp.transform.rotation = Quaternion.LookRotation(outward, Vector3.up);
            BeltModel.BuildClamp(clamp.transform, shader);
            belt.Clamp = clamp;
            GameObject ropeObject = new GameObject("UCH Belt Rope");
            // The rope object has no parent and survives scene loads, so it is removed only by
            // DestroyVisuals.
            UnityEngine.Object.DontDestroyOnLoad(ropeObject);
            RopeVisual rope = ropeObject.AddComponent<RopeVisual>();
            rope.Initialise(belt, BeltModel.RopeMaterial);
            belt.Rope = rope;
        }

        /// <summary>
        /// Safe to call repeatedly; both references are cleared even when they are already gone.
        /// </summary>
        internal static void DestroyVisuals(WornBelt belt)
        {
            if (belt.Clamp != null)
            {
                UnityEngine.Object.Destroy(belt.Clamp);
            }
            if (belt.Rope != null)
            {
                UnityEngine.Object.Destroy(belt.Rope.gameObject);
            }
            belt.Clamp = null;
            belt.Rope = null;
        }

        /// <summary>
        /// Borrows the target cart's shader, then any registered cart's, and falls back to
        /// Shader.Find, which returns null when the shader is not available.
        /// </summary>
        private static Shader FindShader(HitchableObject target)
        {
            PhysGrabCart cart = target.Cart;
            if (cart != null && cart.cartMesh != null && cart.cartMesh.sharedMaterial != null)
            {
                return cart.cartMesh.sharedMaterial.shader;
            }
            foreach (HitchableObject obj in HitchableRegistry.All)
            {
                PhysGrabCart other = obj.Cart;
                if (other != null && other.cartMesh != null && other.cartMesh.sharedMaterial != null)
                {
                    return other.cartMesh.sharedMaterial.shader;
                }
            }
            return Shader.Find("Standard");
        }
    }

    /// <summary>
    /// Connection ids start at 1, and 0 means the rope has none. Report removes duplicates on the
    /// side that detects the disconnect, and Show removes repeats where the warning is displayed.
    /// </summary>
    internal static class RopeDisconnectNotifier
    {
        internal const float ShowSeconds = 3f;

        private static int _nextConnectionId = 1;
        private static int _lastReportedOnHost;
        private static int _lastShownHere;

        internal static int NewConnectionId()
        {
            return _nextConnectionId++;
        }

        internal static void Report(WornBelt belt, int connectionId, string reason)
        {
            // Ids only grow, so an id no greater than the last one reported belongs to a rope
            // already warned about.
            if (connectionId != 0 && connectionId <= _lastReportedOnHost)
            {
                return;
            }
            if (connectionId != 0)
            {
                _lastReportedOnHost = connectionId;
            }
            string message = reason == null ? "Belt rope disconnected!" : "Belt rope disconnected - " + reason + "!";
            UniversalCartHitch.Logger.LogInfo(string.Format("Belt rope warning for {0} (connection {1}): {2}", belt.OwnerName, connectionId, message));
            // The local wearer sees the warning directly; any other wearer is sent it through the
            // network, addressed by the owner's actor.
            if (belt.Owner != null && belt.Owner == PlayerAvatar.instance)
            {
                Show(connectionId, message);
                return;
            }
            BeltNetwork.SendRopeWarning(belt.OwnerActor, connectionId, message);
        }

        internal static void Show(int connectionId, string message)
        {
            // Only an exact repeat of the last shown id is suppressed here.
            if (connectionId != 0 && connectionId == _lastShownHere)
            {
                return;
            }
            if (connectionId != 0)
            {
                _lastShownHere = connectionId;
            }
            InteractionPrompt.Notify(message, ShowSeconds);
            // The deny sound is optional. A failure is logged at debug level after the message has
            // already been shown.
            try
            {
                if (MenuManager.instance != null)
                {
                    MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Deny, null, -1f, -1f, true, false);
                }
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogDebug("Rope warning sound could not play: " + ex.Message);
            }
        }
    }
}
