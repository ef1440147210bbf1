/*
 * Manages stackers installed on carts and moves a second cart of the same kind onto a lower cart,
 * along with it, and off it again. The host owns the mount list. It notices a cart let go of
 * inside a free stacker's loading zone and steps each mount through Empty, Loading, Locked and
 * Unloading. FixedTick runs the load and unload transits, and AfterCartStep holds a locked stack
 * together after each cart's own physics step. Collisions between the two carts are off while they
 * are stacked and come back only once their boxes separate. Clients rebuild replica mounts from
 * the host's Snapshot through ApplyRemoteState, and Changed fires whenever the list or a mount's
 * state changes.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// Installs Cart Stackers and stacks carts with them.
    ///
    /// A cart set down on a cart with a stacker is lifted over it, locked onto its seat
    /// and carried along. On release it is set down beside the lower cart again. The host
    /// runs the stacks and clients follow its state.
    /// </summary>
    internal static class StackerManager
    {
        /// <summary>
        /// Transit tuning shared by TickLoading, TickUnloading and Drive. A load or unload gives up
        /// after 5 s and moves at up to 2.2 m/s. It counts as arrived within 0.04 m and, where
        /// rotation is checked, within 3 degrees.
        /// </summary>
        private const float TransitTimeout = 5f;
        private const float TransitSpeed = 2.2f;
        private const float ArriveDistance = 0.04f;
        private const float ArriveAngle = 3f;
        /// <summary>
        /// Caps that LimitSpeed applies to both carts of a locked stack. Above a joint force of
        /// 400, strain is logged even when nothing needs clamping.
        /// </summary>
        private const float MaxStackSpeed = 8f;
        private const float MaxStackSpin = 8f;
        private const float StrainLogForce = 400f;
        /// <summary>
        /// TickLocked pulls the upper cart toward its seat at 20 times the offset. The pull is
        /// capped at 5 m/s on a free path and 1.5 m/s on a blocked one. 1 m/s is the speed left to
        /// a cart let go because a player got into the lower cart.
        /// </summary>
        private const float FollowGain = 20f;
        private const float MaxCorrectionSpeed = 1.5f;
        private const float MaxPushOutSpeed = 1f;
        private const float MaxFreeCorrectionSpeed = 5f;
        /// <summary>
        /// Degrees per second at which AfterCartStep turns a cart being lifted toward its seat
        /// rotation.
        /// </summary>
        private const float TurnSpeed = 180f;
        /// <summary>
        /// Within 0.06 m of the seat, the upper cart is not swept for obstacles. Beyond that, a
        /// blocked path pulls the lower cart back at 6 m/s per metre past the deadband, capped at 2
        /// m/s.
        /// </summary>
        private const float SeatDeadband = 0.06f;
        private const float PullBackGain = 6f;
        private const float MaxPullBackSpeed = 2f;
        /// <summary>
        /// A locked upper cart that stays more than 1.2 m from its seat for more than 1.5 s in a
        /// row is dropped.
        /// </summary>
        private const float UnrecoverableError = 1.2f;
        private const float UnrecoverableTime = 1.5f;

        /// <summary>
        /// Holds host-owned mounts and replicas alike. Loops that may remove entries walk it
        /// backwards by index.
        /// </summary>
        private static readonly List<StackerMount> MountList = new List<StackerMount>();
        internal static IReadOnlyList<StackerMount> Mounts => MountList;

        /// <summary>
        /// Raised after installs, removals and phase changes, and after remote state updates that
        /// actually changed something.
        /// </summary>
        internal static event Action Changed;

        /// <summary>
        /// Carts that were held at the last scan in WatchForReleasedCarts. A cart in here that is
        /// no longer held has just been released.
        /// </summary>
        private static readonly HashSet<HitchableObject> GrabbedLast = new HashSet<HitchableObject>();
        /// <summary>
        /// Reused list of carts found released in one scan, so loading starts only after the
        /// registry walk is finished.
        /// </summary>
        private static readonly List<HitchableObject> Scratch = new List<HitchableObject>();
        /// <summary>
        /// Shared hit buffer for SeatIsClear and HasRoomToUnload. An overlap query fills at most 32
        /// entries, and any further hits are not seen.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// Collider pairs that still ignore each other after a stack ended. TickPending switches
        /// them back on once the carts are apart.
        /// </summary>
        private static readonly List<PendingRestore> Pending = new List<PendingRestore>();

        private static bool _initialized;
        /// <summary>
        /// Layer masks built on first use; a value of zero means not built yet.
        /// </summary>
        private static int _roomMask;
        private static int _cargoMask;
        /// <summary>
        /// Earliest times at which the next strain warning and the next obstacle debug line may be
        /// written. This limits them to one per 0.5 s and one per second.
        /// </summary>
        private static float _nextStrainLog;
        private static float _nextObstacleLog;
        /// <summary>
        /// Next id handed out by Install. Ids let ApplyRemoteState match the host's mounts to
        /// replicas on clients.
        /// </summary>
        private static int _nextId = 1;

        // Heights above a player's feet that are tested, from boots to head.
        private static readonly float[] PlayerHeights = { 0.1f, 0.5f, 0.9f, 1.3f, 1.6f };

        private const float PlayerRadius = 0.25f;

        // How long a player may stay in the lower cart before the upper cart is let go.
        private const float OccupiedLetGoTime = 0.3f;

        /// <summary>
        /// A deferred collision restore. It holds both carts, a copy of the ignored pairs (the
        /// mount's own list is cleared at release) and the time the stack ended, for TickPending's
        /// 30 s limit.
        /// </summary>
        private sealed class PendingRestore
        {
            internal HitchableObject Lower;
            internal HitchableObject Upper;
            internal List<(Collider, Collider)> Pairs;
            internal float Since;
        }

        internal static void Initialize()
        {
            // Ensures OnObjectRemoved is subscribed to the registry once, however many times
            // Initialize is called.
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            HitchableRegistry.Removed += OnObjectRemoved;
        }

        internal static StackerMount GetMountOn(HitchableObject cart)
        {
            // Linear search that returns the first mount installed on this cart, or null.
            foreach (StackerMount m in MountList)
            {
                if (m.Cart == cart)
                {
                    return m;
                }
            }
            return null;
        }

        internal static StackerMount GetMountCarrying(HitchableObject upper)
        {
            // Matches on Upper in any phase, so a cart still being lifted or set down also counts
            // as carried.
            foreach (StackerMount m in MountList)
            {
                if (m.Upper == upper)
                {
                    return m;
                }
            }
            return null;
        }

        internal static StackerMount FindById(int id)
        {
            // Looks up a mount by the id shared between host and clients; returns null when
            // nothing matches.
            foreach (StackerMount m in MountList)
            {
                if (m.Id == id)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>True for a cart currently carried by a stacker.</summary>
        internal static bool IsUpper(HitchableObject obj)
        {
            return MountList.Count > 0 && GetMountCarrying(obj) != null;
        }

        internal static bool IsUpper(PhysGrabObject grabObject)
        {
            // Matches by grab object rather than by registry entry, for callers that only hold the
            // PhysGrabObject.
            foreach (StackerMount m in MountList)
            {
                if (m.Upper != null && m.Upper.PhysGrabObject == grabObject)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True for a cart that is on, or carrying, another cart.</summary>
        internal static bool IsInStack(HitchableObject obj)
        {
            if (MountList.Count == 0)
            {
                return false;
            }
            // A cart is in a stack when some mount carries it, or when its own mount has an upper
            // cart in any phase.
            if (GetMountCarrying(obj) != null)
            {
                return true;
            }
            StackerMount carrier = GetMountOn(obj);
            return carrier != null && carrier.Upper != null;
        }

        // ---- installing ----------------------------------------------------

        internal static string WhyCannotInstall(HitchableObject cart)
        {
            // Returns the first problem found, as text for the player, or null when a stacker may
            // go on the cart; Install reads null as allowed.
            if (!cart.IsAlive)
            {
                return "that cart no longer exists";
            }
            if (!StackerGeometry.IsStackableKind(cart.Kind))
            {
                return "only C.A.R.T.s can carry a stacker";
            }
            if (SemiFunc.RunIsShop())
            {
                return "it cannot be installed in the shop";
            }
            if (cart.IsStowed)
            {
                return "that cart is in an inventory";
            }
            if (GetMountOn(cart) != null)
            {
                return "that cart already has a stacker";
            }
            if (GetMountCarrying(cart) != null)
            {
                return "that cart is stacked on another cart";
            }
            if (!StackerGeometry.TryGetBody(cart, out _))
            {
                return "that cart could not be measured";
            }
            return null;
        }

        internal static string WhyCannotStack(StackerMount mount, HitchableObject candidate)
        {
            // Checks run in a fixed order and the first failure is returned; null means the
            // candidate may be loaded. FindLoadTarget skips every mount for which this returns
            // text.
            if (mount.Phase != StackPhase.Empty || mount.Upper != null)
            {
                return "the stacker is already in use";
            }
            if (!candidate.IsAlive || !mount.Cart.IsAlive)
            {
                return "a cart no longer exists";
            }
            if (candidate == mount.Cart)
            {
                return "a cart cannot be stacked on itself";
            }
            // The kind match is checked before the stackable-kind check, so two carts of different
            // kinds report the type mismatch.
            if (candidate.Kind != mount.Cart.Kind)
            {
                return "only carts of the same type can be stacked";
            }
            if (!StackerGeometry.IsStackableKind(candidate.Kind))
            {
                return "only C.A.R.T.s can be stacked";
            }
            if (candidate.IsStowed || mount.Cart.IsStowed)
            {
                return "a cart is in an inventory";
            }
            // An upper cart may not carry its own stacker, and a cart carried by a stacker cannot
            // take one (WhyCannotInstall), so stacks stay one level deep.
            if (GetMountOn(candidate) != null)
            {
                return "a cart with its own stacker cannot go on top";
            }
            if (GetMountCarrying(candidate) != null)
            {
                return "that cart is already stacked";
            }
            if (HitchManager.HasLinks(candidate))
            {
                return "unhitch the cart before stacking it";
            }
            return null;
        }

        /// <summary>Host only: puts a stacker on a cart. The item is not taken; it stays in the world.</summary>
        internal static StackerMount Install(HitchableObject cart, int side, PhysGrabObject item, out string reason)
        {
            // Reason is set only when the install fails. On success the new mount is returned and
            // reason stays empty.
            reason = string.Empty;
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                reason = "only the host can do that";
                return null;
            }
            string why = WhyCannotInstall(cart);
            if (why != null)
            {
                reason = why;
                return null;
            }
            // The item must have a CartStackerItem component. It stays where it is, and Update
            // keeps it deactivated for as long as the mount exists.
            if (item == null || item.GetComponent<CartStackerItem>() == null)
            {
                reason = "that is not a Cart Stacker";
                return null;
            }
            // One item backs at most one mount.
            foreach (StackerMount existing in MountList)
            {
                if (existing.Item == item)
                {
                    reason = "that Cart Stacker is already installed";
                    return null;
                }
            }

            // An item without a PhotonView is recorded as view 0, which FindItem treats as no
            // item.
            int itemViewId = item.photonView != null ? item.photonView.ViewID : 0;
            StackerMount mount = new StackerMount(_nextId++, cart, side, itemViewId, item, false);
            // Seeded here so GiveItemBack and the removal log have a position even if the cart
            // disappears before the next Update.
            mount.LastCartPosition = cart.Transform.position;
            MountList.Add(mount);
            UniversalCartHitch.Logger.LogInfo($"Stacker INSTALLED on {Describe(cart)} ({(mount.Side > 0 ? "right" : "left")} side) | "
                         + $"{MountList.Count} stacker(s) installed.");
            Changed?.Invoke();
            return mount;
        }

        internal static bool Uninstall(StackerMount mount, out string reason)
        {
            reason = string.Empty;
            // A replica cannot be removed locally; it goes away only when the host's state stops
            // listing it.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || mount.IsReplica)
            {
                reason = "only the host can do that";
                return false;
            }
            if (mount.Phase != StackPhase.Empty || mount.Upper != null)
            {
                reason = "release the stacked cart first";
                return false;
            }
            // Removal places the item back beside the cart.
            RemoveMount(mount, "removed by a player", giveItemBack: true);
            return true;
        }

        // ---- releasing a stacked cart -------------------------------------

        /// <summary>
        /// Host only: starts setting the stacked cart down beside the lower cart, on the
        /// side away from the stacker if there is room there, otherwise on the stacker's side.
        /// </summary>
        internal static bool Release(StackerMount mount, out string reason)
        {
            reason = string.Empty;
            if (!SemiFunc.IsMasterClientOrSingleplayer() || mount.IsReplica)
            {
                reason = "only the host can do that";
                return false;
            }
            HitchableObject upper = mount.Upper;
            // Only a locked stack can be released. A mount that is loading or unloading reports
            // that it is busy.
            if (mount.Phase != StackPhase.Locked || upper == null)
            {
                reason = mount.Phase == StackPhase.Empty ? "nothing is stacked here" : "the stacker is busy";
                return false;
            }
            Rigidbody cartBody = mount.Cart.Rigidbody;
            if (cartBody == null || upper.Rigidbody == null)
            {
                reason = "a cart no longer exists";
                return false;
            }
            // The lower cart's speed must not exceed the configured release limit.
            if (cartBody.linearVelocity.magnitude > PluginConfig.StackerReleaseMaxSpeed.Value)
            {
                reason = "stop the cart before releasing";
                return false;
            }

            // Side stays 0 unless a box test finds room, and the side opposite the stacker is
            // tried first. For example, with the stacker on the right (Side 1), the cart goes left
            // if clear, otherwise right.
            int side = 0;
            if (HasRoomToUnload(mount, upper, -mount.Side))
            {
                side = -mount.Side;
            }
            else if (HasRoomToUnload(mount, upper, mount.Side))
            {
                side = mount.Side;
            }
            if (side == 0)
            {
                reason = "no room to set the cart down";
                return false;
            }

            // HoldUpperBody's settings are undone before the move, but gravity stays off so Drive
            // alone moves the cart. FreeUpper restores gravity from UpperHadGravity when
            // TickUnloading finishes.
            DestroyJoint(mount);
            RestoreUpperBody(mount);
            upper.Rigidbody.useGravity = false;
            mount.UnloadSide = side;
            mount.Phase = StackPhase.Unloading;
            // Waypoint 0 is the sideways slide; TickUnloading switches to 1 for the descent.
            mount.Waypoint = 0;
            mount.PhaseStarted = Time.time;
            UniversalCartHitch.Logger.LogInfo($"Stack RELEASING: {Describe(upper)} is being set down beside {Describe(mount.Cart)}.");
            Changed?.Invoke();
            return true;
        }

        // ---- applying the host's state ------------------------------------

        internal static int ApplyRemoteState(List<StackerState> states)
        {
            // Returns how many view ids in the states could not be found locally. A non-zero count
            // tells the caller that some of the host's state is not reflected yet.
            int unresolved = 0;
            bool changed = false;

            // Stackers the host no longer reports are removed.
            for (int i = MountList.Count - 1; i >= 0; i--)
            {
                // A mount survives only if some state has the same id, cart view and side. A
                // mismatch in any of them removes it, and the loop below then builds it again from
                // the state as a new replica.
                StackerMount mount = MountList[i];
                bool found = false;
                foreach (StackerState state in states)
                {
                    if (state.Id == mount.Id && state.CartView == mount.Cart.ViewId && state.Side == mount.Side)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    MountList.RemoveAt(i);
                    changed = true;
                }
            }

            foreach (StackerState state in states)
            {
                StackerMount mount = FindById(state.Id);
                if (mount == null)
                {
                    // A state whose cart is not known here yet is skipped and counted as
                    // unresolved; no replica is made for it.
                    if (!HitchableRegistry.TryGetByViewId(state.CartView, out HitchableObject cart) || cart == null)
                    {
                        unresolved++;
                        continue;
                    }
                    // Mounts built from host state are replicas, so FixedTick, AfterCartStep and
                    // the host-side removal paths leave them alone.
                    mount = new StackerMount(state.Id, cart, state.Side, state.ItemView, FindItem(state.ItemView), true);
                    MountList.Add(mount);
                    changed = true;
                }

                HitchableObject upper = null;
                // UpperView 0 means the stacker is empty. An upper view that cannot be found
                // leaves Upper null on this client but still counts as unresolved.
                if (state.UpperView != 0)
                {
                    if (!HitchableRegistry.TryGetByViewId(state.UpperView, out upper) || upper == null)
                    {
                        unresolved++;
                    }
                }
                // After creation, only Upper and Phase follow the host; the stack's physics does
                // not run on clients.
                if (mount.Upper != upper || mount.Phase != state.Phase)
                {
                    mount.Upper = upper;
                    mount.Phase = state.Phase;
                    changed = true;
                }
            }

            if (changed)
            {
                Changed?.Invoke();
            }
            return unresolved;
        }

        internal static void ClearAll(string reason)
        {
            // With no mounts and no deferred restores there is nothing to clear, and Changed is
            // not raised.
            if (MountList.Count == 0 && Pending.Count == 0)
            {
                return;
            }
            // Host-owned stacks let go with collisions restored at once, since no later step will
            // restore them. Replicas are simply dropped with the list.
            for (int i = MountList.Count - 1; i >= 0; i--)
            {
                StackerMount mount = MountList[i];
                if (!mount.IsReplica)
                {
                    FreeUpper(mount, restoreCollisionsNow: true);
                }
            }
            // Deferred restores are flushed now for the same reason.
            foreach (PendingRestore pending in Pending)
            {
                SetIgnored(pending.Pairs, false);
            }
            Pending.Clear();
            MountList.Clear();
            // Grab history is cleared so it does not carry over into what follows.
            GrabbedLast.Clear();
            UniversalCartHitch.Logger.LogInfo($"Stackers cleared: {reason}.");
            Changed?.Invoke();
        }

        /// <summary>Called when a level ends: logs what was installed and clears every stacker.</summary>
        internal static void OnLevelEnding()
        {
            // Counts only host-owned mounts; replicas on a client are left out.
            int installed = 0;
            int loaded = 0;
            foreach (StackerMount mount in MountList)
            {
                if (mount.IsReplica)
                {
                    continue;
                }
                installed++;
                if (mount.Upper != null)
                {
                    loaded++;
                }
            }
            UniversalCartHitch.Logger.LogInfo($"Cart Stacker persistence: LEVEL ENDING. {installed} stacker(s) installed "
                         + $"({loaded} holding a cart); team owns {StackerItemRegistration.OwnedCount()}. "
                         + "Installed stackers return as items in the truck next level.");
            ClearAll("the level is ending");
        }

        internal static List<StackerState> Snapshot()
        {
            List<StackerState> result = new List<StackerState>(MountList.Count);
            foreach (StackerMount mount in MountList)
            {
                // UpperView is 0 for an empty mount, which ApplyRemoteState reads as no upper
                // cart.
                result.Add(new StackerState
                {
                    Id = mount.Id,
                    CartView = mount.Cart.ViewId,
                    Side = mount.Side,
                    ItemView = mount.ItemViewId,
                    UpperView = mount.Upper != null ? mount.Upper.ViewId : 0,
                    Phase = mount.Phase
                });
            }
            return result;
        }

        // ---- per-frame tick -----------------------------------------------

        /// <summary>
        /// Runs every frame. Keeps installed stacker items switched off so they cannot be
        /// picked up, and on the host makes anyone holding one let go.
        /// </summary>
        internal static void Update()
        {
            // With no mounts there is no item to keep deactivated.
            if (MountList.Count == 0)
            {
                return;
            }

            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            foreach (StackerMount mount in MountList)
            {
                if (mount.Cart.IsAlive)
                {
                    // Cached every frame while the cart exists, for GiveItemBack and the removal
                    // log after it is gone.
                    mount.LastCartPosition = mount.Cart.Transform.position;
                }

                // The item is looked up lazily from its view id, for example on a replica whose
                // item was not found when it was created. A mount whose item still cannot be found
                // is skipped this frame.
                PhysGrabObject item = mount.Item;
                if (item == null)
                {
                    item = FindItem(mount.ItemViewId);
                    mount.Item = item;
                    if (item == null)
                    {
                        continue;
                    }
                }

                // The deactivation lasts 0.5 s and is renewed every frame, so it holds only while
                // the mount stays in the list.
                item.OverrideDeactivate(0.5f);
                if (host)
                {
                    ReleaseGrabbers(mount, item);
                }
            }
        }

        /// <summary>
        /// Asks each player holding a stacker item to let go of it. The request is made
        /// once per grab; players who already let go are forgotten.
        /// </summary>
        private static void ReleaseGrabbers(StackerMount mount, PhysGrabObject item)
        {
            // Grabbers who let go, or were destroyed, are removed from the requested list first,
            // so a player who grabs the item again is asked once more.
            List<PhysGrabber> players = item.playerGrabbing;
            List<PhysGrabber> requested = mount.ReleaseRequested;

            for (int i = requested.Count - 1; i >= 0; i--)
            {
                if (requested[i] == null || !players.Contains(requested[i]))
                {
                    requested.RemoveAt(i);
                }
            }
            if (players.Count == 0)
            {
                return;
            }

            // -1 is passed when the item has no PhotonView.
            int itemView = item.photonView != null ? item.photonView.ViewID : -1;
            // A copy is iterated, so changes to playerGrabbing during the release calls cannot
            // disturb the loop.
            foreach (PhysGrabber player in players.ToArray())
            {
                if (player == null || requested.Contains(player))
                {
                    continue;
                }
                requested.Add(player);
                player.OverrideGrabRelease(itemView, 0.5f);
            }
        }

        /// <summary>Runs once per physics step on the host.</summary>
        internal static void FixedTick()
        {
            // Cheap exit before the host check when there is nothing to tick.
            if (MountList.Count == 0 && Pending.Count == 0)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            // Any exception is logged here instead of leaving the physics step.
            try
            {
                bool anyEmpty = false;
                // Walked backwards because RemoveMount takes the current mount out of MountList.
                for (int i = MountList.Count - 1; i >= 0; i--)
                {
                    StackerMount mount = MountList[i];
                    if (mount.IsReplica)
                    {
                        continue;
                    }

                    // A mount whose cart is gone is removed, and its item is placed where the cart
                    // last was.
                    if (!mount.Cart.IsAlive)
                    {
                        RemoveMount(mount, "its cart was removed from the game", giveItemBack: true);
                        continue;
                    }

                    if (mount.Upper != null && !mount.Upper.IsAlive)
                    {
                        DropUpper(mount, "the upper cart was removed from the game");
                    }

                    // A cart that goes into an inventory loses its stacker; a stacked cart
                    // is let go first.
                    if (mount.Cart.IsStowed)
                    {
                        if (mount.Upper != null)
                        {
                            DropUpper(mount, "the lower cart went into an inventory");
                        }
                        RemoveMount(mount, "its cart went into an inventory", giveItemBack: true);
                        continue;
                    }
                    if (mount.Upper != null && mount.Upper.IsStowed)
                    {
                        DropUpper(mount, "the upper cart went into an inventory");
                    }

                    // DropUpper sets the phase to Empty, so a mount that lost its upper cart above
                    // counts as free in this same step.
                    switch (mount.Phase)
                    {
                        case StackPhase.Empty:
                            anyEmpty = true;
                            break;

                        case StackPhase.Loading:
                            TickLoading(mount);
                            break;

                        case StackPhase.Unloading:
                            TickUnloading(mount);
                            break;

                        case StackPhase.Locked:
                            // Handled per cart in AfterCartStep.
                            break;
                    }

                    // Re-applied every step while an upper cart is present, so colliders that
                    // became active since are ignored too.
                    if (mount.Upper != null)
                    {
                        IgnoreCollisions(mount);
                    }
                }

                // Release detection runs only while some stacker is free. Otherwise the grab
                // history is emptied, so a later scan starts from what is held then rather than
                // from stale entries.
                if (anyEmpty)
                {
                    WatchForReleasedCarts();
                }
                else
                {
                    GrabbedLast.Clear();
                }

                // Deferred collision restores are checked on every host step, even when no mount
                // is left.
                TickPending();
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError($"Error in the Cart Stacker physics step: {ex}");
            }
        }

        /// <summary>
        /// Notices a cart that just stopped being held and, if it was set down where a
        /// free stacker can take it, starts loading it.
        /// </summary>
        private static void WatchForReleasedCarts()
        {
            // Only living carts of a stackable kind are tracked.
            IReadOnlyList<HitchableObject> all = HitchableRegistry.All;
            Scratch.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                HitchableObject obj = all[i];
                if (!obj.IsAlive || !StackerGeometry.IsStackableKind(obj.Kind))
                {
                    continue;
                }
                PhysGrabObject grabObject = obj.PhysGrabObject;
                // A cart enters GrabbedLast while it is held, and moves to Scratch on the first
                // scan that finds it no longer held.
                bool grabbed = grabObject != null && grabObject.grabbed;
                bool wasGrabbed = GrabbedLast.Contains(obj);
                if (grabbed)
                {
                    GrabbedLast.Add(obj);
                }
                else if (wasGrabbed)
                {
                    GrabbedLast.Remove(obj);
                    Scratch.Add(obj);
                }
            }

            // Each released cart is tried against all mounts. When it is refused, a player in the
            // way is reported in preference to cargo in the way.
            foreach (HitchableObject released in Scratch)
            {
                StackerMount target = FindLoadTarget(released, out bool blockedByCargo, out string playerInWay);
                if (target != null)
                {
                    BeginLoading(target, released);
                }
                else if (playerInWay != null)
                {
                    UniversalCartHitch.Logger.LogInfo($"Stack refused for {Describe(released)}: {playerInWay} is in or on the lower cart.");
                }
                else if (blockedByCargo)
                {
                    UniversalCartHitch.Logger.LogInfo($"Stack refused for {Describe(released)}: something in the lower cart is in the way.");
                }
            }
            Scratch.Clear();
        }

        /// <summary>
        /// The stacker a cart that was just put down should go on, if any: one that can
        /// take it, with the cart in its loading zone, no player in the way and a clear
        /// seat. Among several candidates, the nearest one wins.
        /// </summary>
        internal static StackerMount FindLoadTarget(HitchableObject candidate,
                                                    out bool blockedByCargo,
                                                    out string playerInWay)
        {
            // The out values keep the last rejection seen, even when another mount is chosen; the
            // caller reads them only when the result is null.
            blockedByCargo = false;
            playerInWay = null;
            StackerMount best = null;
            float bestDist = float.MaxValue;
            float range = PluginConfig.StackerSnapRange.Value;

            foreach (StackerMount mount in MountList)
            {
                // Mounts that cannot take this cart, or whose loading zone does not contain it
                // within the configured snap range, are passed over.
                if (WhyCannotStack(mount, candidate) != null
                    || !StackerGeometry.InLoadingZone(mount.Cart, candidate, range))
                {
                    continue;
                }

                string inWay = PlayerInStackSpace(mount, candidate);
                if (inWay != null)
                {
                    playerInWay = inWay;
                    continue;
                }
                if (!SeatIsClear(mount, candidate))
                {
                    blockedByCargo = true;
                    continue;
                }

                // Squared distance between cart positions is enough to rank candidates. For
                // example, 4 for a cart 2 m away beats 9 for one 3 m away.
                float d = (mount.Cart.Transform.position - candidate.Transform.position).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = mount;
                }
            }
            return best;
        }

        /// <summary>
        /// True when nothing but the two carts and what rides in the upper cart is in the
        /// seat. The check is a box the size of the upper cart, sitting exactly where it would sit.
        /// </summary>
        private static bool SeatIsClear(StackerMount mount, HitchableObject candidate)
        {
            // Passes null as the reversed flag. If the seat pose or the upper cart's full box
            // cannot be had, the seat counts as blocked.
            if (!StackerGeometry.TryGetSeatPose(mount.Cart, candidate, out Vector3 seat, out Quaternion rotation, null)
                || !StackerGeometry.TryGetFull(candidate, out Bounds local))
            {
                return false;
            }

            if (_cargoMask == 0)
            {
                _cargoMask = LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
            }
            Vector3 centre = seat + rotation * local.center;
            // The box is shrunk to 98 % so objects that only touch its faces count less readily.
            // Triggers are ignored.
            int count = Physics.OverlapBoxNonAlloc(centre, local.extents * 0.98f, Overlaps, rotation,
                _cargoMask, QueryTriggerInteraction.Ignore);

            PhysGrabObject ownLower = mount.Cart.PhysGrabObject;
            PhysGrabObject ownUpper = candidate.PhysGrabObject;
            PhysGrabCart ownCart = candidate.Cart;
            for (int i = 0; i < count; i++)
            {
                Collider collider = Overlaps[i];
                if (collider == null)
                {
                    continue;
                }
                // Colliders are traced to their grab object; those with none, and the two carts
                // themselves, are skipped.
                PhysGrabObject other = collider.GetComponentInParent<PhysGrabObject>();
                if (other == null || other == ownLower || other == ownUpper)
                {
                    continue;
                }
                // what rides in the upper cart moves with it; anything else is in the way
                if (ownCart == null || !ownCart.itemsInCart.Contains(other))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The name of a player inside or on the lower cart, or in the space the upper
        /// cart will take above it, or null. Checked from boots to head.
        /// </summary>
        internal static string PlayerInStackSpace(StackerMount mount, HitchableObject upper)
        {
            // If either cart cannot be measured, no player is reported, so this check then does
            // not stop a load.
            if (!StackerGeometry.TryGetFull(mount.Cart, out Bounds lowerLocal)
                || !StackerGeometry.TryGetFull(upper, out Bounds upperLocal))
            {
                return null;
            }

            // The lower cart, widened a little, from just below it to the top of the
            // stacked cart.
            Bounds space = new Bounds(lowerLocal.center, lowerLocal.size);
            // Bounds.Expand adds to the size, so the box grows by 0.25 m on each horizontal side.
            space.Expand(new Vector3(0.5f, 0f, 0.5f));
            // Height runs from 0.1 m below the lower cart to 0.2 m above where the upper cart's
            // top will be. For example, a lower cart from 0 to 1 m with a 1 m tall upper cart
            // gives a range of -0.1 to 2.2 m.
            space.SetMinMax(
                new Vector3(space.min.x, lowerLocal.min.y - 0.1f, space.min.z),
                new Vector3(space.max.x, lowerLocal.max.y + upperLocal.size.y + 0.2f, space.max.z));

            // The region is in the lower cart's local space, and FindPlayerIn moves each player
            // sample into that frame before testing.
            return FindPlayerIn(HitchGeometry.RootOf(mount.Cart), space);
        }

        /// <summary>The name of a player inside the lower cart itself, or null.</summary>
        private static string PlayerInsideLowerCart(StackerMount mount)
        {
            // Uses the profile's body box, which is tighter than PlayerInStackSpace. TickLocked
            // uses this to find a player actually in the lower cart.
            if (!StackerGeometry.TryGetProfile(mount.Cart, out CartProfile profile) || profile == null)
            {
                return null;
            }
            return FindPlayerIn(HitchGeometry.RootOf(mount.Cart), profile.Body);
        }

        private static string FindPlayerIn(Transform cartRoot, Bounds localRegion)
        {
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // Dead and disabled players are skipped, and the name of the first player found is
                // returned.
                if (player == null || player.deadSet || player.isDisabled)
                {
                    continue;
                }
                if (BodyInside(cartRoot, localRegion, player.transform.position))
                {
                    return player.playerName;
                }
                // A tumbling player is also tested from the tumble object's position lowered by
                // 0.5 m, taken as the feet.
                if (player.isTumbling && player.tumble != null
                    && BodyInside(cartRoot, localRegion, player.tumble.transform.position - Vector3.up * 0.5f))
                {
                    return player.playerName;
                }
            }
            return null;
        }

        /// <summary>True when any part of a body, boots to head, is inside the region.</summary>
        private static bool BodyInside(Transform cartRoot, Bounds localRegion, Vector3 feet)
        {
            foreach (float height in PlayerHeights)
            {
                // Each sample height is moved into the cart's frame. For example, feet at 1 m with
                // heights 0.1 to 1.6 test points from 1.1 m to 2.6 m.
                Vector3 local = cartRoot.InverseTransformPoint(feet + Vector3.up * height);
                if (localRegion.Contains(local))
                {
                    return true;
                }
            }
            return false;
        }

        // ---- lifting: carrying the upper cart over and down ---------------

        private static void BeginLoading(StackerMount mount, HitchableObject upper)
        {
            // Without a rigidbody the cart cannot be driven, so loading does not begin.
            Rigidbody body = upper.Rigidbody;
            if (body == null)
            {
                return;
            }
            mount.Upper = upper;
            // Loading always brings the cart down facing its natural way.
            mount.Reversed = false;
            mount.Phase = StackPhase.Loading;
            mount.Waypoint = 0;
            mount.PhaseStarted = Time.time;
            // The gravity setting is saved for FreeUpper to restore, and the cart floats while
            // Drive moves it.
            mount.UpperHadGravity = body.useGravity;
            body.useGravity = false;
            // Collisions between the carts go off before the move, so the upper cart can enter the
            // lower cart's box.
            IgnoreCollisions(mount);
            HoldUpperBody(mount, body);
            UniversalCartHitch.Logger.LogInfo($"Stack LOADING: {Describe(upper)} is being lifted onto {Describe(mount.Cart)}.");
            Changed?.Invoke();
        }

        private static void TickLoading(StackerMount mount)
        {
            HitchableObject upper = mount.Upper;
            if (upper == null || upper.Rigidbody == null)
            {
                return;
            }
            // The seat is recomputed every step, so the target follows the lower cart as it moves.
            if (!StackerGeometry.TryGetSeatPose(mount.Cart, upper, out Vector3 seat, out Quaternion rotation, mount.Reversed))
            {
                DropUpper(mount, "the carts could not be measured");
                return;
            }

            // A player entering the stack space during the lift aborts the load and leaves the
            // cart where it is.
            string player = PlayerInStackSpace(mount, upper);
            if (player != null)
            {
                DropUpper(mount, $"{player} got in the way while it was being lifted");
                return;
            }

            // After 5 s the rise is skipped, and the cart locks wherever the descent has brought
            // it.
            bool timedOut = Time.time - mount.PhaseStarted > TransitTimeout;
            // Stored for AfterCartStep, which turns the lifted cart toward this rotation after the
            // cart's own step.
            mount.TurnTarget = rotation;

            if (mount.Waypoint == 0 && !timedOut)
            {
                // rise first, straight up to just above the seat
                Vector3 position = upper.Rigidbody.position;
                // Keeps the current x and z and rises to 0.12 m above the seat without waiting for
                // the angle.
                Vector3 hover = new Vector3(position.x, seat.y + 0.12f, position.z);
                if (Drive(mount, upper.Rigidbody, hover, rotation, false))
                {
                    mount.Waypoint = 1;
                }
                return;
            }

            // Then move it onto the seat.
            bool atRest = Drive(mount, upper.Rigidbody, seat, rotation, true);
            // Locks once within 0.04 m and 3 degrees of the seat, or on timeout.
            if (atRest || timedOut)
            {
                Lock(mount, upper, seat, rotation);
            }
        }

        /// <summary>
        /// Seats the upper cart: it takes the seat's rotation and the lower cart's
        /// velocity, and from then on is held there by <see cref="TickLocked"/>.
        /// </summary>
        private static void Lock(StackerMount mount, HitchableObject upper, Vector3 seat, Quaternion seatRotation)
        {
            // Without either body nothing locks; the phase stays Loading and the next step tries
            // again.
            Rigidbody body = upper.Rigidbody;
            Rigidbody lowerBody = mount.Cart.Rigidbody;
            if (body == null || lowerBody == null)
            {
                return;
            }

            // Any joint is removed, because TickLocked holds the stack with velocities instead.
            DestroyJoint(mount);

            // A repeat call on an already held body keeps the settings saved by the first call.
            HoldUpperBody(mount, body);
            SetRotation(body, seatRotation);
            body.useGravity = false;
            // Matches the lower cart's velocity so the stack does not jolt at the moment it locks.
            body.linearVelocity = lowerBody.linearVelocity;
            body.angularVelocity = Vector3.zero;

            mount.Phase = StackPhase.Locked;
            mount.PhaseStarted = Time.time;
            mount.OffSeatTime = 0f;
            // Seeds the velocity history that ApplyWeight reads on the first locked step.
            mount.LastLowerVelocity = lowerBody.linearVelocity;

            UniversalCartHitch.Logger.LogInfo($"Stack LOCKED: {Describe(upper)} on {Describe(mount.Cart)} (upper cart {body.mass:F1} kg, lower cart {lowerBody.mass:F1} kg).");
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs after <paramref name="cart"/> has taken its physics step. A locked lower
        /// cart holds its stack together, a locked upper cart is kept straight, and a cart
        /// being lifted is turned toward its seat.
        /// </summary>
        internal static void AfterCartStep(PhysGrabCart cart)
        {
            if (MountList.Count == 0)
            {
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            try
            {
                // Locked mounts come first. If this cart is a locked lower cart, the whole stack
                // is ticked; if it is a locked upper cart, only its rotation is held. The method
                // returns after the first match.
                foreach (StackerMount mount in MountList)
                {
                    if (mount.IsReplica || mount.Phase != StackPhase.Locked)
                    {
                        continue;
                    }
                    if (mount.Cart.Cart == cart)
                    {
                        TickLocked(mount);
                        return;
                    }
                    if (mount.Upper != null && mount.Upper.Cart == cart)
                    {
                        AlignUpper(mount);
                        return;
                    }
                }

                // Otherwise, a cart being loaded turns toward its seat rotation at up to 180
                // degrees per second, which is 3.6 degrees in a 0.02 s step.
                foreach (StackerMount mount in MountList)
                {
                    if (mount.IsReplica || mount.Phase != StackPhase.Loading || mount.Upper == null
                        || mount.Upper.Cart != cart)
                    {
                        continue;
                    }
                    Rigidbody body = mount.Upper.Rigidbody;
                    if (body != null)
                    {
                        SetRotation(body, Quaternion.RotateTowards(body.rotation, mount.TurnTarget,
                            TurnSpeed * Time.fixedDeltaTime));
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError($"Error while holding a stack together: {ex}");
            }
        }

        /// <summary>
        /// Holds a locked stack together.
        ///
        /// The upper cart is given the velocity of its seat on the lower cart plus a capped
        /// pull toward the seat. When something blocks the way back, the lower cart is
        /// held back with it instead. A player in the lower cart, or a cart that stays too
        /// far off its seat, ends the stack.
        /// </summary>
        private static void TickLocked(StackerMount mount)
        {
            HitchableObject upper = mount.Upper;
            if (upper == null || upper.Rigidbody == null)
            {
                DropUpper(mount, "the upper cart is gone");
                return;
            }

            Rigidbody upperBody = upper.Rigidbody;
            Rigidbody lowerBody = mount.Cart.Rigidbody;
            if (lowerBody == null)
            {
                return;
            }

            // A NaN position ends the stack before it can spread into the lower cart's velocity.
            Vector3 position = upperBody.position;
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z))
            {
                DropUpper(mount, "physics became unstable");
                return;
            }
            // The seat pose uses the mount's Reversed flag, which BeginLoading sets to false.
            if (!StackerGeometry.TryGetSeatPose(mount.Cart, upper, out Vector3 seat, out Quaternion rotation, mount.Reversed))
            {
                DropUpper(mount, "the carts could not be measured");
                return;
            }

            // A player who stays in the lower cart for a moment makes the stack let go.
            string player = PlayerInsideLowerCart(mount);
            if (player != null)
            {
                // Time adds up only while a player stays inside, and one clear step resets it.
                // With 0.02 s steps, the stack lets go on the 15th occupied step in a row.
                mount.OccupiedTime += Time.fixedDeltaTime;
                if (mount.OccupiedTime >= OccupiedLetGoTime)
                {
                    // Speed is capped at 1 m/s first, so the freed cart does not fly off.
                    upperBody.linearVelocity = Vector3.ClampMagnitude(upperBody.linearVelocity, MaxPushOutSpeed);
                    DropUpper(mount, $"{player} got into the lower cart");
                    return;
                }
            }
            else
            {
                mount.OccupiedTime = 0f;
            }

            // Order matters. Mass and weight act on the lower cart first, then upward motion is
            // blocked and speeds are capped, and only then is the seat offset measured and the
            // upper velocity set.
            ApplyCombinedMass(mount);
            ApplyWeight(mount, lowerBody);
            GuardAgainstRiding(mount, lowerBody, upperBody);
            LimitSpeed(mount, lowerBody, upperBody);

            Vector3 error = seat - upperBody.position;
            float distance = error.magnitude;
            // The off-seat timer counts consecutive steps beyond 1.2 m, and coming back within
            // that distance resets it.
            if (distance > UnrecoverableError)
            {
                mount.OffSeatTime += Time.fixedDeltaTime;
                if (mount.OffSeatTime > UnrecoverableTime)
                {
                    upperBody.linearVelocity = Vector3.ClampMagnitude(upperBody.linearVelocity, MaxPullBackSpeed);
                    DropUpper(mount, $"it ended up {distance:F2} m off the stacker and could not be brought back");
                    return;
                }
            }
            else
            {
                mount.OffSeatTime = 0f;
            }

            Vector3 upperVelocity = upperBody.linearVelocity;
            string blocker = string.Empty;
            // The sweep runs only outside the deadband, which also keeps distance above zero for
            // the division in PathBlocked.
            bool blocked = distance > SeatDeadband && PathBlocked(mount, upperBody, error, distance, out blocker);
            // While a player is in the lower cart but under the let-go time, the lower cart is not
            // held back.
            if (blocked && player == null)
            {
                // The upper cart cannot get back to its seat, so the lower cart stops
                // running away from it and is pulled back toward it.
                Vector3 toSeat = error / distance;
                Vector3 lowerVelocity = lowerBody.linearVelocity;
                // Removes only the part of the lower cart's relative motion that carries the seat
                // away from the upper cart, then adds a pull back. For example, 0.3 m off gives
                // (0.3 - 0.06) × 6 = 1.44 m/s, while 0.5 m gives 2.64, capped at 2.
                float separating = Vector3.Dot(lowerVelocity - upperVelocity, toSeat);
                if (separating > 0f)
                {
                    lowerVelocity -= toSeat * separating;
                }
                float pullBack = Mathf.Min((distance - SeatDeadband) * PullBackGain, MaxPullBackSpeed);
                lowerVelocity -= toSeat * pullBack;
                lowerBody.linearVelocity = lowerVelocity;

                if (Time.time >= _nextObstacleLog)
                {
                    _nextObstacleLog = Time.time + 1f;
                    UniversalCartHitch.Logger.LogDebug($"Stack on {Describe(mount.Cart)}: upper cart held {distance:F2} m off its seat by {blocker}; lower cart held back with it.");
                }
            }

            // Stored after any holding back, so ApplyWeight next step measures the change from the
            // velocity actually set.
            mount.LastLowerVelocity = lowerBody.linearVelocity;
            // The seat's point velocity includes the lower cart's turning, so the upper cart
            // swings with it.
            Vector3 seatVelocity = lowerBody.GetPointVelocity(seat);
            // For example, 0.1 m off gives 2 m/s of correction on a free path but only 1.5 m/s
            // when blocked.
            Vector3 correction = Vector3.ClampMagnitude(error * FollowGain, blocked ? MaxCorrectionSpeed : MaxFreeCorrectionSpeed);
            // Gravity, spin and rotation are forced again on every locked step.
            upperBody.useGravity = false;
            upperBody.linearVelocity = seatVelocity + correction;
            upperBody.angularVelocity = Vector3.zero;
            SetRotation(upperBody, rotation);
        }

        /// <summary>
        /// True when the upper cart's way back to its seat is blocked by a player or by
        /// something that has no moving body of its own, such as the level. A prop that
        /// can be pushed does not count. The obstacle is named in <paramref name="blocker"/>.
        /// </summary>
        private static bool PathBlocked(StackerMount mount, Rigidbody upperBody, Vector3 error, float distance, out string blocker)
        {
            blocker = string.Empty;
            // Sweeps the upper body's colliders along the way back for the full distance; with no
            // hits, the path is free.
            RaycastHit[] hits = upperBody.SweepTestAll(error / distance, distance, QueryTriggerInteraction.Ignore);
            if (hits.Length == 0)
            {
                return false;
            }

            Transform lowerRoot = HitchGeometry.RootOf(mount.Cart);
            Transform upperRoot = mount.Upper != null ? HitchGeometry.RootOf(mount.Upper) : null;

            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (collider == null)
                {
                    continue;
                }
                Transform t = collider.transform;
                // Hits on either cart's own colliders are skipped.
                if (t.IsChildOf(lowerRoot) || (upperRoot != null && t.IsChildOf(upperRoot)))
                {
                    continue;
                }

                bool player = collider.GetComponentInParent<PlayerAvatar>() != null
                           || collider.GetComponentInParent<PlayerController>() != null
                           || collider.GetComponentInParent<PlayerTumble>() != null;

                Rigidbody attached = collider.attachedRigidbody;
                // A non-kinematic body that is not a player is skipped as pushable. The first
                // player, kinematic body or bodiless collider met blocks the path and is named.
                bool solid = attached != null && !attached.isKinematic;
                if (solid && !player)
                {
                    continue;
                }
                blocker = player ? "a player" : $"'{collider.name}'";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the upper cart straight: its rotation matches the lower cart and its
        /// angular velocity is cleared. Reversed carts are held with a half turn applied.
        /// </summary>
        private static void AlignUpper(StackerMount mount)
        {
            HitchableObject upper = mount.Upper;
            if (upper == null || upper.Rigidbody == null || !mount.Cart.IsAlive)
            {
                return;
            }

            // The rotation comes from the lower cart's root, not from the seat pose.
            Quaternion rotation = HitchGeometry.RootOf(mount.Cart).rotation;
            if (mount.Reversed == true)
            {
                rotation *= Quaternion.Euler(0f, 180f, 0f);
            }

            Rigidbody body = upper.Rigidbody;
            body.angularVelocity = Vector3.zero;
            SetRotation(body, rotation);
        }

        /// <summary>
        /// Turns a body both at once and through the physics step, so the rendered carts
        /// do not lag a turn.
        /// </summary>
        private static void SetRotation(Rigidbody body, Quaternion rotation)
        {
            body.rotation = rotation;
            body.MoveRotation(rotation);
        }

        // ---- holding a cart stationary rigidbody --------------------------

        /// <summary>
        /// Stops the upper cart's body from turning on its own while it is stacked, and
        /// caps how hard it can be pushed out of the lower cart. The previous settings are
        /// saved once and restored on release.
        /// </summary>
        private static void HoldUpperBody(StackerMount mount, Rigidbody body)
        {
            // Settings are saved once per hold, so a second call, from Lock or after an unload
            // timeout, does not overwrite the originals with already frozen constraints.
            if (!mount.BodySettingsSaved)
            {
                mount.SavedConstraints = body.constraints;
                mount.SavedDepenetration = body.maxDepenetrationVelocity;
                mount.BodySettingsSaved = true;
            }
            // Rotation is frozen on top of the saved constraints, and depenetration speed becomes
            // 1 m/s or the original, whichever is smaller.
            body.constraints = mount.SavedConstraints | RigidbodyConstraints.FreezeRotation;
            // a small cap stops it being flung away if it is ever pushed into the lower cart
            body.maxDepenetrationVelocity = Mathf.Min(mount.SavedDepenetration, 1.0f);
        }

        /// <summary>Undoes <see cref="HoldUpperBody"/> when a cart is released.</summary>
        private static void RestoreUpperBody(StackerMount mount)
        {
            // The flag is cleared even when the body is gone, so the next HoldUpperBody saves
            // fresh settings.
            if (!mount.BodySettingsSaved)
            {
                return;
            }
            mount.BodySettingsSaved = false;
            Rigidbody body = mount.Upper?.Rigidbody;
            if (body == null || mount.Upper == null || !mount.Upper.IsAlive)
            {
                return;
            }
            body.constraints = mount.SavedConstraints;
            body.maxDepenetrationVelocity = mount.SavedDepenetration;
        }

        // ---- holding a cart up by its stacker -----------------------------

        /// <summary>
        /// Makes a loaded stack slower to change its sideways speed: part of the change in
        /// the lower cart's horizontal velocity since the last step is taken away. A firmer
        /// grip on either cart lessens the effect.
        /// </summary>
        private static void ApplyWeight(StackerMount mount, Rigidbody lowerBody)
        {
            float resistance = PluginConfig.StackerWeightResistance.Value;
            // A resistance of 0.001 or below turns the effect off.
            if (resistance <= 0.001f)
            {
                return;
            }

            float grip = StrongestHolder(mount);
            // a firmer grip lets the stacker share more of the weight
            resistance /= grip;
            // Resistance is divided by grip and clamped to 0–0.9, so at least a tenth of any
            // change gets through. For example, 0.6 with a grip of 2 gives 0.3.
            resistance = Mathf.Clamp(resistance, 0f, 0.9f);

            Vector3 vel = lowerBody.linearVelocity;
            Vector3 last = mount.LastLowerVelocity;
            Vector3 horizontal = new Vector3(vel.x, 0f, vel.z);
            Vector3 lastHorizontal = new Vector3(last.x, 0f, last.z);
            // For example, with the last speed at 1 m/s, the current at 3 m/s and resistance 0.3,
            // the new speed is 1 + 2 × 0.7 = 2.4 m/s. Vertical speed is untouched.
            Vector3 settled = lastHorizontal + (horizontal - lastHorizontal) * (1f - resistance);
            lowerBody.linearVelocity = new Vector3(settled.x, vel.y, settled.z);
        }

        internal static float ExtraWeightFor(PhysGrabCart cart)
        {
            // Returns the extra mass a locked lower cart carries for its upper cart, or 0 when the
            // cart has no locked stack.
            if (MountList.Count == 0)
            {
                return 0f;
            }
            foreach (StackerMount mount in MountList)
            {
                if (mount.Phase != StackPhase.Locked || mount.Upper == null || mount.Cart.Cart != cart)
                {
                    continue;
                }
                PhysGrabObject upperGrab = mount.Upper.PhysGrabObject;
                // Prefers the upper cart's original mass and falls back to its rigidbody mass,
                // then to 0. For example, 4 kg at a share of 0.5 gives 2 kg.
                float mass = upperGrab != null && upperGrab.massOriginal > 0f
                    ? upperGrab.massOriginal
                    : mount.Upper.Rigidbody != null ? mount.Upper.Rigidbody.mass : 0f;
                return mass * PluginConfig.StackerWeightShare.Value;
            }
            return 0f;
        }

        /// <summary>
        /// Makes the lower cart carry its share of the upper cart's weight, through a
        /// short mass override on the lower cart that is renewed every step.
        /// </summary>
        private static void ApplyCombinedMass(StackerMount mount)
        {
            PhysGrabObject lowerGrab = mount.Cart.PhysGrabObject;
            PhysGrabCart lowerCart = mount.Cart.Cart;
            if (lowerGrab == null || lowerCart == null)
            {
                return;
            }
            // The extra is looked up through the lower cart, so only a locked stack adds weight.
            float extra = ExtraWeightFor(lowerCart);

            if (extra <= 0f)
            {
                return;
            }
            // Builds on the original mass rather than the current one, so renewing does not
            // compound. For example, 10 kg + 2 kg stays 12 kg on every step.
            float baseMass = lowerGrab.massOriginal > 0f ? lowerGrab.massOriginal : lowerGrab.rb.mass;
            // Lasts 0.2 s and is renewed every locked step, so it lapses shortly after the stack
            // ends.
            lowerGrab.OverrideMass(baseMass + extra, 0.2f);
        }

        /// <summary>The strongest grip on either cart, and never less than 1.</summary>
        private static float StrongestHolder(StackerMount mount)
        {
            // Starting at 1 means dividing resistance by the grip can only lower it.
            float best = 1f;
            TakeStrongestGrip(mount.Cart.PhysGrabObject, ref best);
            TakeStrongestGrip(mount.Upper?.PhysGrabObject, ref best);
            return best;
        }

        internal static void TakeStrongestGrip(PhysGrabObject grabObject, ref float best)
        {
            if (grabObject == null)
            {
                return;
            }
            // Raises best only for a grabber whose grabStrength exceeds it; null grabbers are
            // skipped.
            foreach (PhysGrabber player in grabObject.playerGrabbing)
            {
                if (player != null && player.grabStrength > best)
                {
                    best = player.grabStrength;
                }
            }
        }

        /// <summary>
        /// Stops a player from lifting themselves up on the stack they are holding: while
        /// a holder stands on either cart, upward velocity of both carts is removed.
        /// </summary>
        private static void GuardAgainstRiding(StackerMount mount, Rigidbody lowerBody, Rigidbody upperBody)
        {
            PhysGrabObject lowerGrab = mount.Cart.PhysGrabObject;
            PhysGrabObject upperGrab = mount.Upper?.PhysGrabObject;
            if (lowerGrab == null || upperGrab == null)
            {
                return;
            }
            // Nothing to guard when neither cart is held.
            if (lowerGrab.playerGrabbing.Count == 0 && upperGrab.playerGrabbing.Count == 0)
            {
                return;
            }
            if (!HolderIsStandingOn(lowerGrab.playerGrabbing, lowerGrab, upperGrab)
                && !HolderIsStandingOn(upperGrab.playerGrabbing, lowerGrab, upperGrab))
            {
                return;
            }

            // Only upward components are removed; falling and horizontal motion are left alone.
            Vector3 lowerVel = lowerBody.linearVelocity;
            if (lowerVel.y > 0f)
            {
                lowerBody.linearVelocity = new Vector3(lowerVel.x, 0f, lowerVel.z);
            }
            Vector3 upperVel = upperBody.linearVelocity;
            if (upperVel.y > 0f)
            {
                upperBody.linearVelocity = new Vector3(upperVel.x, 0f, upperVel.z);
            }

            LogStrain(mount, "a player holding the stack is standing on it; upward movement blocked");
        }

        /// <summary>True when a player holding one of these objects is standing on either of them.</summary>
        private static bool HolderIsStandingOn(List<PhysGrabber> holders, PhysGrabObject lower, PhysGrabObject upper)
        {
            foreach (PhysGrabber grabber in holders)
            {
                if (grabber == null || grabber.playerAvatar == null)
                {
                    continue;
                }
                PlayerPhysObjectStander stander = grabber.playerAvatar.physObjectStander;
                if (stander == null)
                {
                    continue;
                }
                if (stander.physGrabObjects.Contains(lower) || stander.physGrabObjects.Contains(upper))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Caps a stack's speed and spin, and logs when it is strained.</summary>
        private static void LimitSpeed(StackerMount mount, Rigidbody lowerBody, Rigidbody upperBody)
        {
            float lowerVel = lowerBody.linearVelocity.magnitude;
            float upperVel = upperBody.linearVelocity.magnitude;
            float lowerSpin = lowerBody.angularVelocity.magnitude;
            float upperSpin = upperBody.angularVelocity.magnitude;

            // With no joint the force reads 0, so strain is then logged only on clamping.
            float jointForce = mount.Joint != null ? mount.Joint.currentForce.magnitude : 0f;

            // If any one of the four exceeds its cap, all four are clamped, and values already
            // under the cap stay as they are.
            bool clamp = lowerVel > MaxStackSpeed || upperVel > MaxStackSpeed
                      || lowerSpin > MaxStackSpin || upperSpin > MaxStackSpin;
            if (clamp)
            {
                lowerBody.linearVelocity = Vector3.ClampMagnitude(lowerBody.linearVelocity, MaxStackSpeed);
                upperBody.linearVelocity = Vector3.ClampMagnitude(upperBody.linearVelocity, MaxStackSpeed);
                lowerBody.angularVelocity = Vector3.ClampMagnitude(lowerBody.angularVelocity, MaxStackSpin);
                upperBody.angularVelocity = Vector3.ClampMagnitude(upperBody.angularVelocity, MaxStackSpin);
            }

            if (clamp || jointForce > StrainLogForce)
            {
                PhysGrabCart lowerCart = mount.Cart.Cart;
                PhysGrabCart upperCart = mount.Upper?.Cart;
                LogStrain(mount,
                    $"{(clamp ? "speed limited" : "high joint force")} | joint force {jointForce:F0} N"
                    + $" | lower: {lowerVel:F1} m/s, {lowerSpin:F1} rad/s, {lowerBody.mass:F1} kg, {(lowerCart != null ? lowerCart.currentState.ToString() : "?")}, held by {mount.Cart.PhysGrabObject?.playerGrabbing.Count ?? 0}"
                    + $" | upper: {upperVel:F1} m/s, {upperSpin:F1} rad/s, {upperBody.mass:F1} kg, {(upperCart != null ? upperCart.currentState.ToString() : "?")}, held by {mount.Upper?.PhysGrabObject?.playerGrabbing.Count ?? 0}");
            }
        }

        /// <summary>Logs a stacked cart's strain, rate limited so it cannot flood the log.</summary>
        private static void LogStrain(StackerMount mount, string what)
        {
            // Strain warnings from every stack share one timer, so at most one is written per 0.5
            // s.
            if (Time.time < _nextStrainLog)
            {
                return;
            }
            _nextStrainLog = Time.time + 0.5f;
            UniversalCartHitch.Logger.LogWarning($"Stack strain on {Describe(mount.Cart)}: {what}.");
        }

        private static void TickUnloading(StackerMount mount)
        {
            HitchableObject upper = mount.Upper;
            if (upper == null || upper.Rigidbody == null)
            {
                return;
            }

            // Both poses are recomputed from the current lower cart every step.
            if (!StackerGeometry.TryGetUnloadPose(mount.Cart, upper, mount.UnloadSide, out Vector3 restPosition, out _)
                || !StackerGeometry.TryGetSeatPose(mount.Cart, upper, out Vector3 seat, out Quaternion seatRotation, mount.Reversed))
            {
                DropUpper(mount, "the carts could not be measured");
                return;
            }

            // A timed-out release puts the cart back: the mount returns to Loading at waypoint 1
            // (descent to the seat) and re-holds the body, and TickLoading then locks it again.
            bool timedOut = Time.time - mount.PhaseStarted > TransitTimeout;
            if (timedOut)
            {
                UniversalCartHitch.Logger.LogWarning($"Stack release of {Describe(upper)} did not finish in time; putting it back on {Describe(mount.Cart)}.");
                mount.Phase = StackPhase.Loading;
                mount.Waypoint = 1;
                mount.PhaseStarted = Time.time;
                HoldUpperBody(mount, upper.Rigidbody);
                Changed?.Invoke();
                return;
            }

            // The current rotation is used for the descent, so it neither checks nor forces a
            // turn.
            Quaternion currentRotation = upper.Rigidbody.rotation;
            if (mount.Waypoint == 0)
            {
                // slide across just above the seat first, then down to the ground
                Vector3 across = new Vector3(restPosition.x, seat.y + 0.05f, restPosition.z);
                // Slides at 0.05 m above seat height to the rest position's x and z, turning to
                // the seat rotation on the way.
                if (Drive(mount, upper.Rigidbody, across, seatRotation, false))
                {
                    mount.Waypoint = 1;
                }
                return;
            }

            // DropUpper with no problem skips the warning, restores gravity and defers the
            // collision restore.
            if (Drive(mount, upper.Rigidbody, restPosition, currentRotation, false))
            {
                UniversalCartHitch.Logger.LogInfo($"Stack RELEASED: {Describe(upper)} is back on the ground beside {Describe(mount.Cart)}.");
                DropUpper(mount, null);
            }
        }

        /// <summary>
        /// Moves a cart toward a target by giving its body a capped velocity on top of the
        /// lower cart's own. True once it has arrived and, if asked, has turned to the
        /// target rotation.
        /// </summary>
        private static bool Drive(StackerMount mount, Rigidbody body, Vector3 target, Quaternion targetRotation, bool checkAngle)
        {
            Rigidbody carrier = mount.Cart.Rigidbody;
            Vector3 carrierVelocity = carrier != null ? carrier.linearVelocity : Vector3.zero;
            Vector3 wanted = target - body.position;
            // For example, 0.5 m away asks for 4 m/s, capped to 2.2, while 0.1 m asks for 0.8 m/s.
            // The result is added to the lower cart's velocity so the move keeps pace with it.
            Vector3 desired = Vector3.ClampMagnitude(wanted * 8f, TransitSpeed);
            body.linearVelocity = carrierVelocity + desired;
            body.angularVelocity = Vector3.zero;

            // Arrival needs 0.04 m, and the angle is tested only when checkAngle is set.
            if (wanted.magnitude > ArriveDistance)
            {
                return false;
            }
            return !checkAngle || Quaternion.Angle(body.rotation, targetRotation) <= ArriveAngle;
        }

        private static bool HasRoomToUnload(StackerMount mount, HitchableObject upper, int side)
        {
            // Without an unload pose or a world box for the upper cart, there is no room on that
            // side.
            if (!StackerGeometry.TryGetUnloadPose(mount.Cart, upper, side, out Vector3 pose, out Quaternion rotation)
                || !StackerGeometry.TryGetWorldBox(upper, pose, rotation, out Vector3 center, out Vector3 halfExtents))
            {
                return false;
            }

            if (_roomMask == 0)
            {
                _roomMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                                              "PhysGrabObjectHinge", "StaticGrabObject");
            }
            // thin slack at the floor, and a sliver of overlap is tolerated so that it
            // never refuses a cart that is merely sitting on the ground
            halfExtents *= 0.9f;
            // Shrinking to 90 % and raising by 0.1 m lifts the bottom face. For example, a 0.5 m
            // half height moves the bottom from 0.5 m to 0.35 m below the old centre.
            center.y += 0.1f;

            int found = Physics.OverlapBoxNonAlloc(center, halfExtents, Overlaps, rotation,
                                                   _roomMask, QueryTriggerInteraction.Ignore);
            Transform lowerRoot = HitchGeometry.RootOf(mount.Cart);
            Transform upperRoot = HitchGeometry.RootOf(upper);
            for (int i = 0; i < found; i++)
            {
                Collider col = Overlaps[i];
                if (col == null)
                {
                    continue;
                }
                Transform t = col.transform;
                if (t.IsChildOf(lowerRoot) || t.IsChildOf(upperRoot))
                {
                    continue;
                }
                // Any collider outside the two carts that is static or kinematic means no room;
                // dynamic bodies do not block.
                Rigidbody body = col.attachedRigidbody;
                if (body == null || body.isKinematic)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Lets the upper cart go wherever it has got to, logging why when a problem is given.</summary>
        private static void DropUpper(StackerMount mount, string problem)
        {
            HitchableObject upper = mount.Upper;
            if (problem != null && upper != null)
            {
                UniversalCartHitch.Logger.LogWarning($"Stack on {Describe(mount.Cart)} let go of {Describe(upper)}: {problem}.");
            }
            // Collisions are not forced back on here; FreeUpper defers them while the carts still
            // overlap.
            FreeUpper(mount, restoreCollisionsNow: false);
            Changed?.Invoke();
        }

        private static void FreeUpper(StackerMount mount, bool restoreCollisionsNow)
        {
            DestroyJoint(mount);
            RestoreUpperBody(mount);
            // Reversed returns to unset until the next load.
            mount.Reversed = null;
            mount.OffSeatTime = 0f;
            mount.OccupiedTime = 0f;
            HitchableObject upper = mount.Upper;
            if (upper != null && upper.IsAlive && upper.Rigidbody != null)
            {
                // Gravity goes back to what it was when loading began.
                upper.Rigidbody.useGravity = mount.UpperHadGravity;
            }

            if (mount.IgnoredPairs.Count > 0)
            {
                // Collisions are restored now when asked to, or when either cart is gone.
                // Otherwise a copy goes to Pending, because the mount's lists are cleared next.
                if (restoreCollisionsNow || upper == null || !upper.IsAlive || !mount.Cart.IsAlive)
                {
                    SetIgnored(mount.IgnoredPairs, false);
                }
                else
                {
                    Pending.Add(new PendingRestore
                    {
                        Lower = mount.Cart,
                        Upper = upper,
                        Pairs = new List<(Collider, Collider)>(mount.IgnoredPairs),
                        Since = Time.time
                    });
                }
                mount.IgnoredPairs.Clear();
                mount.IgnoredSet.Clear();
            }

            mount.Upper = null;
            mount.Phase = StackPhase.Empty;
            mount.Waypoint = 0;
        }

        /// <summary>Re-enables collisions once an upper cart has really left.</summary>
        private static void TickPending()
        {
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                PendingRestore pending = Pending[i];
                bool gone = !pending.Lower.IsAlive || !pending.Upper.IsAlive;
                // A pair list is restored when either cart is gone, when the boxes no longer
                // cross, or after 30 s, whichever comes first.
                if (gone || !Overlapping(pending.Lower, pending.Upper) || Time.time - pending.Since >= 30f)
                {
                    SetIgnored(pending.Pairs, false);
                    Pending.RemoveAt(i);
                }
            }
        }

        /// <summary>True while two carts' boxes still cross, so their colliders cannot just be switched back on.</summary>
        private static bool Overlapping(HitchableObject a, HitchableObject b)
        {
            if (!StackerGeometry.TryGetFull(a, out Bounds la) || !StackerGeometry.TryGetFull(b, out Bounds lb))
            {
                return false;
            }
            Transform ra = HitchGeometry.RootOf(a);
            Transform rb = HitchGeometry.RootOf(b);
            Vector3 ca = ra.TransformPoint(la.center);
            Vector3 cb = rb.TransformPoint(lb.center);
            // the boxes are axis-aligned in their own frames and the carts stay roughly
            // level; intersecting the world-space boxes is close enough to ask "are they
            // still touching", which is only used to delay turning collisions back on
            float dy = Mathf.Abs(ca.y - cb.y);
            // The boxes are apart when their centres differ in height by more than the sum of
            // their half heights.
            if (dy > la.extents.y + lb.extents.y)
            {
                return false;
            }
            Vector3 d = ca - cb;
            d.y = 0f;
            // Uses each cart's smaller horizontal half size. For example, two carts 0.5 m by 0.8 m
            // give a 1.0 m threshold between centres.
            float horizontal = Mathf.Min(la.extents.x, la.extents.z) + Mathf.Min(lb.extents.x, lb.extents.z);
            return d.magnitude < horizontal;
        }

        private static void RemoveMount(StackerMount mount, string reason, bool giveItemBack)
        {
            // Any upper cart is let go with its collision restore deferred.
            if (mount.Upper != null)
            {
                FreeUpper(mount, restoreCollisionsNow: false);
            }
            MountList.Remove(mount);
            UniversalCartHitch.Logger.LogInfo($"Stacker REMOVED from {Describe(mount.Cart)} | reason: {reason} | {MountList.Count} stacker(s) installed.");
            // Only host-owned mounts place the item back; replicas never move it.
            if (giveItemBack && !mount.IsReplica)
            {
                GiveItemBack(mount);
            }
            Changed?.Invoke();
        }

        /// <summary>Puts the item back somewhere reachable when its stacker is removed.</summary>
        private static void GiveItemBack(StackerMount mount)
        {
            try
            {
                PhysGrabObject item = mount.Item != null ? mount.Item : FindItem(mount.ItemViewId);
                if (item == null)
                {
                    return;
                }
                // Defaults to 1 m above the last known cart position. When the mount point can be
                // measured, it goes 0.45 m outward on the stacker's side and 0.05 m up, in the
                // cart's frame.
                Vector3 where = mount.LastCartPosition + Vector3.up;
                if (mount.Cart.IsAlive && StackerGeometry.TryGetMountLocal(mount.Cart, mount.Side, out Vector3 mountPoint, out _))
                {
                    where = HitchGeometry.RootOf(mount.Cart).TransformPoint(mountPoint + new Vector3(mount.Side * 0.45f, 0.05f, 0f));
                }
                // Clears the deactivation Update kept renewing so the item can be picked up, and
                // makes it indestructible for 2 s after the teleport.
                item.OverrideDeactivateReset();
                item.Teleport(where, Quaternion.identity);
                item.OverrideIndestructible(2f);
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogWarning($"Could not give a Cart Stacker item back: {ex.Message}");
            }
        }

        // ---- cleanup -------------------------------------------------------

        private static void OnObjectRemoved(HitchableObject obj)
        {
            // Done for every removed object, even when no mounts exist.
            GrabbedLast.Remove(obj);
            StackerGeometry.Forget(obj);
            if (MountList.Count == 0)
            {
                return;
            }

            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            for (int i = MountList.Count - 1; i >= 0; i--)
            {
                StackerMount mount = MountList[i];
                // On the host, a removed lower cart goes through RemoveMount, which places the
                // item at the cart's last cached position.
                if (mount.Cart == obj)
                {
                    if (mount.IsReplica || !host)
                    {
                        // the host owns the state; a replica simply follows it
                        MountList.RemoveAt(i);
                        Changed?.Invoke();
                    }
                    else
                    {
                        Vector3 where = mount.LastCartPosition;
                        RemoveMount(mount, $"'{obj.ObjectName}' was removed from the game (last seen at {where.x:F1}, {where.y:F1}, {where.z:F1})",
                                    giveItemBack: true);
                    }
                }
                else if (mount.Upper == obj)
                {
                    // When an upper cart is removed, a client just clears Upper and Phase. The
                    // host uses DropUpper, which restores collisions at once if the cart no longer
                    // reports alive.
                    if (mount.IsReplica || !host)
                    {
                        mount.Upper = null;
                        mount.Phase = StackPhase.Empty;
                        Changed?.Invoke();
                    }
                    else
                    {
                        DropUpper(mount, $"'{obj.ObjectName}' was removed from the game");
                    }
                }
            }
        }

        private static void DestroyJoint(StackerMount mount)
        {
            if (mount.Joint != null)
            {
                // The reference is cleared even when no joint existed.
                UnityEngine.Object.Destroy(mount.Joint);
            }
            mount.Joint = null;
        }

        private static void IgnoreCollisions(StackerMount mount)
        {
            HitchableObject upper = mount.Upper;
            if (upper == null || !upper.IsAlive || !mount.Cart.IsAlive)
            {
                return;
            }

            // Pairs every enabled, non-trigger collider of one cart with every one of the other.
            Collider[] a = HitchGeometry.RootOf(mount.Cart).GetComponentsInChildren<Collider>();
            Collider[] b = HitchGeometry.RootOf(upper).GetComponentsInChildren<Collider>();
            foreach (Collider ca in a)
            {
                if (ca == null || ca.isTrigger || !ca.enabled)
                {
                    continue;
                }
                foreach (Collider cb in b)
                {
                    if (cb == null || cb.isTrigger || !cb.enabled)
                    {
                        continue;
                    }
                    // safe to repeat every fixed step; it keeps the restore list complete
                    // as new colliders become active
                    Physics.IgnoreCollision(ca, cb, true);
                    // IgnoredSet drops duplicates, so IgnoredPairs lists each pair once despite
                    // the call repeating every step.
                    if (mount.IgnoredSet.Add((ca, cb)))
                    {
                        mount.IgnoredPairs.Add((ca, cb));
                    }
                }
            }
        }

        private static void SetIgnored(List<(Collider, Collider)> pairs, bool ignore)
        {
            // Destroyed colliders are skipped.
            foreach ((Collider ca, Collider cb) in pairs)
            {
                if (ca != null && cb != null)
                {
                    Physics.IgnoreCollision(ca, cb, ignore);
                }
            }
        }

        private static PhysGrabObject FindItem(int viewId)
        {
            // View id 0 means no item.
            if (viewId == 0)
            {
                return null;
            }
            PhotonView view = PhotonView.Find(viewId);
            if (view == null)
            {
                return null;
            }
            return view.GetComponent<PhysGrabObject>();
        }

        internal static string Describe(HitchableObject obj)
        {
            // Kind and name, as used in every log line here.
            return $"{obj.Kind} '{obj.ObjectName}'";
        }
    }
}
