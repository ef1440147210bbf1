/*
 * Keeps belt wearing and rope hooking in step across a Photon co-op room by running a
 * host-authoritative request and announcement protocol over one custom event code. A client's
 * input becomes a numbered request sent to the master client. The host paces it, checks it against
 * the live game state and applies it through BeltManager and BeltRope. The host then replies with
 * a Result and rebroadcasts the full belt list under a rising revision number. Tick must run every
 * frame during a game: it subscribes to Photon events, resets all per-session state when the role
 * or master changes, and drives the host's broadcasts or the client's delayed state requests and
 * paced length sends. Every message is an object array whose first two slots hold a fixed
 * signature and the operation byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UniversalCartHitch.Belt;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;
using UnityEngine;

namespace UniversalCartHitch.Networking
{
    /// <summary>
    /// Keeps the Belt Connector consistent in co-op.
    ///
    ///  * The <b>host</b> owns the belt. It collects the client requests and, when it agrees, calls
    ///    <see cref="BeltManager.Wear"/> or <see cref="BeltRope.Hook"/>.
    ///  * The <b>host</b> announces the whole belt list whenever it changes (wear, hook, unhook,
    ///    length, take off). The announcement is the <i>only</i> authority on a client, and older
    ///    announcements are ignored.
    ///  * The <b>client</b> applies the announced list to its local belts and asks for it again
    ///    while a wearer or rope object is not in its game yet.
    ///
    /// Every request carries an id, and a peer may not send two of them faster than a short interval
    /// (a misbehaving client could flood the host). Requests the host receives are validated there
    /// too: the peer really wears this belt, and really holds the item when wearing one.
    /// </summary>
    internal static class BeltNetwork
    {
        /// <summary>
        /// Photon event code shared by every belt message, requests and announcements alike;
        /// OnEvent drops any other code before looking at the payload.
        /// </summary>
        private const byte EventCode = 175;
        /// <summary>
        /// Fixed value placed in slot 0 of every payload; OnEvent discards arrays whose slot 0 is
        /// not this exact int.
        /// </summary>
        private const int Signature = 1430471217;
        /// <summary>
        /// Sent with the state request and compared on the host, where a mismatch is logged and
        /// shown to the host player.
        /// </summary>
        private const int ProtocolVersion = 3;
        /// <summary>
        /// Minimum seconds between two non-length requests from one peer on the host; a faster
        /// request is refused with "Too fast".
        /// </summary>
        private const float MinRequestInterval = 0.15f;
        /// <summary>
        /// Host-side spacing for rope-length requests from one peer; faster ones are held in
        /// DeferredLength rather than refused.
        /// </summary>
        private const float MinLengthInterval = 0.08f;
        /// <summary>
        /// Client-side spacing between outgoing length requests. It is wider than
        /// MinLengthInterval, so paced client sends normally clear the host's check.
        /// </summary>
        private const float LengthSendInterval = 0.1f;
        /// <summary>
        /// Largest distance in metres between the item and the player for a wear request to be
        /// accepted.
        /// </summary>
        private const float ItemReach = 5f;
        /// <summary>
        /// Added to the configured interaction range to give the host's distance limit for a
        /// target, allowing some slack over the client's own aim range.
        /// </summary>
        private const float TargetReachExtra = 3f;
        /// <summary>
        /// Number of values written per belt in a State announcement; the receiver accepts a larger
        /// per-belt stride and reads only the first eight values.
        /// </summary>
        private const int FieldsPerBelt = 8;

        /// <summary>
        /// Guards Initialize so the event handlers are attached only once.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Set once the Photon EventReceived handler is attached in Tick.
        /// </summary>
        private static bool _subscribed;
        /// <summary>
        /// Last seen co-op activity; with _wasClient and _wasMaster it detects a role change and
        /// triggers a reset.
        /// </summary>
        private static bool _wasActive;
        private static bool _wasClient;
        /// <summary>
        /// Actor number of the master client as last seen, or 0 when there is none.
        /// </summary>
        private static int _wasMaster;
        /// <summary>
        /// Host only: set when BeltManager reports a change, and consumed by Tick to broadcast once
        /// per frame however many changes happened.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Host's announcement counter; it only increases and is not reset on role change.
        /// </summary>
        private static int _revision;
        /// <summary>
        /// Client: id of the take-off request still awaiting its Returned message, 0 when none.
        /// Request ids start at 1, so 0 never matches a real request.
        /// </summary>
        private static int _pendingTakeOff;
        /// <summary>
        /// Earliest unscaled time at which FlushLength may send the next length request.
        /// </summary>
        private static float _nextLengthSend;
        /// <summary>
        /// Client: unscaled time at which to send a state request, or -1 when none is scheduled.
        /// </summary>
        private static float _stateRequestAt = -1f;
        /// <summary>
        /// Client: revision of the last applied belt list. Starting at -1 lets the host's first
        /// list, revision 0, through.
        /// </summary>
        private static int _appliedRevision = -1;
        /// <summary>
        /// Client's per-session request counter, used for every numbered request; the host rejects
        /// ids at or below the last one it handled from this peer.
        /// </summary>
        private static int _nextRequestId = 1;
        /// <summary>
        /// Client: newest unsent rope length; a negative value means nothing is waiting.
        /// </summary>
        private static float _pendingLength = -1f;

        /// <summary>
        /// Host, keyed by actor number: time of the last accepted non-length request.
        /// </summary>
        private static readonly Dictionary<int, float> LastRequestTime = new Dictionary<int, float>();
        /// <summary>
        /// Host, keyed by actor number: time of the last applied length change, used by both the
        /// direct and the deferred path.
        /// </summary>
        private static readonly Dictionary<int, float> LastLengthTime = new Dictionary<int, float>();
        /// <summary>
        /// Host, keyed by actor number: the newest length that arrived too soon, kept until
        /// ApplyDeferredLengths can apply it.
        /// </summary>
        private static readonly Dictionary<int, float> DeferredLength = new Dictionary<int, float>();
        /// <summary>
        /// Host, keyed by actor number: highest request id already taken. Lower or equal ids are
        /// ignored as duplicates.
        /// </summary>
        private static readonly Dictionary<int, int> LastRequestId = new Dictionary<int, int>();
        /// <summary>
        /// Host, keyed by actor number: last reported protocol, so a version message is shown only
        /// when a peer's value first appears or changes.
        /// </summary>
        private static readonly Dictionary<int, int> PeerVersion = new Dictionary<int, int>();

        /// <summary>
        /// Second payload slot. Values below State are client-to-host requests; State and above are
        /// host-to-client announcements, and OnEvent routes on that split.
        /// </summary>
        private enum Op : byte
        {
            RequestState = 1,
            RequestWear = 2,
            RequestTakeOff = 3,
            RequestHook = 4,
            RequestUnhook = 5,
            RequestLength = 6,
            State = 10,
            Result = 11,
            Returned = 12,
            Notice = 13,
            RopeWarning = 14,
        }

        private static bool Active => HitchNetwork.Active;

        internal static bool IsClient => HitchNetwork.IsClient;

        private static bool IsHost => HitchNetwork.IsHost;

        /// <summary>
        /// Safe to call repeatedly; only the first call attaches the two handlers below.
        /// </summary>
        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            // Set before the handlers are attached, so a nested call cannot attach them twice.
            _initialized = true;

            // Every local belt change only marks the list dirty, so several changes in one frame
            // produce a single broadcast from Tick, and only on the host.
            BeltManager.Changed += () => { if (IsHost) _dirty = true; };

            // The host's belt list may arrive before the carts it names exist here; once a
            // hitchable object shows up, the client asks for the list again.
            HitchableRegistry.Added += _ =>
            {
                if (IsClient)
                {
                    AskForStateSoon();
                }
            };
        }

        /// <summary>Runs while a game is in progress: decides the role, announces the belt list and
        /// applies the host's announcements.</summary>
        internal static void Tick()
        {
            // Nothing runs outside a game; the Photon subscription below is also delayed until
            // then.
            if (GameManager.instance == null)
            {
                return;
            }

            if (!_subscribed)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
            }

            bool active = Active;
            // The master client is the host. If the master changes, the block below resets this
            // side, whether its own role flips or not.
            bool client = active && !PhotonNetwork.IsMasterClient;
            // Zero when there is no master client, so losing and gaining a master both count as a
            // change.
            int master = PhotonNetwork.MasterClient?.ActorNumber ?? 0;

            if (active != _wasActive || client != _wasClient || master != _wasMaster)
            {
                // Entering or leaving co-op: this side starts clean.
                if (_wasClient)
                {
                    // Only a side that was a client holds a mirrored belt list, so only that side
                    // clears its mirror.
                    BeltManager.ClearMirror("left the multiplayer game");
                }

                LastRequestTime.Clear();
                LastLengthTime.Clear();
                DeferredLength.Clear();
                LastRequestId.Clear();
                _pendingLength = -1f;
                PeerVersion.Clear();
                _dirty = false;
                _appliedRevision = -1;
                _pendingTakeOff = 0;
                // A new client waits 1.5 s before asking for the list; everyone else has no
                // request pending.
                _stateRequestAt = client ? Time.unscaledTime + 1.5f : -1f;

                _wasActive = active;
                _wasClient = client;
                _wasMaster = master;
            }

            if (!active)
            {
                return;
            }

            if (client)
            {
                // Fires once per schedule. Clearing _stateRequestAt first means a later
                // AskForStateSoon can schedule a fresh request.
                if (_stateRequestAt >= 0f && Time.unscaledTime >= _stateRequestAt)
                {
                    _stateRequestAt = -1f;
                    SendToHost(Op.RequestState, ProtocolVersion);
                    UniversalCartHitch.Logger.LogInfo($"Belt sync: asked the host for its belt list (belt protocol "
                        + $"{ProtocolVersion}, Belt Connector item "
                        + $"{(BeltItemRegistration.Registered ? "registered" : "NOT registered")}).");
                }

                // Sends any length change that was held back while the send interval was still
                // running.
                FlushLength();
                return;
            }

            // The host-only work below runs in this order: drop leavers, apply held lengths, then
            // broadcast, so one announcement covers all three.
            DropBeltsOfPlayersWhoLeft();
            ApplyDeferredLengths();

            if (_dirty)
            {
                _dirty = false;
                // The revision rises before sending, so clients can tell this list is newer than
                // any one they already applied.
                _revision++;
                SendState(null);
            }
        }

        /// <summary>
        /// Drops the belt of any player whose Photon player is no longer in the room, so the
        /// remaining clients get a fresh list.
        /// </summary>
        private static void DropBeltsOfPlayersWhoLeft()
        {
            // Outside a room no leaver can be detected, so nothing is dropped.
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null)
            {
                return;
            }

            IReadOnlyList<WornBelt> worn = BeltManager.All;
            // Walks backwards, so an entry removed by OnPlayerLeft during the loop does not cause
            // the next one to be skipped.
            for (int i = worn.Count - 1; i >= 0; i--)
            {
                WornBelt belt = worn[i];
                // An owner actor of 0 is never treated as having left.
                if (belt.OwnerActor != 0 && room.GetPlayer(belt.OwnerActor) == null)
                {
                    BeltManager.OnPlayerLeft(belt.OwnerKey);
                }
            }
        }

        /// <summary>A player in co-op: schedules request 1 so the host announces its belt list.</summary>
        private static void AskForStateSoon()
        {
            // Only moves the schedule earlier or creates one. With a request due at t=10 and now
            // at t=9.0, at is 10.5, so 10 stays; with none due (-1), 10.5 is set.
            float at = Time.unscaledTime + 1.5f;
            if (_stateRequestAt < 0f || _stateRequestAt > at)
            {
                _stateRequestAt = at;
            }
        }

        /// <summary>
        /// A player asked to put <paramref name="item"/> on and then aims at <paramref name="target"/>.
        /// Sends request 2 (the host puts the held belt on and hooks the rope to the cart).
        /// </summary>
        internal static void RequestWear(PhysGrabObject item, HitchableObject target)
        {
            // A held item without a PhotonView sends view 0, which the host refuses because it
            // finds no item.
            int viewId = item.photonView != null ? item.photonView.ViewID : 0;
            int id = _nextRequestId++;
            // Payload after the signature and op: request id, item view id, target view id. This
            // matches the slots read by HandleWear.
            SendToHost(Op.RequestWear, id, viewId, target.ViewId);
            UniversalCartHitch.Logger.LogInfo($"Belt request {id} sent to the host: put on the belt (item view {viewId}, " +
                                  $"aimed at {target.Kind} '{target.ObjectName}').");
        }

        /// <summary>
        /// The wearer aimed at another cart while wearing the belt. Sends request 4 (the rope moves to
        /// the cart the host accepts).
        /// </summary>
        internal static void RequestHook(HitchableObject target)
        {
            int id = _nextRequestId++;
            // Payload: request id, then the target view id that HandleHook reads from slot 3.
            SendToHost(Op.RequestHook, id, target.ViewId);
            UniversalCartHitch.Logger.LogInfo($"Belt request {id} sent to the host: hook the rope to {target.Kind} '{target.ObjectName}'.");
        }

        /// <summary>The wearer aims at the rope. Sends request 5 (the host unhooks the wearer's own
        /// rope).</summary>
        internal static void RequestUnhook()
        {
            int id = _nextRequestId++;
            // Carries only the id; the host finds the wearer's belt itself.
            SendToHost(Op.RequestUnhook, id);
            UniversalCartHitch.Logger.LogInfo($"Belt request {id} sent to the host: unhook the rope.");
        }

        /// <summary>
        /// The wearer changed the rope length. Shown at once like every other input; the request is
        /// paced by <see cref="LengthSendInterval"/> and carries the latest length.
        /// </summary>
        internal static void RequestLength(WornBelt belt, float length)
        {
            // The length is clamped to the configured range before it is shown or sent. For
            // example, with a range of 1 to 10, an input of 12 becomes 10.
            float clamped = Mathf.Clamp(length, PluginConfig.BeltRopeMin.Value, PluginConfig.BeltRopeMax.Value);

            belt.TargetLength = clamped;

            // Only lengthening is applied to Length at once; a shorter request changes
            // TargetLength alone.
            if (clamped > belt.Length)
            {
                belt.Length = clamped;
            }

            // Marks the belt with a time 0.75 s ahead, recording that the length was just set on
            // this side.
            belt.LocalLengthUntil = Time.unscaledTime + 0.75f;
            // Only the newest value is kept, so fast scrolling sends one request per interval with
            // the latest length.
            _pendingLength = clamped;
            FlushLength();
        }

        /// <summary>
        /// Sends the pending rope-length change as request 6, at most once per
        /// <see cref="LengthSendInterval"/>. Called from the client tick; nothing goes out while
        /// nothing changed.
        /// </summary>
        private static void FlushLength()
        {
            // Example: a send at t=1.00 sets the next slot to 1.10. A change at t=1.05 waits in
            // _pendingLength, and the client tick sends it at the first frame at or after 1.10.
            if (_pendingLength < 0f || Time.unscaledTime < _nextLengthSend)
            {
                return;
            }

            // Every length send takes a fresh id, so the host's duplicate check does not discard
            // later lengths.
            int id = _nextRequestId++;
            SendToHost(Op.RequestLength, id, _pendingLength);
            UniversalCartHitch.Logger.LogDebug($"Belt request {id} sent to the host: rope length {_pendingLength:F2} m.");

            _pendingLength = -1f;
            _nextLengthSend = Time.unscaledTime + LengthSendInterval;
        }

        /// <summary>The wearer asks to take the belt off (request 3). Only that item may come back
        /// to the wearer to be stored (see <see cref="PutReturnedItemAway"/>).</summary>
        internal static void RequestTakeOff()
        {
            int id = _nextRequestId++;
            // Remembered so that only this request's Returned message, or its refusal, is acted
            // on.
            _pendingTakeOff = id;
            SendToHost(Op.RequestTakeOff, id);
            UniversalCartHitch.Logger.LogInfo($"Belt request {id} sent to the host: take the belt off.");
        }

        private static void OnEvent(EventData photonEvent)
        {
            // Other custom events on the same Photon client pass through untouched.
            if (photonEvent.Code != EventCode)
            {
                return;
            }

            try
            {
                // Any payload that is not an array of at least two values is dropped silently.
                if (!Active || !(photonEvent.CustomData is object[] data) || data.Length < 2)
                {
                    return;
                }

                if (!(data[0] is int signature) || signature != Signature || !(data[1] is byte rawOp))
                {
                    return;
                }

                Op op = (Op)rawOp;
                int sender = photonEvent.Sender;
                // False when there is no master client, so no announcement is accepted then.
                bool fromHost = PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber;

                // Requests go only to the master client's handler; any other peer ignores them
                // even if they reach it.
                if (rawOp < (byte)Op.State)
                {
                    // A request: only the host cares.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        HandleRequest(op, data, sender);
                    }
                }
                else if (fromHost && !PhotonNetwork.IsMasterClient)
                {
                    // An announcement: only a co-op player acts on it.
                    HandleAnnouncement(op, data);
                }
            }
            catch (Exception ex)
            {
                // Malformed data from any peer ends up here and is logged, so a bad message is not
                // thrown into Photon's event dispatch.
                UniversalCartHitch.Logger.LogError($"Error while handling a belt network message: {ex}");
            }
        }

        private static void HandleRequest(Op op, object[] data, int sender)
        {
            // The state request carries the sender's belt protocol: a mismatch is logged and shown
            // once per peer, and the sender gets the belt list either way.
            if (op == Op.RequestState)
            {
                // A missing or non-int version counts as 0, which mismatches ProtocolVersion and
                // triggers the warning.
                int peerVersion = data.Length >= 3 && data[2] is int v ? v : 0;
                if (!PeerVersion.TryGetValue(sender, out int previous) || previous != peerVersion)
                {
                    PeerVersion[sender] = peerVersion;
                    string peerName = PlayerName(sender);
                    if (peerVersion == ProtocolVersion)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Belt sync: player {sender} ('{peerName}') has a matching belt protocol ({peerVersion}).");
                    }
                    else
                    {
                        UniversalCartHitch.Logger.LogWarning($"Belt sync: player {sender} ('{peerName}') has a DIFFERENT belt protocol ({peerVersion}, host {ProtocolVersion}). Give them the same DLL.");
                        InteractionPrompt.Notify($"{peerName} has a different Universal Cart Attachments version", 2.5f);
                    }
                }

                // Answers only the asking peer, without raising the revision.
                SendState(sender);
                return;
            }

            // Every other request must carry an int id in slot 2, or it is dropped without a
            // reply.
            if (!(data.Length >= 3 && data[2] is int requestId))
            {
                return;
            }

            // The same id must never be handled twice.
            if (LastRequestId.TryGetValue(sender, out int handled) && requestId <= handled)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId} from player {sender} ignored: already handled (last {handled}).");
                return;
            }

            // All pacing below uses unscaled time, so pausing or slowing the game does not change
            // the limits.
            float now = Time.unscaledTime;

            // Rope-length requests are paced separately and, when too fast, not refused but *held*
            // (see DeferredLength and ApplyDeferredLengths), so the latest length still arrives.
            if (op == Op.RequestLength)
            {
                // Example: a length request at t=2.00 is applied. Another at t=2.05 is within 0.08
                // s, so its id is recorded and its value waits in DeferredLength.
                // ApplyDeferredLengths applies it from t=2.08.
                if (LastLengthTime.TryGetValue(sender, out float lastLength) && now - lastLength < MinLengthInterval)
                {
                    // The id is consumed even though the length waits, so a resend of it is
                    // rejected as a duplicate.
                    LastRequestId[sender] = requestId;
                    // NaN and infinite lengths are not stored; an earlier held value for this
                    // sender is kept.
                    if (data.Length >= 4 && data[3] is float heldLength && !float.IsNaN(heldLength) && !float.IsInfinity(heldLength))
                    {
                        DeferredLength[sender] = heldLength;
                    }

                    return;
                }

                LastLengthTime[sender] = now;
                // An accepted direct length replaces any older held value, which must not be
                // applied later over it.
                DeferredLength.Remove(sender);
            }
            else
            {
                if (LastRequestTime.TryGetValue(sender, out float last) && now - last < MinRequestInterval)
                {
                    // The id is not recorded on this path, so the client's next request with a
                    // higher id is handled normally.
                    Result(sender, requestId, false, "Too fast - try again");
                    return;
                }

                LastRequestTime[sender] = now;
            }

            // From here the id counts as handled, even if a check below refuses the request.
            LastRequestId[sender] = requestId;

            // Found by matching each avatar's actor number; a player whose avatar has not spawned
            // yet is refused.
            PlayerAvatar player = AvatarOfActor(sender);
            if (player == null)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId} ({op}) from player {sender} refused: their character is not in this level.");
                Result(sender, requestId, false, "Your character is not ready yet");
                return;
            }

            // Requests are refused while the belt item is unregistered, in the shop, or before the
            // level has finished generating.
            if (!BeltItemRegistration.Registered || SemiFunc.RunIsShop() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                Result(sender, requestId, false, "Belts can only be used in a level");
                return;
            }

            if (op != Op.RequestLength)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId} from player {sender} ('{player.playerName}'): {op}.");
            }

            // Unlike the checks above, Refuse also resends the belt list, so a dead or disabled
            // player's view is corrected.
            if (player.deadSet || player.isDisabled)
            {
                Refuse(sender, requestId, "You cannot do that right now");
                return;
            }

            switch (op)
            {
                case Op.RequestWear:
                    HandleWear(sender, requestId, player, data);
                    break;

                case Op.RequestTakeOff:
                    HandleTakeOff(sender, requestId, player);
                    break;

                case Op.RequestHook:
                    HandleHook(sender, requestId, player, data);
                    break;

                case Op.RequestUnhook:
                    HandleUnhook(sender, requestId, player);
                    break;

                case Op.RequestLength:
                    HandleLength(sender, requestId, player, data);
                    break;
            }
        }

        private static void HandleWear(int sender, int requestId, PlayerAvatar player, object[] data)
        {
            // Slots 3 and 4 must be ints, the item and target view ids; otherwise the request is
            // dropped without a reply.
            if (!(data.Length >= 5 && data[3] is int itemView && data[4] is int targetView))
            {
                return;
            }

            PhotonView view = itemView != 0 ? PhotonView.Find(itemView) : null;
            PhysGrabObject item = view != null ? view.GetComponent<PhysGrabObject>() : null;

            // The view must exist, have a PhysGrabObject and carry a BeltConnectorItem.
            if (item == null || item.GetComponent<BeltConnectorItem>() == null)
            {
                Refuse(sender, requestId, "That Belt Connector no longer exists");
                return;
            }

            // The holder check uses grabber ownership, so one player cannot put on an item held
            // only by someone else.
            if (!IsHeldBy(item, sender))
            {
                Refuse(sender, requestId, "Hold the Belt Connector to put it on");
                return;
            }

            float itemDistance = Vector3.Distance(item.transform.position, player.transform.position);
            if (itemDistance > ItemReach)
            {
                Refuse(sender, requestId, "The Belt Connector is too far away", $"item is {itemDistance:F1} m from the player");
                return;
            }

            // ValidTarget sends its own refusal, so a null result only needs an early return here.
            HitchableObject target = ValidTarget(sender, requestId, player, targetView);
            if (target == null)
            {
                return;
            }

            // Wearing happens before hooking. A failure here leaves nothing changed and returns
            // BeltManager's reason with its first letter capitalised.
            if (!BeltManager.Wear(player, item, out string wearReason))
            {
                Refuse(sender, requestId, Capitalise(wearReason));
                return;
            }

            WornBelt belt = BeltManager.GetWornBy(player);
            // A hook failure does not undo the wear, so the request still reports success, with
            // the hook failure in the message.
            if (belt != null && !BeltRope.Hook(belt, target, out string reason))
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: belt worn, rope not hooked: {reason}.");

                // Tell the player (their own screen) that the belt went on but the rope did not hook.
                Result(sender, requestId, true, "Belt worn, but the rope could not be hooked: " + reason);
                return;
            }

            Result(sender, requestId, true, "Belt worn and rope hooked. Walk away to pull; aim at the rope to unhook or change its length");
        }

        private static void HandleHook(int sender, int requestId, PlayerAvatar player, object[] data)
        {
            // The target view id must be an int in slot 3.
            if (!(data.Length >= 4 && data[3] is int targetView))
            {
                return;
            }

            WornBelt belt = BeltManager.GetWornBy(player);
            if (belt == null)
            {
                Refuse(sender, requestId, "You are not wearing a Belt Connector");
                return;
            }

            // A belt whose item is not known yet cannot be hooked.
            if (belt.Item == null)
            {
                Refuse(sender, requestId, "Your belt is not ready yet");
                return;
            }

            HitchableObject target = ValidTarget(sender, requestId, player, targetView);
            if (target == null)
            {
                return;
            }

            // Hooking to the cart already in use is answered as success with an empty message,
            // which the client does not display.
            if (ReferenceEquals(belt.Target, target))
            {
                Result(sender, requestId, true, "");
                return;
            }

            if (!BeltRope.Hook(belt, target, out string reason))
            {
                Refuse(sender, requestId, Capitalise(reason));
                return;
            }

            Result(sender, requestId, true, "");
        }

        private static void HandleUnhook(int sender, int requestId, PlayerAvatar player)
        {
            WornBelt belt = BeltManager.GetWornBy(player);
            // Covers both no belt and a belt with no rope hooked.
            if (belt == null || belt.Target == null)
            {
                // Nothing to release: announce the current truth so the aimer's prompt goes away.
                SendState(sender);
                return;
            }

            // No Result is sent on this path; only the unhook itself is performed.
            BeltRope.Unhook(belt, "unhooked by its wearer", false);
        }

        private static void HandleLength(int sender, int requestId, PlayerAvatar player, object[] data)
        {
            // NaN or infinite values are dropped here, as on the deferred path.
            if (!(data.Length >= 4 && data[3] is float length && !float.IsNaN(length) && !float.IsInfinity(length)))
            {
                return;
            }

            WornBelt belt = BeltManager.GetWornBy(player);
            // A length change without a hooked rope is ignored silently.
            if (belt == null || belt.Target == null)
            {
                return;
            }

            BeltRope.SetLength(belt, length);
        }

        /// <summary>
        /// Applies the rope-length changes that arrived too soon, once a full pacing interval has
        /// passed since that player's last accepted change. Drives the rope to the *latest* length
        /// requested.
        /// </summary>
        private static void ApplyDeferredLengths()
        {
            // The usual case returns here without allocating.
            if (DeferredLength.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;

            // Iterates over a copy of the keys, because entries are removed inside the loop.
            foreach (int actor in new List<int>(DeferredLength.Keys))
            {
                // Held only while the last applied change for this actor is less than
                // MinLengthInterval old.
                if (LastLengthTime.TryGetValue(actor, out float last) && now - last < MinLengthInterval)
                {
                    continue;
                }

                float length = DeferredLength[actor];
                DeferredLength.Remove(actor);
                // Applying a held value restarts the actor's pacing interval, the same as a direct
                // request.
                LastLengthTime[actor] = now;

                PlayerAvatar player = AvatarOfActor(actor);
                // The held value is dropped if the player or their hooked rope is gone by now.
                WornBelt belt = player != null ? BeltManager.GetWornBy(player) : null;
                if (belt != null && belt.Target != null)
                {
                    BeltRope.SetLength(belt, length);
                }
            }
        }

        /// <summary>
        /// Resolves a target view id into a towable hitchable that exists and that the player really
        /// can reach.
        /// </summary>
        private static HitchableObject ValidTarget(int sender, int requestId, PlayerAvatar player, int targetView)
        {
            // Unknown view ids, destroyed transforms and dead objects all get the same refusal.
            if (!HitchableRegistry.TryGetByViewId(targetView, out HitchableObject target)
                || target == null || target.Transform == null || !target.IsAlive)
            {
                Refuse(sender, requestId, "That cart or vehicle no longer exists");
                return null;
            }

            if (!BeltInteraction.IsTowable(target.Kind))
            {
                Refuse(sender, requestId, "The Belt Connector only hooks onto C.A.R.T.s, Scouts and Haulers");
                return null;
            }

            // Example: with an interaction range of 4 the limit is 7 m, so a cart 7.5 m away is
            // refused.
            float distance = Vector3.Distance(target.Transform.position, player.transform.position);
            float max = PluginConfig.InteractionRange.Value + TargetReachExtra;
            if (distance > max)
            {
                Refuse(sender, requestId, "Too far from the cart", $"target is {distance:F1} m away (limit {max:F1} m)");
                return null;
            }

            return target;
        }

        /// <summary>
        /// A host's message to one player, shown on their screen.
        /// </summary>
        internal static void SendNotice(int actor, string message)
        {
            // Only the host may send notices, and actor 0 never receives one.
            if (!IsHost || actor == 0)
            {
                return;
            }

            // Payload: signature, Notice op and the message, read from slot 2 by
            // HandleAnnouncement.
            object[] content = new object[] { Signature, (byte)Op.Notice, message };
            Raise(content, new RaiseEventOptions { TargetActors = new int[] { actor } });
        }

        /// <summary>
        /// Tells <paramref name="actor"/> that their rope just broke.
        /// </summary>
        internal static void SendRopeWarning(int actor, int connectionId, string message)
        {
            if (!IsHost || actor == 0)
            {
                return;
            }

            // The connection id goes before the message, matching slots 2 and 3 on the receiving
            // side.
            object[] content = new object[] { Signature, (byte)Op.RopeWarning, connectionId, message };
            Raise(content, new RaiseEventOptions { TargetActors = new int[] { actor } });
        }

        private static void HandleTakeOff(int sender, int requestId, PlayerAvatar player)
        {
            WornBelt belt = BeltManager.GetWornBy(player);
            if (belt == null)
            {
                Refuse(sender, requestId, "You are not wearing a Belt Connector");
                return;
            }

            // On success TakeOff hands back the removed item, which may be null or lack a view;
            // itemView is then 0.
            if (!BeltManager.TakeOff(belt, out string reason, out PhysGrabObject item))
            {
                Refuse(sender, requestId, Capitalise(reason));
                return;
            }

            int itemView = item != null && item.photonView != null ? item.photonView.ViewID : 0;

            // Clears any pending broadcast, because this one already carries the current list and
            // the next Tick would only repeat it.
            _dirty = false;
            _revision++;
            // The new list is raised before the Returned message below.
            SendState(null);

            // Tell the wearer's own game which item to put back in the inventory: their client takes
            // the first free slot itself.
            RaiseEventOptions options = new RaiseEventOptions();
            options.TargetActors = new int[] { sender };
            // The request id goes with the item view so the wearer can match it against
            // _pendingTakeOff.
            Raise(new object[]
            {
                Signature, (byte)Op.Returned, requestId, itemView,
            }, options);

            UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: belt taken off; player {sender} asked to put item view {itemView} in a free slot.");
        }

        // --- incoming ---------------------------------------------------------------------

        private static void HandleAnnouncement(Op op, object[] data)
        {
            switch (op)
            {
                case Op.State:
                {
                    // Header: revision, per-belt field count, belt count. Example: two belts with
                    // 8 fields need 5 + 16 = 21 values.
                    if (!(data.Length >= 5 && data[2] is int revision && data[3] is int fields && data[4] is int count))
                    {
                        return;
                    }

                    // A stride smaller than eight, a negative count or a short array discards the
                    // whole announcement.
                    if (fields < FieldsPerBelt || count < 0 || data.Length < 5 + count * fields)
                    {
                        return;
                    }

                    // A list with the same revision as the applied one is still accepted, for
                    // example one sent in reply to a request.
                    if (revision < _appliedRevision)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Belt sync: ignored an older belt list (revision {revision}, already have {_appliedRevision}).");
                        return;
                    }

                    List<BeltState> states = new List<BeltState>(count);
                    for (int i = 0; i < count; i++)
                    {
                        // Uses the announced stride, so any extra fields per belt are skipped.
                        int at = 5 + i * fields;
                        if (!(data[at] is string ownerKey
                              && data[at + 1] is int ownerActor
                              && data[at + 2] is int avatarView
                              && data[at + 3] is int itemView
                              && data[at + 4] is string instanceName
                              && data[at + 5] is int targetView
                              && data[at + 6] is byte targetEnd
                              && data[at + 7] is float ropeLength))
                        {
                            // One mistyped entry discards the whole list and leaves
                            // _appliedRevision unchanged, so no partial list is ever applied.
                            return;
                        }

                        states.Add(new BeltState
                        {
                            OwnerKey = ownerKey,
                            OwnerActor = ownerActor,
                            AvatarView = avatarView,
                            ItemView = itemView,
                            InstanceName = instanceName,
                            TargetView = targetView,
                            TargetEnd = targetEnd,
                            RopeLength = ropeLength,
                        });
                    }

                    // Recorded before applying, so a later older list is refused even if some
                    // objects were missing this time.
                    _appliedRevision = revision;
                    int missing = BeltManager.ApplyRemoteState(states);
                    UniversalCartHitch.Logger.LogInfo($"Belt sync: applied the host's list, revision {revision} ({count} belt(s) worn"
                        + $"{(missing > 0 ? $", {missing} wearer(s) or rope object(s) not in this game yet" : string.Empty)}).");
                    // Some wearers or rope objects are not in this game yet, so the list is
                    // requested again later.
                    if (missing > 0)
                    {
                        AskForStateSoon();
                    }

                    return;
                }

                case Op.Result:
                {
                    if (!(data.Length >= 5 && data[2] is int requestId && data[3] is bool ok && data[4] is string message))
                    {
                        return;
                    }

                    UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: the host {(ok ? "accepted" : "refused")}: {message}.");
                    // A refused take-off means no Returned message will follow, so the client
                    // stops waiting for it.
                    if (!ok && requestId == _pendingTakeOff)
                    {
                        _pendingTakeOff = 0;
                    }

                    // Empty messages, such as a successful hook, are logged but not shown.
                    if (!string.IsNullOrEmpty(message))
                    {
                        InteractionPrompt.Notify(message, 2.5f);
                    }

                    return;
                }

                case Op.Notice:
                {
                    if (data.Length >= 3 && data[2] is string notice && !string.IsNullOrEmpty(notice))
                    {
                        UniversalCartHitch.Logger.LogInfo("Belt Connector (from the host): " + notice + ".");
                        InteractionPrompt.Notify(notice, 2.5f);
                    }

                    return;
                }

                case Op.RopeWarning:
                {
                    if (data.Length >= 4 && data[2] is int connectionId && data[3] is string warning && !string.IsNullOrEmpty(warning))
                    {
                        UniversalCartHitch.Logger.LogInfo($"Belt rope warning from the host (connection {connectionId}): {warning}");
                        RopeDisconnectNotifier.Show(connectionId, warning);
                    }

                    return;
                }

                case Op.Returned:
                {
                    if (!(data.Length >= 4 && data[2] is int requestId && data[3] is int itemView))
                    {
                        return;
                    }

                    // A stale or unexpected return is ignored, so an item is stored only for this
                    // game's own pending take-off.
                    if (requestId != _pendingTakeOff)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: item return ignored (not the take-off this game is waiting for).");
                        return;
                    }

                    _pendingTakeOff = 0;
                    // Runs on the plugin instance because this static class cannot start
                    // coroutines itself.
                    UniversalCartHitch.Instance.StartCoroutine(PutReturnedItemAway(requestId, itemView));
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the belt the host returned after a take-off in the first free inventory slot, or
        /// leaves it where the host placed it.
        /// </summary>
        private static IEnumerator PutReturnedItemAway(int requestId, int itemView)
        {
            // Waits 0.2 s of scaled game time so the host's changes to the item can arrive before
            // it is inspected.
            yield return new WaitForSeconds(0.2f);

            PhotonView view = itemView != 0 ? PhotonView.Find(itemView) : null;
            PhysGrabObject item = view != null ? view.GetComponent<PhysGrabObject>() : null;
            ItemEquippable equippable = item != null ? item.GetComponent<ItemEquippable>() : null;
            PlayerAvatar local = PlayerAvatar.instance;

            if (item == null || equippable == null || local == null || local.photonView == null)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: returned item not found here; it stays where the host placed it.");
                yield break;
            }

            // Does not store an item that has been worn again or is already going into a slot.
            if (BeltManager.IsWornItem(item) || equippable.isEquipped || equippable.isEquipping)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: returned item is worn or already stored again; left alone.");
                yield break;
            }

            // A missing Inventory is handled like a full one.
            int slot = Inventory.instance != null ? Inventory.instance.GetFirstFreeInventorySpotIndex() : -1;
            if (slot < 0)
            {
                UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: inventory full; the belt stays in front of the player.");
                InteractionPrompt.Notify("Inventory full - belt placed at your feet", 2.5f);
                yield break;
            }

            // Equips into the free slot on behalf of the local avatar's view; the logged slot
            // number is one-based.
            equippable.RequestEquip(slot, local.photonView.ViewID);
            UniversalCartHitch.Logger.LogInfo($"Belt request {requestId}: belt taken off; asked to store it in inventory slot {slot + 1}.");
        }

        // --- outgoing ---------------------------------------------------------------------

        /// <summary>Announces the belt list to one player, or to every other player when
        /// <paramref name="toActor"/> is null.</summary>
        private static void SendState(int? toActor)
        {
            // Only the host announces, so a stray call on a client sends nothing.
            if (!IsHost)
            {
                return;
            }

            List<BeltState> states = BeltManager.Snapshot();
            // Header layout: signature, op, revision, fields per belt, belt count;
            // HandleAnnouncement reads it in this order.
            List<object> content = new List<object> { Signature, (byte)Op.State, _revision, FieldsPerBelt, states.Count };

            foreach (BeltState state in states)
            {
                content.Add(state.OwnerKey);
                content.Add(state.OwnerActor);
                content.Add(state.AvatarView);
                content.Add(state.ItemView);
                // A null name becomes an empty string, because the receiver requires a string in
                // this slot and would otherwise reject the whole list.
                content.Add(state.InstanceName ?? string.Empty);
                content.Add(state.TargetView);
                content.Add(state.TargetEnd);
                content.Add(state.RopeLength);
            }

            // A broadcast goes to Others because the host already holds the list it is sending.
            RaiseEventOptions options = toActor.HasValue
                ? new RaiseEventOptions { TargetActors = new int[] { toActor.Value } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.Others };

            Raise(content.ToArray(), options);
        }

        private static void Refuse(int toActor, int requestId, string message, string detail = null)
        {
            // The detail text goes only to the host's log; the player sees only the message.
            UniversalCartHitch.Logger.LogInfo($"Belt request {requestId} from player {toActor} refused: {message}{(detail != null ? " (" + detail + ")" : string.Empty)}.");
            Result(toActor, requestId, false, message);
            // Each refusal also resends the list, so a prediction the client made locally is
            // replaced by the host's state.
            SendState(toActor);
        }

        private static void Result(int toActor, int requestId, bool ok, string message)
        {
            // Payload order is request id, ok flag, then message, matching the Result case on the
            // client.
            object[] content = new object[] { Signature, (byte)Op.Result, requestId, ok, message };
            Raise(content, new RaiseEventOptions { TargetActors = new int[] { toActor } });
        }

        private static void SendToHost(Op op, params object[] values)
        {
            // Adds the signature and op in front of the caller's values, so a request id lands in
            // slot 2.
            object[] content = new object[values.Length + 2];
            content[0] = Signature;
            content[1] = (byte)op;
            Array.Copy(values, 0, content, 2, values.Length);
            Raise(content, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        private static void Raise(object[] content, RaiseEventOptions options)
        {
            // Nothing is sent outside co-op, which makes every send helper a no-op in
            // single-player.
            if (!Active)
            {
                return;
            }

            // Every belt message is sent reliably, so requests and lists are not lost.
            PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
        }

        // --- helpers ----------------------------------------------------------------------

        private static PlayerAvatar AvatarOfActor(int actor)
        {
            // Linear search over all players; returns the first avatar whose actor number matches,
            // or null.
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
            {
                if (avatar != null && BeltManager.ActorOf(avatar) == actor)
                {
                    return avatar;
                }
            }

            return null;
        }

        private static bool IsHeldBy(PhysGrabObject item, int actor)
        {
            // True if any grabber owned by the actor is holding the item; other players holding it
            // too does not matter.
            foreach (PhysGrabber grabber in item.playerGrabbing)
            {
                if (grabber != null && grabber.photonView != null && grabber.photonView.Owner != null
                    && grabber.photonView.Owner.ActorNumber == actor)
                {
                    return true;
                }
            }

            return false;
        }

        private static string PlayerName(int actor)
        {
            // Shows "?" for an actor who is no longer in the room.
            Player player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            return player == null ? "?" : player.NickName;
        }

        private static string Capitalise(string text)
        {
            // Null or empty text is returned unchanged.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Only the first character changes, for example "too far" becomes "Too far".
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
