using System;
using System.Collections.Generic;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UnityEngine;

namespace UniversalCartHitch.Hitching
{
    /// <summary>
    /// Owns every live hitch: creates/destroys the joints, looks up which link an
    /// object belongs to, and drives the per-FixedUpdate physics tick. This is the
    /// single place where connection lifecycle logic lives.
    /// </summary>
    internal static class HitchManager
    {
        /// <summary>
        /// Relative speed is the magnitude of the velocity difference. For example, A moving at 20
        /// m/s forward and B at 15 m/s backward gives 35 m/s, which exceeds the limit and releases
        /// the hitch.
        /// </summary>
        private const float MaxRelativeSpeed = 30f;

        private static readonly List<HitchLink> LinkList = new List<HitchLink>();
        /// <summary>
        /// This is shared scratch space. Every AreInSameChain call overwrites it, so its contents
        /// are only valid until the next call.
        /// </summary>
        private static readonly List<HitchableObject> ChainBuffer = new List<HitchableObject>();

        private static bool _initialized;

        // Monotonic id given to every hitch we describe to the network, so the host
        // and its clients can agree on which hitch a later announcement (or removal)
        // refers to. Only ever handed out by the host/single player
        private static int _nextId = 1;

        /// <summary>Raised after a hitch joins a chain (locally or mirrored from the host).</summary>
        internal static event Action<HitchLink> LinkAdded;

        /// <summary>Raised just before a hitch leaves a chain.</summary>
        internal static event Action<HitchLink> LinkRemoved;

        /// <summary>Raised after a hitch's wanted spacing changes.</summary>
        internal static event Action<HitchLink> LinkSpacingChanged;

        /// <summary>Every live hitch (read-only view).</summary>
        internal static IReadOnlyList<HitchLink> Links => LinkList;

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // The flag is set before subscribing, and repeated calls return above, so
            // OnObjectRemoved is attached only once.
            _initialized = true;
            HitchableRegistry.Removed += OnObjectRemoved;
        }

        /// <summary>All kinds of objects this mod can hitch.</summary>
        internal static bool IsSupportedKind(HitchableKind kind)
        {
            return kind == HitchableKind.LargeCart
                || kind == HitchableKind.PocketCart
                || kind == HitchableKind.Scout
                || kind == HitchableKind.Hauler;
        }

        /// <summary>Human wording for why an object cannot be hitched, or null if it
        /// can.</summary>
        internal static string WhyNotHitchable(HitchableObject obj)
        {
            // IsAlive is tested first so later checks never touch the components of a destroyed
            // object.
            if (!obj.IsAlive)
            {
                return "it no longer exists";
            }

            // This is tested before IsSupportedKind only to give more specific wording.
            // UnknownVehicle is not a supported kind.
            if (obj.Kind == HitchableKind.UnknownVehicle)
            {
                return "it is a vehicle this mod does not recognise as a Scout or Hauler";
            }

            if (!IsSupportedKind(obj.Kind))
            {
                return $"objects of type {obj.Kind} are not supported";
            }

            if (obj.IsStowed)
            {
                return "it is in (or moving in/out of) an inventory";
            }

            if (obj.Rigidbody == null)
            {
                return "it has no Rigidbody";
            }

            // Source.gameObject is read only after the earlier checks have passed.
            if (!obj.Source.gameObject.activeInHierarchy)
            {
                return "it is inactive";
            }

            if (Stacking.StackerManager.IsUpper(obj))
            {
                return "it is stacked on another cart";
            }

            if (obj.IsVehicle && ArenaRace.instance != null)
            {
                return "vehicles cannot be hitched during an arena race";
            }

            return null;
        }

        internal static bool IsSupported(HitchableObject obj)
        {
            return WhyNotHitchable(obj) == null;
        }

        /// <summary>Returns the link occupying a specific end of an object, or null.</summary>
        internal static HitchLink GetLink(HitchableObject obj, HitchEnd end)
        {
            for (int i = 0; i < LinkList.Count; i++)
            {
                if (LinkList[i].UsesEnd(obj, end))
                {
                    return LinkList[i];
                }
            }

            return null;
        }

        /// <summary>True if the object currently has at least one hitch.</summary>
        internal static bool HasLinks(HitchableObject obj)
        {
            for (int i = 0; i < LinkList.Count; i++)
            {
                if (LinkList[i].Involves(obj))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fills <paramref name="result"/> with every object connected (directly or
        /// indirectly) to <paramref name="start"/> — the object's whole hitch chain,
        /// including <paramref name="start"/> itself. Results are in discovery order.
        /// </summary>
        internal static void CollectChain(HitchableObject start, List<HitchableObject> result)
        {
            result.Clear();
            result.Add(start);

            // The list grows while it is walked, so this has to be an index loop: a foreach would
            // throw on modification. Contains stops revisits, so the walk always terminates. Cost
            // is roughly objects × links.
            for (int i = 0; i < result.Count; i++)
            {
                HitchableObject current = result[i];
                for (int j = 0; j < LinkList.Count; j++)
                {
                    HitchLink link = LinkList[j];
                    if (!link.Involves(current))
                    {
                        continue;
                    }

                    HitchableObject other = link.Other(current);
                    if (!result.Contains(other))
                    {
                        result.Add(other);
                    }
                }
            }
        }

        /// <summary>True if the two objects are already part of the same hitch chain.</summary>
        internal static bool AreInSameChain(HitchableObject a, HitchableObject b)
        {
            CollectChain(a, ChainBuffer);
            return ChainBuffer.Contains(b);
        }

        /// <summary>
        /// Validates a prospective hitch without creating anything.
        /// <paramref name="reason"/> is filled with player-facing wording when false.
        /// </summary>
        internal static bool CanConnect(HitchableObject a, HitchEnd endA,
 HitchableObject b, HitchEnd endB, out string reason)
        {
            if (ReferenceEquals(a, b))
            {
                reason = "an object cannot be hitched to itself";
                return false;
            }

            string problemA = WhyNotHitchable(a);
            if (problemA != null)
            {
                reason = $"{a.Kind} '{a.ObjectName}' cannot be hitched: {problemA}";
                return false;
            }

            string problemB = WhyNotHitchable(b);
            if (problemB != null)
            {
                reason = $"{b.Kind} '{b.ObjectName}' cannot be hitched: {problemB}";
                return false;
            }

            // This rejects both duplicates and loops, so no two objects are ever joined by more
            // than one path.
            if (AreInSameChain(a, b))
            {
                reason = $"'{a.ObjectName}' and '{b.ObjectName}' are already part of the same chain " +
                         "(duplicate or circular hitch)";
                return false;
            }

            if (GetLink(a, endA) != null)
            {
                reason = $"the {endA} end of '{a.ObjectName}' already has a hitch";
                return false;
            }

            if (GetLink(b, endB) != null)
            {
                reason = $"the {endB} end of '{b.ObjectName}' already has a hitch";
                return false;
            }

            // On success reason is an empty string, never null.
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Attempts to hitch A's given end to B's given end. Returns the created
        /// link, or null if the hitch could not be made.
        /// </summary>
        internal static HitchLink TryConnect(HitchableObject a, HitchEnd endA,
            HitchableObject b, HitchEnd endB)
        {
            if (!CanConnect(a, endA, b, endB, out string reason))
            {
                UniversalCartHitch.Logger.LogInfo("Hitch refused: " + reason + ".");
                return null;
            }

            try
            {
                HitchLink link = HitchLink.Create(a, endA, b, endB, false, null);
                // A null from Create counts as a refusal and is not logged here.
                if (link == null)
                {
                    return null;
                }

                // The id is assigned only after Create succeeds, so failed attempts consume no id.
                // The first hitch gets 1.
                link.Id = _nextId++;

                LinkList.Add(link);
                UniversalCartHitch.Logger.LogInfo($"Hitch CONNECTED: {link.Describe()} | pivots {link.Separation:F2} m apart, reeling in | {LinkList.Count} hitch(es) active.");
                Notify(LinkAdded, link);

                return link;
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Hitch failed while creating the joint: {exception}");
                return null;
            }
        }

        /// <summary>
        /// Recreates, on a non-host client, a hitch the host built, using the
        /// host's id and spacing.
        /// </summary>
        internal static HitchLink AddReplica(int id, HitchableObject a, HitchEnd endA,
            HitchableObject b, HitchEnd endB, float spacing)
        {
            // A repeated host announcement for an id that already exists is ignored.
            if (FindById(id) != null)
            {
                return null;
            }

            // An end can carry at most one hitch. Trust our own record of existing
            // hitches over a possibly out-of-date host announcement.
            if (GetLink(a, endA) != null || GetLink(b, endB) != null)
            {
                return null;
            }

            try
            {
                HitchLink link = HitchLink.Create(a, endA, b, endB, true, spacing);
                if (link == null)
                {
                    return null;
                }

                // The host's id is used as is; _nextId is not advanced for replicas.
                link.Id = id;
                LinkList.Add(link);
                UniversalCartHitch.Logger.LogInfo($"Hitch CONNECTED (by host): {link.Describe()} | " +
 $"spacing {link.Spacing:F2} m | {LinkList.Count} hitch(es) active.");
                Notify(LinkAdded, link);

                return link;
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Could not mirror the host's hitch: {exception}");
                return null;
            }
        }

        /// <summary>Finds a live link by id, or null.</summary>
        internal static HitchLink FindById(int id)
        {
            for (int i = 0; i < LinkList.Count; i++)
            {
                if (LinkList[i].Id == id)
                {
                    return LinkList[i];
                }
            }

            return null;
        }

        /// <summary>Destroys every hitch.</summary>
        internal static void ClearAll(string reason)
        {
            // Backward iteration is needed because each Disconnect removes its link from LinkList.
            for (int i = LinkList.Count - 1; i >= 0; i--)
            {
                Disconnect(LinkList[i], reason, true);
            }
        }

        /// <summary>
        /// Destroys a single hitch and returns its objects to normal.
        /// Automatic removal (range broken, object deleted) logs as a warning;
        /// ordinary player disconnects log as info.
        /// </summary>
        internal static void Disconnect(HitchLink link, string reason, bool automatic = false)
        {
            // A false Remove makes Disconnect idempotent: a second call for the same link neither
            // releases nor raises LinkRemoved again.
            if (!LinkList.Remove(link))
            {
                return;
            }

            // The link leaves LinkList before Destroy. Even if Destroy throws, the link is already
            // gone and its ends still get released below.
            try
            {
                link.Destroy();
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Error while destroying a hitch joint: {exception}");
            }

            // Only release an end if no other hitch is still using it.
            if (!HasLinks(link.A))
            {
                TowingPhysics.Release(link.A);
            }

            if (!HasLinks(link.B))
            {
                TowingPhysics.Release(link.B);
            }

            // Listeners run after the link is out of LinkList and its ends may already be
            // released.
            Notify(LinkRemoved, link);

            string message = $"Hitch DISCONNECTED: {link.Describe()} | reason: {reason} | {LinkList.Count} hitch(es) active.";

            if (automatic)
            {
                UniversalCartHitch.Logger.LogWarning(message);
            }
            else
            {
                UniversalCartHitch.Logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Changes how far apart a hitch is wanted to hold its two objects and
        /// returns the spacing now in effect.
        /// </summary>
        internal static float SetSpacing(HitchLink link, float spacing)
        {
            // A link that is no longer live is left unchanged and its current target is returned.
            if (!LinkList.Contains(link))
            {
                return link.TargetSpacing;
            }

            float before = link.TargetSpacing;
            link.SetTargetSpacing(spacing);
            // The comparison uses the value read back after SetTargetSpacing, not the requested
            // one. LinkSpacingChanged fires only if that value actually moved.
            if (!Mathf.Approximately(before, link.TargetSpacing))
            {
                UniversalCartHitch.Logger.LogDebug($"Hitch spacing: {link.Describe()} set to " +
                    $"{link.TargetSpacing:F2} m (was {before:F2} m).");
                Notify(LinkSpacingChanged, link);
            }

            return link.TargetSpacing;
        }

        /// <summary>Disconnects every hitch on an object (used when it is deleted or otherwise gone).</summary>
        internal static int DisconnectAll(HitchableObject obj, string reason, bool automatic = false)
        {
            int count = 0;

            // Backward for the same reason: Disconnect shrinks LinkList under the loop.
            for (int i = LinkList.Count - 1; i >= 0; i--)
            {
                HitchLink link = LinkList[i];
                if (!link.Involves(obj))
                {
                    continue;
                }

                Disconnect(link, reason, automatic);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Physics/safety pass, run once per FixedUpdate. Only the host or the solo
        /// player simulates this.
        /// </summary>
        internal static void FixedTick()
        {
            // A cheap early exit before the network role query.
            if (LinkList.Count == 0)
            {
                return;
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            float deltaTime = Time.fixedDeltaTime;

            // This walks backward because Disconnect removes entry i. That shifts only later
            // entries, which have already been visited.
            for (int i = LinkList.Count - 1; i >= 0; i--)
            {
                HitchLink link = LinkList[i];

                try
                {
                    // The safety check runs before Tick, so a pair that is gone, stowed or
                    // non-finite never gets forces applied.
                    string problem = FindProblem(link);

                    if (problem != null)
                    {
                        Disconnect(link, problem, true);
                        continue;
                    }

                    link.Tick(deltaTime);
                }
                catch (Exception exception)
                {
                    UniversalCartHitch.Logger.LogError($"Physics error in hitch {link.Describe()}: {exception}");
                    Disconnect(link, "physics error (see above)", true);
                }
            }

            // Every link may have been released above, and then there is nothing to tow.
            if (LinkList.Count == 0)
            {
                return;
            }

            try
            {
                TowingPhysics.FixedTick(LinkList);
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Physics error in towing forces: {exception}");
            }
        }

        /// <summary>Returns why a hitch is no longer safe to keep, or null if it is fine.</summary>
        private static string FindProblem(HitchLink link)
        {
            if (!link.A.IsAlive || !link.B.IsAlive)
            {
                return "one of the objects no longer exists";
            }

            if (link.A.IsStowed)
            {
                return $"'{link.A.ObjectName}' was put into an inventory";
            }

            if (link.B.IsStowed)
            {
                return $"'{link.B.ObjectName}' was put into an inventory";
            }

            Rigidbody rigidbodyA = link.A.Rigidbody;
            Rigidbody rigidbodyB = link.B.Rigidbody;
            if (rigidbodyA == null || rigidbodyB == null)
            {
                return "one of the objects lost its Rigidbody";
            }

            // This check only runs on the host or in single player, so any link flagged as a
            // replica is released there.
            if (link.IsReplica)
            {
                return "it was only a copy of another host's hitch";
            }

            if (link.Joint == null)
            {
                return "the joint was destroyed by the game or the physics engine";
            }

            // NaN means the physics broke down. Never re-apply forces to a broken pair.
            if (!IsFinite(rigidbodyA.position) || !IsFinite(rigidbodyB.position)
                || !IsFinite(rigidbodyA.linearVelocity) || !IsFinite(rigidbodyB.linearVelocity))
            {
                return "invalid (NaN/infinite) physics values detected";
            }

            // The limit is never below ConnectRange + HitchGap + 0.5. For example, BreakDistance
            // 2, ConnectRange 1.5 and HitchGap 0.3 give max(2, 2.3) = 2.3 m.
            float allowedDistance = Mathf.Max(PluginConfig.BreakDistance.Value, PluginConfig.ConnectRange.Value
 + PluginConfig.HitchGap.Value + 0.5f);

            float relativeSpeed = (rigidbodyA.linearVelocity - rigidbodyB.linearVelocity).magnitude;
            if (relativeSpeed > MaxRelativeSpeed)
            {
                return $"safety release, the two objects were moving {relativeSpeed:F1} m/s relative to each other";
            }

            float separation = link.Separation;
            if (separation > allowedDistance)
            {
                return $"safety release, hitch pivots were {separation:F2} m apart " +
                       $"(limit {allowedDistance:F2} m)";
            }

            return null;
        }

        /// <summary>
        /// Listener exceptions are logged and swallowed, so a faulty listener cannot abort a
        /// connect or disconnect halfway.
        /// </summary>
        private static void Notify(Action<HitchLink> handlers, HitchLink link)
        {
            try
            {
                handlers?.Invoke(link);
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Error in a hitch event listener: {exception}");
            }
        }

        private static bool IsFinite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Links are disconnected first so Release still finds the object in the towing sets.
        /// Cached geometry and towing state are dropped afterwards.
        /// </summary>
        private static void OnObjectRemoved(HitchableObject obj)
        {
            DisconnectAll(obj, $"'{obj.ObjectName}' was removed from the game", true);
            HitchGeometry.Forget(obj);
            TowingPhysics.Forget(obj);
        }
    }
}
