using System;
using System.Collections.Generic;
using Photon.Pun;
using UniversalCartHitch.Configuration;
using UnityEngine;

namespace UniversalCartHitch.Hanging
{
    /// <summary>
    /// When the Huntsman kills a player, we wait for the player's death head to appear. If there is a solid
    /// ceiling above it, the head is hung on a rope from that ceiling instead of lying loose on the floor.
    /// If there is no ceiling, nothing changes and the normal death happens.
    ///
    /// The host owns the hangs. The head stays a normal <see cref="PlayerDeathHead"/>, so it can still be
    /// grabbed. A grab, a revive, the head being moved far from the knot, or nobody being left alive
    /// releases it.
    ///
    /// The rope is plain physics. On every fixed step, the speed that carries the head beyond the rope
    /// length from the knot is removed, and the swing and spin are damped.
    /// </summary>
    internal static class HeadHanging
    {
        /// <summary>
        /// Seconds after the kill to wait for the head to be out. After that, TickPending drops the
        /// player and the death stays normal.
        /// </summary>
        private const float WaitForHead = 12f;
        /// <summary>
        /// How long the head must have been out (triggered and settled) before it is hung.
        /// </summary>
        private const float AfterTrigger = 0.3f;

        // --- Motion on the hanging point (see the class comment for why this is plain physics) ---
        private const float MinRope = 0.35f;
        private const float RopeCorrectionGain = 8f;   // m/s of speed along the rope taken per metre past the line
        private const float MaxRopeCorrection = 2.5f;  // m/s at most corrected in one frame
        private const float SwingDamping = 0.3f;       // this fraction of the linear speed is shed per second, whatever is going on
        private const float SpinDamping = 0.8f;        // the same for the spin, per second
        /// <summary>
        /// Caps in metres per second and radians per second, applied in FixedTick after damping.
        /// </summary>
        private const float MaxHeadSpeed = 5f;
        private const float MaxHeadSpin = 8f;

        // If the head moves far enough past the end of the rope, it is really no longer on it
        // (teleported, carried off, …) and the hang is released.
        private const float BreakOverstretch = 1.5f;

        // --- Finding the ceiling ---
        private const float ProbeOffset = 0.35f;   // around the point above the head
        /// <summary>
        /// This one value does three jobs: the height tolerance between ceiling probes, how far
        /// above the floor the probes start, and the lowest head height allowed.
        /// </summary>
        private const float CeilingAgreement = 0.6f;

        /// <summary>
        /// A value of 0 means not looked up yet. FindHangPoint sets it to the "Default" layer
        /// before the first raycast.
        /// </summary>
        private static int _levelMask;
        /// <summary>
        /// Pending holds the kill time and HeadOutAt the time the head was first seen out. Both are
        /// keyed by player and always removed together.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, float> Pending = new Dictionary<PlayerAvatar, float>();
        private static readonly Dictionary<PlayerAvatar, float> HeadOutAt = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// Host records and the records rebuilt from the host share this list. Host ids count up
        /// from 1; on other machines they are the host's ids.
        /// </summary>
        private static readonly List<HangRecord> Records = new List<HangRecord>();
        private static int _nextId = 1;

        /// <summary>
        /// The hung heads as far as this game knows them (the host's own list; on the other machines it
        /// is rebuilt from the host's state, see <see cref="ApplyRemoteState"/>). Read-only.
        /// </summary>
        internal static IReadOnlyList<HangRecord> All => Records;

        /// <summary>
        /// Raised once (with no arguments) whenever the list of hung heads changes. Exceptions in a
        /// listener are caught and logged, not rethrown.
        /// </summary>
        internal static event Action Changed;

        private static void RaiseChanged()
        {
            // If one listener throws, this invoke ends there, and listeners after it are not
            // called this time.
            try { Changed?.Invoke(); }
            catch (Exception ex) { UniversalCartHitch.Logger.LogError($"Error in a hanging-head listener: {ex}"); }
        }

        /// <summary>
        /// Called when an enemy kills a player. Only kills by the Huntsman are remembered; for any other
        /// enemy, nothing happens here.
        /// </summary>
        internal static void OnPlayerDeath(PlayerAvatar player, int enemyIndex)
        {
            // Only the host, or a single-player game, decides on hangs. Other machines get them
            // through ApplyRemoteState.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !PluginConfig.HangEnabled.Value ||
                player == null)
                return;

            // A negative index means no known enemy, which is treated as not the Huntsman.
            var enemy = enemyIndex >= 0 ? SemiFunc.EnemyGetFromIndex(enemyIndex) : null;
            if (!IsHuntsman(enemy))
                return;

            // A second kill of the same player overwrites the time, which restarts the WaitForHead
            // window.
            Pending[player] = Time.time;
            UniversalCartHitch.Logger.LogInfo(
                $"Huntsman kill: {player.playerName} (enemy {enemyIndex}); their head will be hung if there is a ceiling.");
        }

        /// <summary>
        /// The EnemyHunter can be on the enemy itself or anywhere under its EnemyParent, including
        /// inactive children.
        /// </summary>
        private static bool IsHuntsman(Enemy enemy)
        {
            if (enemy == null) return false;
            if (enemy.GetComponent<EnemyHunter>() != null) return true;
            var parent = enemy.GetComponentInParent<EnemyParent>();
            return parent != null && parent.GetComponentInChildren<EnemyHunter>(true) != null;
        }

        internal static void Update()
        {
            // Records on other machines are never ticked here; only ApplyRemoteState changes them.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

            if (Pending.Count > 0)
                TickPending();

            if (Records.Count == 0) return;

            // The loop runs backwards because End removes the record from Records.
            for (var i = Records.Count - 1; i >= 0; i--)
            {
                var record = Records[i];
                var why = WhyEnd(record);
                if (why != null)
                    End(record, why);
            }
        }

        private static void TickPending()
        {
            // The keys are copied because the loop removes entries from Pending.
            foreach (var player in new List<PlayerAvatar>(Pending.Keys))
            {
                var at = Pending[player];
                if (player == null || Time.time - at > WaitForHead)
                {
                    Pending.Remove(player);
                    HeadOutAt.Remove(player);
                    if (player != null) UniversalCartHitch.Logger.LogInfo(
                        $"Huntsman kill: {player.playerName}'s head never appeared; normal death.");
                    continue;
                }

                var head = player.playerDeathHead;
                // The head counts as out only once it is triggered and its triggeredTimer has run
                // down to zero.
                if (head == null || !head.triggered || head.triggeredTimer > 0f)
                    continue; // the head is not out yet

                // The first frame the head is out only stores the time. For example, a head out at
                // t = 5.0 is hung on the first Update at or after t = 5.3.
                if (!HeadOutAt.TryGetValue(player, out var firstSeen))
                {
                    HeadOutAt[player] = Time.time;
                    continue;
                }

                if (Time.time - firstSeen < AfterTrigger)
                    continue;

                // The player leaves the pending list before the attempt, so a failed attempt is
                // never retried and the death stays normal.
                Pending.Remove(player);
                HeadOutAt.Remove(player);
                TryStart(player, head);
            }
        }

        private static void TryStart(PlayerAvatar player, PlayerDeathHead head)
        {
            var physGrab = head.physGrabObject;
            if (physGrab == null || physGrab.rb == null || head.photonView == null) return;
            // A head that already has a record is never hung twice.
            foreach (var existing in Records)
                if (existing.Head == head) return;

            if (!FindHangPoint(head, out var anchor, out var hangPoint, out var why))
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Huntsman kill: {player.playerName}'s head is NOT hung: {why}. Normal death.");
                return;
            }

            var geometry = HeadGeometry.For(head, true);
            var rb = physGrab.rb;

            // Put the head in an upright pose with its centre at the hang point, then shift it sideways so
            // that its attach point sits straight below the knot.
            var body = rb.transform;
            // Only the yaw is kept, so the head hangs upright and faces the way it already did.
            var rotation = Quaternion.Euler(0f, body.eulerAngles.y, 0f);
            // turn rotates from the current pose to the upright one. Applied to offsets from
            // body.position, it gives where the centre of mass and attach point will be after the
            // teleport.
            var turn = rotation * Quaternion.Inverse(body.rotation);
            var toCenter = turn * (rb.worldCenterOfMass - body.position);
            var toAttach = turn * (geometry.AttachWorld - body.position);

            // Example: hangPoint (0, 1.2, 0), anchor (0, 3, 0), toCenter (0, 0.1, 0), toAttach
            // (0.05, 0.2, 0). Then hangPos = (0, 1.1, 0) and attach = (0.05, 1.3, 0). The shift of
            // -0.05 in x puts attach at (0, 1.3, 0), so length = 1.7.
            var hangPos = hangPoint - toCenter;
            var attach = hangPos + toAttach;
            hangPos += new Vector3(anchor.x - attach.x, 0f, anchor.z - attach.z);
            attach = hangPos + toAttach;
            var length = anchor.y - attach.y;
            // The attach point can sit above the hang point, so the length can still fall below
            // MinRope even after FindHangPoint's own check.
            if (length < MinRope)
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Huntsman kill: {player.playerName}'s head is NOT hung: the ceiling is too close to hang it. Normal death.");
                return;
            }

            var record = new HangRecord
            {
                Id = _nextId++,
                Player = player,
                Head = head,
                HeadView = head.photonView.ViewID,
                Anchor = anchor,
                Length = length,
                Since = Time.time,
                Geometry = geometry,
            };
            // Zeroing both speeds after the teleport starts the head at rest, with the rope
            // exactly at its length.
            physGrab.Teleport(hangPos, rotation);
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            Records.Add(record);
            record.Visual = HangingRopeVisual.Create(record);
            UniversalCartHitch.Logger.LogInfo(
                $"Huntsman kill: {player.playerName}'s head HUNG from the ceiling (rope {record.Length:F2} m, head {hangPoint.y - FloorBelow(hangPoint):F2} m above the floor).");
            RaiseChanged();
        }

        /// <summary>
        /// Looks for a floor under the head and a solid, level ceiling above it. The ceiling check is one ray
        /// straight up plus four rays around it, and at least three of those four must agree in height with
        /// the first. The knot goes just below the ceiling. The hang point goes the configured head height
        /// above the floor, and there must be free space for the head there.
        /// </summary>
        private static bool FindHangPoint(PlayerDeathHead head, out Vector3 anchor, out Vector3 hangPoint, out string why)
        {
            anchor = hangPoint = Vector3.zero;
            // The mask is filled here because every raycast below depends on it.
            if (_levelMask == 0)
                _levelMask = LayerMask.GetMask("Default");

            var origin = head.physGrabObject.rb.worldCenterOfMass;

            // The floor under the head.
            if (!SolidHit(origin + Vector3.up * 0.05f, Vector3.down, 4f, out var floorHit, Vector3.up))
            {
                why = "no floor found under the head";
                return false;
            }
            var floorY = floorHit.point.y;

            // The ceiling probes start a little above the floor.
            var probeOrigin = new Vector3(origin.x, floorY + CeilingAgreement, origin.z);
            // The config value is clamped to 1.5–15 m, and the probe's start height is subtracted.
            // For example, a value of 8 gives a 7.4 m ray from 0.6 m, which reaches 8 m above the
            // floor.
            var maxDistance = Mathf.Clamp(PluginConfig.HangMaxCeilingDistance.Value, 1.5f, 15f) -
                              CeilingAgreement;
            if (!SolidHit(probeOrigin, Vector3.up, maxDistance, out var center, Vector3.down))
            {
                why = $"no solid ceiling within {maxDistance + CeilingAgreement:F1} m of the floor (outdoors, or a very high room)";
                return false;
            }

            // The four probes are offset 0.35 m along the world axes, not the head's own axes.
            var neighbours = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
            var agreeing = 0;
            foreach (var direction in neighbours)
            {
                var neighbourOrigin = probeOrigin + direction * ProbeOffset;
                if (SolidHit(neighbourOrigin, Vector3.up, maxDistance, out var hit, Vector3.down) &&
                    Mathf.Abs(hit.point.y - center.point.y) <= CeilingAgreement)
                    agreeing++;
            }
            // At least three of the four side probes must hit within 0.6 m of the centre hit's
            // height.
            if (agreeing < 3)
            {
                why = "only a small overhead object was found, not a ceiling";
                return false;
            }

            // The head hangs at the configured height above the floor; the knot sits just below the ceiling.
            var headY = floorY + Mathf.Clamp(PluginConfig.HangHeadHeight.Value, CeilingAgreement, 2.2f);
            // A ceiling too low for a rope of the minimum length is rejected.
            var ceilingY = center.point.y - 0.02f;
            // Example: floor at 0, ceiling hit at 1.8 and head height 1.5. That gives 1.78 - 1.5 =
            // 0.28 m, which is below 0.35, so the hang is rejected.
            if (ceilingY - headY < MinRope)
            {
                why = $"the ceiling is too low ({center.point.y - floorY:F2} m)";
                return false;
            }
            anchor = new Vector3(center.point.x, ceilingY, center.point.z);
            hangPoint = new Vector3(anchor.x, headY, anchor.z);
            // A 0.22 m sphere at the hang point must touch no non-trigger collider on the level
            // mask.
            if (Physics.CheckSphere(hangPoint, 0.22f, _levelMask, QueryTriggerInteraction.Ignore))
            {
                why = "no free space to hang the head";
                return false;
            }
            why = string.Empty;
            return true;
        }

        /// <summary>
        /// True if the nearest hit along the ray is solid geometry: not a trigger, not a moving rigidbody,
        /// not part of any grabbable object, and not part of a player or an enemy. That hit must also face
        /// <paramref name="wantFacing"/>. <paramref name="best"/> is that hit.
        /// </summary>
        private static bool SolidHit(Vector3 from, Vector3 direction, float distance, out RaycastHit best, Vector3 wantFacing)
        {
            best = default;
            // RaycastAll returns hits in no particular order, so the nearest accepted hit is
            // picked by distance.
            var hits = Physics.RaycastAll(from, direction, distance, _levelMask, QueryTriggerInteraction.Ignore);
            var bestDistance = float.MaxValue;
            var found = false;
            foreach (var hit in hits)
            {
                var c = hit.collider;
                if (c == null) continue;
                var rb = c.attachedRigidbody;
                // Kinematic bodies still count as solid.
                if (rb != null && !rb.isKinematic) continue;                  // loose props, carts, etc.
                if (c.GetComponentInParent<PhysGrabObject>() != null) continue; // anything the game could hold
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                if (c.GetComponentInParent<EnemyParent>() != null) continue;

                if (hit.distance >= bestDistance) continue;
                bestDistance = hit.distance;
                best = hit;
                found = true;
            }
            // Only the nearest accepted hit is tested. If it faces the wrong way the whole probe
            // fails, and farther hits are not tried. A dot product above 0.7 means within about
            // 45.6° of wantFacing.
            return found && Vector3.Dot(best.normal, wantFacing) > 0.7f; // a front face, not the back side of a rib/wall/beam
        }

        private static float FloorBelow(Vector3 point)
        {
            // With no floor found this returns point.y, so the height above the floor reads 0. It
            // is only used in a log line.
            return SolidHit(point, Vector3.down, 4f, out var floor, Vector3.up) ? floor.point.y : point.y;
        }

        /// <summary>
        /// Keeps each hanging head within the length of its rope, the way a rope would. It removes the speed
        /// that carries the head farther from the knot and leaves any speed sideways or toward the knot
        /// alone. Then the swing and spin are damped and capped.
        /// </summary>
        internal static void FixedTick()
        {
            // Only the host moves hung heads.
            if (Records.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            var dt = Time.fixedDeltaTime;
            foreach (var record in Records)
            {
                var head = record.Head;
                if (head == null || head.physGrabObject == null || head.physGrabObject.rb == null) continue;
                // A held head is left to the players. The next Update's WhyEnd releases it.
                if (head.physGrabObject.playerGrabbing.Count > 0) continue;

                var rb = head.physGrabObject.rb;
                // Geometry is kept from when the hang started.
                var attach = record.Geometry.HasValue ? record.Geometry.Value.AttachWorld : rb.worldCenterOfMass;
                var offset = attach - record.Anchor;
                var dist = offset.magnitude;
                // The rope only acts when taut. The 1 mm floor keeps the division by dist away
                // from zero.
                if (dist > record.Length && dist > 1e-3f)
                {
                    // The rope: how fast the head is moving away from the knot right now (negative while
                    // falling back, positive while flying off), and how much of that may at most be removed
                    // this frame: enough for the head to still be on its line when this frame is over.
                    var direction = offset / dist;
                    // This is the speed of the attach point itself, so spin counts too.
                    var receding = Vector3.Dot(rb.GetPointVelocity(attach), direction);
                    var overshoot = dist - record.Length;
                    // Example: receding at 1 m/s with 0.1 m overshoot gives -1 - 0.8 = -1.8 m/s.
                    // At 0.5 m overshoot, the correction part caps at 2.5, giving -3.5 m/s.
                    var alongRope = -Mathf.Max(0f, receding) -
                                    Mathf.Min(overshoot * RopeCorrectionGain, MaxRopeCorrection);
                    var along = InverseMassAlong(rb, attach, direction);
                    // The push only ever pulls toward the knot. A zero or negative response from
                    // InverseMassAlong skips it.
                    if (alongRope < 0f && along > 0f)
                        rb.AddForceAtPosition(direction * (alongRope / along), attach, ForceMode.VelocityChange);
                }

                // Then back down to a hanging one: a damped swing and spin.
                rb.linearVelocity = Vector3.ClampMagnitude(rb.linearVelocity * Mathf.Clamp01(1f - SwingDamping * dt), MaxHeadSpeed);
                rb.angularVelocity = Vector3.ClampMagnitude(rb.angularVelocity * Mathf.Clamp01(1f - SpinDamping * dt), MaxHeadSpin);
            }
        }

        /// <summary>
        /// How strongly an impulse applied at the given point moves this body along the given direction at
        /// that point, in speed per unit of impulse. This is the linear part plus the part that comes from
        /// the rotation through the body's diagonal inertia.
        /// </summary>
        private static float InverseMassAlong(Rigidbody rb, Vector3 point, Vector3 direction)
        {
            // A zero response makes FixedTick skip the push.
            if (rb.mass <= 0f) return 0f;
            var r = point - rb.worldCenterOfMass;
            var torque = Vector3.Cross(r, direction);
            // The inertia tensor is diagonal in these world-space principal axes.
            var rotation = rb.rotation * rb.inertiaTensorRotation;
            var tensor = rb.inertiaTensor;
            var local = Quaternion.Inverse(rotation) * torque;
            // An axis with near-zero inertia adds no rotation, rather than dividing by zero.
            local = new Vector3(
                tensor.x > 1e-6f ? local.x / tensor.x : 0f,
                tensor.y > 1e-6f ? local.y / tensor.y : 0f,
                tensor.z > 1e-6f ? local.z / tensor.z : 0f);
            var angularAcceleration = rotation * local;
            // This is 1/m + ((I⁻¹(r × d)) × r) · d.
            return 1f / rb.mass + Vector3.Dot(Vector3.Cross(angularAcceleration, r), direction);
        }

        /// <summary>Why a started hang should be let go, or <c>null</c> if it should stay hung.</summary>
        private static string WhyEnd(HangRecord record)
        {
            var head = record.Head;
            // The checks run in this order, and the first matching reason is the one logged.
            if (head == null || head.physGrabObject == null || head.physGrabObject.rb == null)
                return "the head no longer exists";
            if (record.Player == null) return "its player left";
            if (head.physGrabObject.playerGrabbing.Count > 0) return "a teammate grabbed the head";

            // A head stays hung only while it is triggered and its player is disabled.
            if (!head.triggered || !record.Player.isDisabled)
                return "the player was revived";

            // Geometry is kept from when the hang started.
            var position = record.Geometry.HasValue
                ? record.Geometry.Value.AttachWorld
                : head.physGrabObject.rb.worldCenterOfMass;
            var distance = Vector3.Distance(position, record.Anchor);
            // Example: with a 1.7 m rope, the hang is released once the attach point is more than
            // 3.2 m from the knot.
            if (distance > record.Length + BreakOverstretch)
                return $"the head was moved {distance:F1} m from the knot (teleported or carried off)";

            if (!AnyoneAlive())
                return "nobody is left alive to rescue it";

            return null;
        }

        private static bool AnyoneAlive()
        {
            // Anyone marked deadSet or isDisabled does not count as alive.
            foreach (var p in SemiFunc.PlayerGetList())
                if (p != null && !p.deadSet && !p.isDisabled) return true;
            return false;
        }

        /// <summary>
        /// Callers iterating Records must walk it backwards, since this removes the record.
        /// </summary>
        private static void End(HangRecord record, string why)
        {
            Records.Remove(record);
            if (record.Visual != null)
                UnityEngine.Object.Destroy(record.Visual.gameObject);
            UniversalCartHitch.Logger.LogInfo($"Hanging head RELEASED ({record.Player?.playerName ?? "?"}): {why}.");
            RaiseChanged();
        }

        /// <summary>
        /// Changed is raised only if there were records to clear. _nextId keeps counting.
        /// </summary>
        internal static void Clear(string why)
        {
            Pending.Clear();
            HeadOutAt.Clear();
            if (Records.Count == 0) return;
            foreach (var record in Records)
                if (record.Visual != null)
                    UnityEngine.Object.Destroy(record.Visual.gameObject);
            UniversalCartHitch.Logger.LogInfo($"Hanging heads: {Records.Count} cleared ({why}).");
            Records.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// On a non-host machine, rebuilds the ropes from the host's state. Each newly seen rope gets a record
        /// with the host's knot and length. A record's head is looked up by its view ID until it is found,
        /// and then the rope is drawn. Each rope that is no longer in the host's list is released. Returns
        /// how many heads have not been found or drawn yet, so the caller can keep retrying.
        /// </summary>
        internal static int ApplyRemoteState(List<(int Id, int HeadView, Vector3 Knot, float Length)> states)
        {
            var unresolved = 0;
            var changed = false;
            var seen = new HashSet<int>();
            foreach (var (id, headView, knot, length) in states)
            {
                seen.Add(id);
                var record = Records.Find(r => r.Id == id);
                if (record == null)
                {
                    // The knot and length come only from the first state seen for this id. Later
                    // states do not change them.
                    record = new HangRecord { Id = id, HeadView = headView, Anchor = knot, Length = length, Since = Time.time, FromHost = true };
                    Records.Add(record);
                    changed = true;
                    UniversalCartHitch.Logger.LogInfo($"Hanging rope {id}: state received from the host (head view {headView}, ceiling knot {knot}, rope {length:F2} m).");
                }
                // This lookup repeats on every call until the head is found, including after a
                // found head has been destroyed.
                if (record.Head == null)
                {
                    var view = PhotonView.Find(headView);
                    record.Head = view != null ? view.GetComponent<PlayerDeathHead>() : null;
                    record.Player = record.Head != null ? record.Head.playerAvatar : null;
                    UniversalCartHitch.Logger.LogInfo(record.Head != null
                        ? $"Hanging rope {id}: head found ({(record.Player != null ? record.Player.playerName : "?")})."
                        : $"Hanging rope {id}: head view {headView} {(view == null ? "does not exist here yet" : "has no death head")}; will retry.");
                }
                if (record.Head == null)
                {
                    unresolved++;
                    continue;
                }
                if (record.Visual == null)
                {
                    // A failed draw is logged and counted as unresolved, so the caller's retry
                    // tries to draw it again.
                    try { record.Visual = HangingRopeVisual.Create(record); }
                    catch (Exception ex) { UniversalCartHitch.Logger.LogError($"Hanging rope {id}: could not be drawn here: {ex}"); }
                    if (record.Visual == null)
                        unresolved++;
                }
            }
            // A record that is not in the host's list any more is a head that has stopped hanging.
            for (var i = Records.Count - 1; i >= 0; i--)
            {
                if (seen.Contains(Records[i].Id)) continue;
                UniversalCartHitch.Logger.LogInfo($"Hanging rope {Records[i].Id}: the host released it.");
                if (Records[i].Visual != null)
                    UnityEngine.Object.Destroy(Records[i].Visual.gameObject);
                Records.RemoveAt(i);
                changed = true;
            }
            if (changed)
                RaiseChanged();
            return unresolved;
        }
    }
}
