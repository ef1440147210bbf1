/*
 * Tracks which players wear a Belt Connector item, keeps that item hidden and draws a harness node
 * on the wearer's lower body. On the host, Wear adds a WornBelt record, Update re-checks every
 * record each frame, and TakeOff or DropOnDeath remove it and bring the item back into the world.
 * Records carry over between levels through OnLevelEnding and TryReclaim, and OnRunStart discards
 * them all. Clients do not make these decisions: they copy the host's list through Snapshot and
 * ApplyRemoteState, and ClientUpdate only resolves avatars, items and harnesses locally. All paths
 * share the static Belts list and tell listeners of changes through RaiseChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.Belt
{
    internal static class BeltManager
    {
        /// <summary>
        /// One record per wearer, matched by OwnerKey. On the host, Wear refuses a second belt for
        /// the same key. On clients, ApplyRemoteState reuses whichever record it finds last with
        /// that key.
        /// </summary>
        static readonly List<WornBelt> Belts = new List<WornBelt>();

        internal static event Action Changed;

        /// <summary>
        /// Metres the harness sits above the lower-body bone, and the radius of
        /// the fitted ring before the configured scale is applied.
        /// </summary>
        internal const float WaistAboveLowerBody = 0.21f;
        /// <summary>
        /// The configured scale multiplies this radius, so a BeltHarnessRadius of 1.2 gives a 0.378
        /// m ring.
        /// </summary>
        internal const float FittedWaistRadius = 0.315f;

        /// <summary>
        /// Seconds after MissingSince before TryReclaim accepts any free belt rather than only the
        /// one whose instance name matches.
        /// </summary>
        private const float ClaimFallbackDelay = 4f;
        /// <summary>
        /// FindObjectsByType is costly, so the scan is done at most every 0.5 s and its result is
        /// shared by every belt that is awaiting a reclaim.
        /// </summary>
        private const float SearchInterval = 0.5f;

        /// <summary>
        /// Cached scan result. Entries can be up to SearchInterval old, so their objects may
        /// already be destroyed when read.
        /// </summary>
        private static BeltConnectorItem[] _found = System.Array.Empty<BeltConnectorItem>();
        private static float _nextSearch;

        /// <summary>
        /// This is a read-only view of the live list, so it reflects later additions and removals.
        /// </summary>
        internal static IReadOnlyList<WornBelt> All => Belts;

        internal static void RaiseChanged()
        {
            // A throwing listener is caught and logged, so callers such as Update's loop carry on.
            // Listeners after the throwing one in the same invocation are not called.
            try
            {
                Changed?.Invoke();
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Error in a belt change listener: {exception}");
            }
        }

        // ----- queries -----

        internal static WornBelt GetWornBy(PlayerAvatar player)
        {
            if (player == null)
            {
                return null;
            }

            // The lookup uses the key rather than the avatar reference, so a record still matches
            // after the wearer's avatar has been replaced, for example in a new level.
            string key = KeyOf(player);
            foreach (WornBelt belt in Belts)
            {
                if (belt.OwnerKey == key)
                {
                    return belt;
                }
            }
            return null;
        }

        internal static bool IsWornItem(PhysGrabObject item)
        {
            // A view ID of 0 means "no network ID"; the view comparison below is skipped then, so
            // records whose ItemView was cleared to 0 never match by ID.
            int view = item != null && item.photonView != null ? item.photonView.ViewID : 0;
            foreach (WornBelt belt in Belts)
            {
                if (belt.Item == item)
                {
                    return true;
                }
                // This catches a record whose Item reference is null or different but holds the
                // same network object, such as a client record whose item has not resolved yet.
                if (view != 0 && belt.ItemView == view)
                {
                    return true;
                }
            }
            return false;
        }

        // ----- wearing -----

        internal static int ActorOf(PlayerAvatar player)
        {
            // 0 stands for "no known actor"; ResolvePlayer skips the actor lookup when it gets 0.
            if (player == null || player.photonView == null || player.photonView.Owner == null)
            {
                return 0;
            }
            return player.photonView.Owner.ActorNumber;
        }

        /// <summary>
        /// The Steam ID that stays the same across levels - falling back to a
        /// per-client marker when there is none.
        /// </summary>
        internal static string KeyOf(PlayerAvatar player)
        {
            // There is no null check on player, so callers must pass a live avatar. Every avatar
            // with an empty steamID gets the same fixed key, and FindPlayer returns the first such
            // avatar in the player list.
            if (!string.IsNullOrEmpty(player.steamID))
            {
                return player.steamID;
            }
            return "local";
        }

        /// <summary>Wears a belt item: the owner keeps it, and the rope section attaches to them.</summary>
        internal static bool Wear(PlayerAvatar owner, PhysGrabObject item, out string reason)
        {
            reason = string.Empty;

            // The checks run in order, and the first failing one sets the reason. The host check
            // comes first, so a client never changes the list itself.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                reason = "only the host can do that";
                return false;
            }

            if (item == null || item.GetComponent<BeltConnectorItem>() == null)
            {
                reason = "that is not a Belt Connector";
                return false;
            }

            if (SemiFunc.RunIsShop())
            {
                reason = "buy it first: belts cannot be worn in the shop";
                return false;
            }

            if (owner.deadSet || owner.isDisabled)
            {
                reason = "you are not able to wear it right now";
                return false;
            }

            // These two checks keep the rules of one belt per wearer and one wearer per item.
            if (GetWornBy(owner) != null)
            {
                reason = "you are already wearing a Belt Connector";
                return false;
            }

            if (IsWornItem(item))
            {
                reason = "someone is already wearing that belt";
                return false;
            }

            ItemAttributes attributes = item.GetComponent<ItemAttributes>();
            // LastOwnerPosition is seeded here, so a drop that happens before the first Update
            // tick still has a position to restore the item to.
            var belt = new WornBelt(owner, KeyOf(owner))
            {
                OwnerActor = ActorOf(owner),
                Item = item,
                ItemView = item.photonView != null ? item.photonView.ViewID : 0,
                InstanceName = attributes != null ? attributes.instanceName : null,
                LastOwnerPosition = owner.transform.position,
            };
            Belts.Add(belt);

            // Hide's deactivation lasts only 0.5 s, which is why Update calls it again on every
            // host tick.
            Hide(belt, item);
            // This may build nothing if the bone or shader is not found yet; Update retries every
            // tick while the owner is known.
            EnsureHarness(belt);

            UniversalCartHitch.Logger.LogInfo(
                $"Belt Connector: WORN by {belt.OwnerName} (item '{belt.InstanceName ?? item.name}') | {Belts.Count} belt(s) worn.");
            RaiseChanged();
            return true;
        }

        /// <summary>Takes a worn belt off; a free belt goes back into the wearer's inventory.</summary>
        internal static bool TakeOff(WornBelt belt, out string reason)
        {
            // This overload discards the returned item, so the caller has no item to forward to
            // another player's game.
            return TakeOff(belt, out reason, out _);
        }

        /// <summary>
        /// Takes a worn belt off and places it in front of the player who was
        /// wearing it. The host's own belt goes back into a free inventory slot;
        /// where the wearer is someone else, the item is handed out through
        /// <paramref name="returnedToOtherPlayer"/> for the caller to pass on to
        /// that wearer's game.
        /// </summary>
        internal static bool TakeOff(WornBelt belt, out string reason, out PhysGrabObject returnedToOtherPlayer)
        {
            returnedToOtherPlayer = null;
            reason = string.Empty;

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                reason = "only the host can do that";
                return false;
            }

            // A non-null Target means the rope is still hooked to something, and taking the belt
            // off then is refused.
            if (belt.Target != null)
            {
                reason = "unhook the rope first";
                return false;
            }

            PhysGrabObject item = belt.Item;
            // Item is null between OnLevelEnding and a successful reclaim.
            if (item == null)
            {
                reason = "the belt can only be taken off in a level";
                return false;
            }

            PlayerAvatar owner = belt.Owner;

            // Forget the belt BEFORE the item stops being hidden.
            Belts.Remove(belt);
            // DestroyHarness also clears DRing. Listeners hear of the removal before the item
            // reappears.
            DestroyHarness(belt);
            RaiseChanged();

            // If the wearer is gone, the last recorded position is used, with world +Z as the
            // facing. Example: a wearer at (0,0,0) facing +Z gets the item at (0, 0.6, 0.5).
            Vector3 ownerPosition = owner != null ? owner.transform.position : belt.LastOwnerPosition;
            Vector3 ownerForward = owner != null ? owner.transform.forward : Vector3.forward;

            // Land it in front of the player.
            Restore(item, ownerPosition + ownerForward * 0.5f + Vector3.up * 0.6f);

            // Someone else's belt: their own game is asked to put it in a free slot.
            if (owner != null && owner != PlayerAvatar.instance)
            {
                // The item is already restored in the world here; equipping it into an inventory
                // is left to the caller and that player's game.
                returnedToOtherPlayer = item;
                UniversalCartHitch.Logger.LogInfo(
                    $"Belt Connector: TAKEN OFF by {belt.OwnerName}; placed in front of them, and their game is asked to put it in a free inventory slot.");
                return true;
            }

            // The host's own belt: the host's game puts it in the host's inventory.
            int spot = -1;
            // The spot stays -1 when the owner is null or the host has no inventory, so those
            // cases take the "placed at your feet" branch.
            if (owner != null && owner == PlayerAvatar.instance && Inventory.instance != null)
            {
                spot = Inventory.instance.GetFirstFreeInventorySpotIndex();
            }

            if (spot >= 0)
            {
                // The coroutine runs on the plugin instance, so it survives past this static call.
                UniversalCartHitch.Instance.StartCoroutine(EquipNextFrame(item, spot, owner));
                UniversalCartHitch.Logger.LogInfo(
                    $"Belt Connector: TAKEN OFF by {belt.OwnerName}; returned to inventory slot {spot + 1}.");
            }
            else
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Belt Connector: TAKEN OFF by {belt.OwnerName}; no free inventory slot, placed in front of them.");
                // The notice is shown on this machine, which is the host.
                InteractionPrompt.Notify("Inventory full - belt placed at your feet", 2.5f);
            }
            return true;
        }

        private static IEnumerator EquipNextFrame(PhysGrabObject item, int spot, PlayerAvatar owner)
        {
            // Two frames: let the restore finish before the item goes back
            // into an inventory slot.
            yield return null;
            yield return null;

            // The item may have been destroyed during the two frames; Unity's null check catches
            // that.
            if (item == null)
            {
                yield break;
            }

            var equippable = item.GetComponent<ItemEquippable>();
            if (equippable == null)
            {
                yield break;
            }

            // In multiplayer the owner's avatar view ID is passed, otherwise -1.
            int spectator = SemiFunc.IsMultiplayer() && owner != null ? owner.photonView.ViewID : -1;
            equippable.RequestEquip(spot, spectator);
        }

        /// <summary>A new run is a clean start: every worn belt record is cleared.</summary>
        internal static void OnRunStart()
        {
            if (Belts.Count == 0)
            {
                return;
            }

            // Ropes are torn down visually and Target is cleared directly, without going through
            // BeltRope.Unhook. Prediction state is wiped for everyone at once.
            foreach (WornBelt belt in Belts)
            {
                BeltRope.DestroyVisuals(belt);
                belt.Target = null;
                DestroyHarness(belt);
            }
            WearerPrediction.Clear();

            // The message is logged before Clear, so the count reported is the number of records
            // removed.
            UniversalCartHitch.Logger.LogInfo($"Belt Connector: new run; {Belts.Count} worn belt record(s) cleared. Owned belts come back as normal items.");
            Belts.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// The level is about to end: ropes are released, the items are
        /// forgotten and the harnesses removed, but the records are kept and
        /// marked as awaiting a fresh claim so the belts stay on their wearers
        /// next level.
        /// </summary>
        internal static void OnLevelEnding()
        {
            if (Belts.Count == 0)
            {
                return;
            }

            // Ropes are released before the items are forgotten below.
            BeltRope.OnLevelEnding();

            foreach (WornBelt belt in Belts)
            {
                // Clearing ItemView to 0 stops IsWornItem from matching the old network ID.
                // AwaitingReclaim makes Update call TryReclaim instead of dropping the belt.
                // MissingSince starts the fallback clock, and the harness is rebuilt once the
                // owner resolves again.
                belt.Item = null;
                belt.ItemView = 0;
                belt.MissingSince = Time.time;
                belt.AwaitingReclaim = true;
                DestroyHarness(belt);
            }

            RaiseChanged();
            UniversalCartHitch.Logger.LogInfo(
                $"Belt Connector: LEVEL ENDING with {Belts.Count} belt(s) worn; they stay on their wearers next level.");
        }

        // ----- the host's server tick (called once per Update) -----

        internal static void Update()
        {
            if (Belts.Count == 0)
            {
                return;
            }

            // A client runs only the mirrored path and never drops or reclaims belts itself.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                ClientUpdate();
                return;
            }

            try
            {
                // The loop runs backwards because DropOnDeath removes the current record; earlier
                // indices stay valid for the entries still to be visited.
                for (int i = Belts.Count - 1; i >= 0; i--)
                {
                    WornBelt belt = Belts[i];

                    // After a level load the stored avatar reference can be null. The avatar is
                    // looked up again by key and its actor number refreshed.
                    if (belt.Owner == null)
                    {
                        belt.Owner = FindPlayer(belt.OwnerKey);
                        if (belt.Owner != null)
                        {
                            belt.OwnerActor = ActorOf(belt.Owner);
                            RaiseChanged();
                        }
                    }
                    PlayerAvatar owner = belt.Owner;

                    if (owner != null)
                    {
                        belt.LastOwnerPosition = owner.transform.position;
                    }

                    // A dead or disabled wearer loses the belt even between levels; then Item is
                    // null and DropOnDeath only logs.
                    if (owner != null && (owner.deadSet || owner.isDisabled))
                    {
                        DropOnDeath(belt, "its wearer died");
                        continue;
                    }

                    if (belt.Item == null)
                    {
                        if (!belt.AwaitingReclaim)
                        {
                            // The item went away with no warning: the wearer
                            // lets go for real.
                            DropOnDeath(belt, "its item no longer exists");
                            continue;
                        }
                        // TryReclaim may set Item, so the check below can already hide the claimed
                        // item in the same tick.
                        TryReclaim(belt);
                    }

                    if (belt.Item != null)
                    {
                        // Re-asserted every tick, so the worn item stays hidden.
                        Hide(belt, belt.Item);
                    }

                    if (owner != null)
                    {
                        EnsureHarness(belt);
                    }
                }
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogError($"Error while updating worn belts: {exception}");
            }
        }

        /// <summary>Called by the host when a player leaves: their belt follows them.</summary>
        internal static void OnPlayerLeft(string ownerKey)
        {
            // Every record with the leaving player's key is dropped; the backwards loop tolerates
            // the removals.
            for (int i = Belts.Count - 1; i >= 0; i--)
            {
                if (Belts[i].OwnerKey == ownerKey)
                {
                    DropOnDeath(Belts[i], "its wearer left the game");
                }
            }
        }

        private static void DropOnDeath(WornBelt belt, string why)
        {
            // The steps run in a fixed order: clear prediction, release the rope, remove the
            // record, destroy the harness, notify listeners, then restore the item 0.5 m above the
            // wearer's last position. When Item is null there is nothing to restore.
            WearerPrediction.Forget(belt.Owner);
            BeltRope.Unhook(belt, why, false, null);
            Belts.Remove(belt);
            DestroyHarness(belt);
            RaiseChanged();

            if (belt.Item != null)
            {
                Restore(belt.Item, belt.LastOwnerPosition + Vector3.up * 0.5f);
                UniversalCartHitch.Logger.LogInfo(
                    $"Belt Connector: DROPPED by {belt.OwnerName} because {why}; it is a normal item again where they were.");
            }
            else
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"Belt Connector: no longer worn by {belt.OwnerName} because {why}; it is still owned and comes back in the truck next level.");
            }
        }

        /// <summary>
        /// Gives a belt whose item is gone back to its wearer once the level is
        /// generated: the one matching the remembered instance name, or, past
        /// the grace delay, any free belt that nobody wears or has equipped.
        /// </summary>
        private static void TryReclaim(WornBelt belt)
        {
            // Reclaiming waits until the run is not in the shop and the level has finished
            // generating, so belts spawned with the level can be found.
            if (SemiFunc.RunIsShop() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return;
            }

            // The first waiting belt in a tick refreshes the cache, and any other waiting belt in
            // the same tick reuses it.
            if (Time.time >= _nextSearch)
            {
                _nextSearch = Time.time + SearchInterval;
                _found = UnityEngine.Object.FindObjectsByType<BeltConnectorItem>(FindObjectsSortMode.None);
            }

            // Example: MissingSince = 10 and the time is now 14.5, so 4.5 > 4 and the fallback is
            // allowed. At 13.9 only a name match can claim.
            bool fallbackAllowed = Time.time - belt.MissingSince > ClaimFallbackDelay;
            PhysGrabObject freeOwnedBelt = null;

            // A candidate is skipped if it is destroyed, has no physics object, is already worn,
            // or is equipped or being equipped. A name match claims at once; otherwise the first
            // eligible candidate is remembered for the fallback.
            foreach (BeltConnectorItem candidate in _found)
            {
                if (candidate == null)
                {
                    continue;
                }

                PhysGrabObject physics = candidate.GetComponent<PhysGrabObject>();
                // Once Claim sets belt.Item, IsWornItem rejects that item for every other waiting
                // belt, so no two records share one item.
                if (physics == null || IsWornItem(physics))
                {
                    continue;
                }

                var equippable = candidate.GetComponent<ItemEquippable>();
                if (equippable != null && (equippable.isEquipped || equippable.isEquipping))
                {
                    continue;
                }

                var attributes = candidate.GetComponent<ItemAttributes>();
                string name = attributes != null ? attributes.instanceName : null;
                // A record with no stored instance name never matches by name and can only be
                // claimed through the fallback.
                if (!string.IsNullOrEmpty(belt.InstanceName) && name == belt.InstanceName)
                {
                    Claim(belt, physics, "found by name");
                    return;
                }

                if (freeOwnedBelt == null)
                {
                    freeOwnedBelt = physics;
                }
            }

            if (fallbackAllowed && freeOwnedBelt != null)
            {
                Claim(belt, freeOwnedBelt, "name not matched; took a free belt instead");
            }
        }

        private static void Claim(WornBelt belt, PhysGrabObject item, string how)
        {
            // Claim sets ItemView, clears AwaitingReclaim and then hides the item.
            belt.Item = item;
            belt.ItemView = item.photonView != null ? item.photonView.ViewID : 0;
            belt.AwaitingReclaim = false;
            var attributes = item.GetComponent<ItemAttributes>();
            // The name is replaced only when the new item has one. After a fallback claim, the
            // next level therefore searches for the new item's name.
            if (attributes != null && !string.IsNullOrEmpty(attributes.instanceName))
            {
                belt.InstanceName = attributes.instanceName;
            }
            // Update hides the item again right after this call; the ReleaseRequested list keeps a
            // grabber from being asked to release twice.
            Hide(belt, item);
            UniversalCartHitch.Logger.LogInfo($"Belt Connector: RE-WORN by {belt.OwnerName} at the start of the level ({how}).");
            RaiseChanged();
        }

        // ----- sync (host -> all; joiners copy the list) -----

        internal static List<BeltState> Snapshot()
        {
            // One BeltState is written per record, with 0 for any missing view, an empty string
            // for no instance name, and the hitch end cast to a byte. ItemView is read from the
            // live item, so a record awaiting a reclaim reports 0.
            var list = new List<BeltState>(Belts.Count);
            foreach (WornBelt belt in Belts)
            {
                PlayerAvatar owner = belt.Owner;
                list.Add(new BeltState
                {
                    OwnerKey = belt.OwnerKey,
                    OwnerActor = belt.OwnerActor,
                    AvatarView = owner != null && owner.photonView != null ? owner.photonView.ViewID : 0,
                    ItemView = belt.Item != null && belt.Item.photonView != null ? belt.Item.photonView.ViewID : 0,
                    InstanceName = belt.InstanceName ?? string.Empty,
                    TargetView = belt.Target != null ? belt.Target.ViewId : 0,
                    TargetEnd = (byte) belt.TargetEnd,
                    RopeLength = belt.TargetLength,
                });
            }
            return list;
        }

        /// <summary>Makes this client's belt list match the host's. Returns how many entries could not be resolved here yet.</summary>
        internal static int ApplyRemoteState(List<BeltState> states)
        {
            // Each state can add up to 2 to the count: one for an unresolved avatar and one for a
            // rope that could not be applied. Example: the avatar is not spawned yet and the rope
            // target is not found, giving 2.
            int unresolved = 0;
            var mentioned = new HashSet<string>();

            foreach (BeltState state in states)
            {
                // States without a key are ignored, and are not added to mentioned.
                if (string.IsNullOrEmpty(state.OwnerKey))
                {
                    continue;
                }
                mentioned.Add(state.OwnerKey);

                WornBelt belt = null;
                foreach (WornBelt existing in Belts)
                {
                    if (existing.OwnerKey == state.OwnerKey)
                    {
                        belt = existing;
                    }
                }

                if (belt == null)
                {
                    // A new mirrored record starts with no owner; the owner is resolved a few
                    // lines below.
                    belt = new WornBelt(null, state.OwnerKey) { Mirrored = true };
                    Belts.Add(belt);
                    UniversalCartHitch.Logger.LogInfo($"Belt sync: {state.OwnerKey} is wearing a belt (from the host).");
                }

                belt.OwnerActor = state.OwnerActor;
                belt.ItemView = state.ItemView;
                belt.InstanceName = string.IsNullOrEmpty(state.InstanceName) ? null : state.InstanceName;
                // ItemView is kept even when the item does not resolve yet, so ClientUpdate can
                // retry the lookup later.
                belt.Item = ResolveItem(state.ItemView);

                PlayerAvatar owner = ResolvePlayer(state.AvatarView, state.OwnerKey, state.OwnerActor);
                // When the owner changes, the old harness is destroyed so that EnsureHarness
                // builds the harness on the new avatar.
                if (owner != belt.Owner)
                {
                    DestroyHarness(belt);
                    belt.Owner = owner;
                }

                if (owner == null)
                {
                    unresolved++;
                }
                else
                {
                    EnsureHarness(belt);
                }

                // The rope state is applied whether or not the owner resolved; a false result
                // counts as unresolved.
                if (!BeltRope.ApplyRemoteRope(belt, state.TargetView, (HitchEnd) state.TargetEnd, state.RopeLength))
                {
                    unresolved++;
                }
            }

            // Removed on the host: gone here too.
            for (int i = Belts.Count - 1; i >= 0; i--)
            {
                WornBelt belt = Belts[i];
                // Any local record whose key the host did not send is removed; the backwards loop
                // allows RemoveAt.
                if (!mentioned.Contains(belt.OwnerKey))
                {
                    BeltRope.DestroyVisuals(belt);
                    DestroyHarness(belt);
                    Belts.RemoveAt(i);
                    UniversalCartHitch.Logger.LogInfo($"Belt sync: {belt.OwnerName} is no longer wearing a belt (from the host).");
                }
            }

            return unresolved;
        }

        /// <summary>Clears the copied records entirely (called when disconnecting).</summary>
        internal static void ClearMirror(string why)
        {
            if (Belts.Count == 0)
            {
                return;
            }

            // Rope visuals and harnesses are destroyed before the list is emptied, so no objects
            // are left in the scene.
            foreach (WornBelt belt in Belts)
            {
                BeltRope.DestroyVisuals(belt);
                DestroyHarness(belt);
            }
            UniversalCartHitch.Logger.LogInfo($"Belt sync: {Belts.Count} copied belt record(s) cleared ({why}).");
            Belts.Clear();
        }

        private static void ClientUpdate()
        {
            foreach (WornBelt belt in Belts)
            {
                // A record whose owner cannot be found yet is skipped entirely this frame,
                // including its item lookup.
                if (belt.Owner == null)
                {
                    belt.Owner = FindPlayer(belt.OwnerKey);
                    if (belt.Owner == null)
                    {
                        continue;
                    }
                }
                if (belt.Item == null && belt.ItemView != 0)
                {
                    belt.Item = ResolveItem(belt.ItemView);
                }
                EnsureHarness(belt);
            }
            // The rope tick runs after all harnesses have had a chance to be built.
            BeltRope.ClientTick();
        }

        private static PhysGrabObject ResolveItem(int view)
        {
            // A view ID of 0 returns null without a Photon lookup.
            if (view == 0)
            {
                return null;
            }
            PhotonView photonView = PhotonView.Find(view);
            return photonView != null ? photonView.GetComponent<PhysGrabObject>() : null;
        }

        private static PlayerAvatar ResolvePlayer(int avatarView, string key, int actor)
        {
            // The owner is resolved in order: by the avatar's view ID, then by key, then by actor
            // number. An actor of 0 ends the search with null.
            if (avatarView != 0)
            {
                PhotonView photonView = PhotonView.Find(avatarView);
                PlayerAvatar player = photonView != null ? photonView.GetComponent<PlayerAvatar>() : null;
                if (player != null)
                {
                    return player;
                }
            }

            PlayerAvatar byKey = FindPlayer(key);
            if (byKey != null)
            {
                return byKey;
            }

            if (actor == 0)
            {
                return null;
            }
            foreach (PlayerAvatar candidate in SemiFunc.PlayerGetList())
            {
                if (candidate != null && ActorOf(candidate) == actor)
                {
                    return candidate;
                }
            }
            return null;
        }

        // ----- hiding / restoring the physical item -----

        private static void Hide(WornBelt belt, PhysGrabObject item)
        {
            // Ask everyone holding the item to let go (once each), then keep
            // the item deactivated.
            List<PhysGrabber> grabbers = item.playerGrabbing;
            // Grabbers that let go or were destroyed are pruned from the list, so if one grabs the
            // item again it is asked to release again.
            List<PhysGrabber> requested = belt.ReleaseRequested;
            for (int i = requested.Count - 1; i >= 0; i--)
            {
                if (requested[i] == null || !grabbers.Contains(requested[i]))
                {
                    requested.RemoveAt(i);
                }
            }
            if (grabbers.Count > 0)
            {
                int viewId = item.photonView != null ? item.photonView.ViewID : -1;
                // A copy of the list is iterated, so the loop is unaffected if the grabber list
                // changes during the calls. The view ID is -1 when the item has no photonView.
                foreach (PhysGrabber grabber in grabbers.ToArray())
                {
                    if (grabber == null || requested.Contains(grabber))
                    {
                        continue;
                    }
                    requested.Add(grabber);
                    grabber.OverrideGrabRelease(viewId, 0.5f);
                }
            }

            // The 0.5 s deactivation lapses unless the host's Update calls Hide again.
            item.OverrideDeactivate(0.5f);
        }

        private static void Restore(PhysGrabObject item, Vector3 position)
        {
            // A failure is logged as a warning and not thrown, so TakeOff and DropOnDeath still
            // finish; the record is already removed by then.
            try
            {
                item.OverrideDeactivateReset();
                item.Teleport(position, Quaternion.identity);
                // The item is made indestructible for 2 s and placed with identity rotation.
                item.OverrideIndestructible(2f);
            }
            catch (Exception exception)
            {
                UniversalCartHitch.Logger.LogWarning($"Belt Connector: could not bring the item back: {exception.Message}");
            }
        }

        internal static PlayerAvatar FindPlayer(string key)
        {
            // Returns the first avatar in the player list whose key matches.
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (player != null && KeyOf(player) == key)
                {
                    return player;
                }
            }
            return null;
        }

        // ----- the waist connector node -----

        /// <summary>
        /// Builds the harness node inside a transform riding the character's
        /// lower-body bone, lifted by the configured height, with a ring sized
        /// to the fitted waist radius times the configured scale.
        /// </summary>
        private static void EnsureHarness(WornBelt belt)
        {
            // The method does nothing if a harness already exists, and returns without building
            // when there is no owner, bone or shader. Callers retry every tick.
            if (belt.Harness != null || belt.Owner == null)
            {
                return;
            }

            PlayerAvatarVisuals visuals = belt.Owner.playerAvatarVisuals;
            Transform lowerBody = FindLowerBody(visuals);
            if (lowerBody == null)
            {
                return;
            }

            Shader shader = FindShader();
            if (shader == null)
            {
                return;
            }

            var host = new GameObject("UCH Belt Harness");
            host.transform.SetParent(lowerBody, false);
            // Example: a BeltHarnessHeight of 0.05 places the node 0.26 m above the bone.
            host.transform.localPosition = new Vector3(0f, WaistAboveLowerBody + PluginConfig.BeltHarnessHeight.Value, 0f);
            host.transform.localRotation = Quaternion.identity;
            // The node copies the bone's layer, so layer-based camera culling treats it like the
            // body.
            host.layer = lowerBody.gameObject.layer;

            belt.DRing = BeltModel.BuildHarness(
                host.transform,
                FittedWaistRadius * PluginConfig.BeltHarnessRadius.Value,
                shader);
            // Harness is set only after the build returns, so a failed build leaves the record
            // ready for another attempt.
            belt.Harness = host;
        }

        /// <summary>
        /// The character's lower-body bone, looked up by name under the parent
        /// of the leg pivot: the body-bottom spring driver, then the scale node,
        /// then the pre-scale bone - falling back to the leg pivot itself.
        /// </summary>
        private static Transform FindLowerBody(PlayerAvatarVisuals visuals)
        {
            if (visuals == null)
            {
                return null;
            }

            Transform legPivot = visuals.legTwistTransform;
            // The search starts at the leg pivot's parent, or at the visuals root when there is no
            // leg pivot.
            Transform animationRoot = legPivot != null && legPivot.parent != null
                ? legPivot.parent
                : visuals.transform;

            // The names are tried in order and the first found wins; each FindChild scans every
            // descendant, including inactive ones.
            Transform lowerBody = FindChild(animationRoot, "Player Spring Impulse - Body Bottom")
                ?? FindChild(animationRoot, "ANIM BODY BOT SCALE")
                ?? FindChild(animationRoot, "ANIM BODY BOT");
            // EnsureHarness retries every tick, so this warning repeats on each attempt while the
            // bone is not found.
            if (lowerBody == null)
            {
                UniversalCartHitch.Logger.LogWarning(
                    "Belt Connector: the character's lower-body bone was not found; the harness is placed on the leg pivot instead.");
            }
            // This returns null if both the bone and the leg pivot are missing; EnsureHarness then
            // builds nothing.
            return lowerBody ?? legPivot;
        }

        private static Transform FindChild(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            // GetComponentsInChildren includes the root itself, and the first name match in
            // traversal order is returned.
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name == name)
                {
                    return candidate;
                }
            }
            return null;
        }

        private static void DestroyHarness(WornBelt belt)
        {
            if (belt.Harness != null)
            {
                // Unity defers the destruction to the end of the frame, but the fields are cleared
                // at once so EnsureHarness can build a new harness immediately.
                UnityEngine.Object.Destroy(belt.Harness);
            }
            belt.Harness = null;
            belt.DRing = null;
        }

        // Borrows the shader of a known cart's mesh, falling back to the Standard shader.
        private static Shader FindShader()
        {
            // The first registered cart with a mesh material supplies the shader. If Shader.Find
            // also returns null, EnsureHarness skips the build.
            foreach (HitchableObject candidate in HitchableRegistry.All)
            {
                PhysGrabCart cart = candidate.Cart;
                if (cart != null && cart.cartMesh != null && cart.cartMesh.sharedMaterial != null)
                {
                    return cart.cartMesh.sharedMaterial.shader;
                }
            }
            return Shader.Find("Standard");
        }
    }
}
