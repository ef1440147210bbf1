using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.Networking
{
    /// <summary>
    /// Multiplayer synchronisation for Cart Stackers.
    ///
    /// HOST AUTHORITY. The host (Photon Master Client) owns stacker state. A client that installs,
    /// removes, or releases a stacker asks the host; the host changes its own state and announces the
    /// result to everybody. Joining players get the whole list when they check in. The host validates
    /// every request against the mount's own state and refuses stale ideas.
    /// </summary>
    internal static class StackNetwork
    {
        /// <summary>
        /// Photon reserves event codes 200 and above for itself, so a custom code has to stay below
        /// 200. Another mod could pick the same code, which is why the signature below also has to
        /// match.
        /// </summary>
        private const byte EventCode = 174;
        /// <summary>
        /// Every message starts with this int and then a byte Op. OnEvent silently drops anything
        /// without both.
        /// </summary>
        private const int Signature = 0x55435331; // 'UCS1'
        /// <summary>
        /// The host drops a second change request from the same actor that arrives within 0.15 s of
        /// the previous one.
        /// </summary>
        private const float MinRequestInterval = 0.15f;

        /// <summary>
        /// Values below 10 are requests from a client to the host. Values of 10 and above are
        /// announcements from the host. OnEvent routes on that split, so a new Op has to keep to
        /// it.
        /// </summary>
        private enum Op : byte
        {
            RequestState = 1,
            RequestInstall = 2,
            RequestUninstall = 3,
            RequestRelease = 4,
            State = 10,
            Rejected = 11,
        }

        private static bool _initialized;
        private static bool _subscribed;
        private static bool _wasActive;
        private static bool _wasClient;
        private static bool _dirty;
        private static float _nextPeerCheck;
        private static float _stateRequestAt = -1f;

        /// <summary>
        /// Keyed by Photon actor number, as are the other per-player tables.
        /// </summary>
        private static readonly Dictionary<int, float> LastRequestTime = new Dictionary<int, float>();

        /// <summary>
        /// What version of the stacking network protocol each connected player is running.
        /// </summary>
        private static readonly Dictionary<int, int> PeerVersion = new Dictionary<int, int>();

        /// <summary>When each player first appeared on this client, so a silent one can be told on.</summary>
        private static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();

        /// <summary>Actors already warned about, so the advice is not repeated every second.</summary>
        private static readonly HashSet<int> Warned = new HashSet<int>();

        /// <summary>
        /// How long the host waits for a player to check in before warning that their game is
        /// probably missing the mod.
        /// </summary>
        private const float HandshakeTimeout = 15f;
        /// <summary>
        /// The client sends this with RequestState. A client that sends no version is counted as 1.
        /// Any change to a message layout needs a new number so the host's mismatch warning can
        /// tell.
        /// </summary>
        private const int ProtocolVersion = 2;

        private static bool Active => HitchNetwork.Active;
        private static bool IsClient => HitchNetwork.IsClient;
        private static bool IsHost => HitchNetwork.IsHost;

        // ------------------------------------------------------------------

        internal static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            // This only sets a flag. The broadcast happens in Tick, so the state is sent at most
            // once per tick however many changes happened in between.
            StackerManager.Changed += () =>
            {
                // Coalesce: a pass that installs and immediately releases broadcasts once, at the end.
                if (IsHost)
                {
                    _dirty = true;
                }
            };

            HitchableRegistry.Added += OnObjectAdded;
        }

        /// <summary>Once per second, from the driver.</summary>
        internal static void Tick()
        {
            if (GameManager.instance == null)
            {
                return;
            }

            // The handler is added once and never removed. It ignores events while not in a
            // multiplayer game.
            if (!_subscribed)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
            }

            bool active = Active;
            bool client = active && !PhotonNetwork.IsMasterClient;

            // On any switch between offline, host and client, the per-session tables are reset. A
            // game that was a client drops its stackers, because they mirrored the previous host's
            // state.
            if (active != _wasActive || client != _wasClient)
            {
                if (_wasClient)
                {
                    StackerManager.ClearAll("left the multiplayer game");
                }
                LastRequestTime.Clear();
                PeerVersion.Clear();
                FirstSeen.Clear();
                Warned.Clear();
                _dirty = false;
                // A new client asks for state 1.5 s later, on the first Tick after that. For
                // example, becoming a client at 100.0 s asks at the tick at or after 101.5 s.
                _stateRequestAt = client ? Time.unscaledTime + 1.5f : -1f;
                _wasActive = active;
                _wasClient = client;
            }

            if (!active)
            {
                return;
            }

            if (client)
            {
                if (_stateRequestAt >= 0f && Time.unscaledTime >= _stateRequestAt)
                {
                    // The timer is cleared before sending, so each schedule produces a single
                    // request. OnObjectAdded, or a State reply that is still waiting on objects,
                    // sets it again.
                    _stateRequestAt = -1f;
                    SendToHost(Op.RequestState, ProtocolVersion);
                    UniversalCartHitch.Logger.LogInfo($"Stacker sync: asked the host for its stacker list (this game: stacker protocol {ProtocolVersion}, Cart Stacker item {(StackerItemRegistration.Registered ? "registered" : "NOT registered")}).");
                }
            }
            else
            {
                if (_dirty)
                {
                    _dirty = false;
                    // A null target broadcasts to every other player.
                    SendState(null);
                }
                CheckPeers();
            }
        }

        /// <summary>
        /// Logs, then tells the host (with an on-screen notice) who has not checked in. They
        /// join the game fine but they can neither see nor use a stacker, and they will
        /// come to the host asking why.
        /// </summary>
        private static void CheckPeers()
        {
            if (Time.unscaledTime < _nextPeerCheck)
            {
                return;
            }
            // The scan runs at most once per second.
            _nextPeerCheck = Time.unscaledTime + 1f;

            foreach (Player player in PhotonNetwork.PlayerListOthers)
            {
                int actor = player.ActorNumber;
                if (!FirstSeen.ContainsKey(actor))
                {
                    FirstSeen[actor] = Time.unscaledTime;
                }
                // An actor is skipped if they have checked in, have already been warned about, or
                // were first noticed by this game less than 15 s ago. The timer starts when this
                // game first sees them, not when they joined.
                if (PeerVersion.ContainsKey(actor) || Warned.Contains(actor) || Time.unscaledTime - FirstSeen[actor] < HandshakeTimeout)
                {
                    continue;
                }
                Warned.Add(actor);
                UniversalCartHitch.Logger.LogWarning($"Stacker sync: player {actor} ('{player.NickName}') has not been in touch after {HandshakeTimeout:F0} s. Their game is probably missing Universal Cart Attachments, REPOLib, or this version of the DLL. They will not see or be able to use Cart Stackers.");
                InteractionPrompt.Notify($"{player.NickName} is missing Universal Cart Attachments or REPOLib", 2.5f);
            }
        }

        // --- sending on behalf of the local player --------------------------

        /// <summary>
        /// The item-button action. On the host it happens at once; on a client it is a request, and the
        /// host's reply does the actual work.
        /// </summary>
        internal static void Install(HitchableObject cart, int side, PhysGrabObject item)
        {
            if (IsClient)
            {
                // 0 stands for "no view". The host treats it as an item that no longer exists.
                int itemViewId = item.photonView != null ? item.photonView.ViewID : 0;
                SendToHost(Op.RequestInstall, cart.ViewId, side, itemViewId);
                UniversalCartHitch.Logger.LogInfo($"Stacker install request sent to the host for {StackerManager.Describe(cart)}.");
                return;
            }

            StackerMount result = StackerManager.Install(cart, side, item, out string reason);
            if (result == null)
            {
                Refuse(reason);
            }
        }

        internal static void Uninstall(StackerMount mount)
        {
            if (IsClient)
            {
                SendToHost(Op.RequestUninstall, mount.Id);
                UniversalCartHitch.Logger.LogInfo($"Stacker remove request sent to the host for stacker {mount.Id}.");
                return;
            }

            if (!StackerManager.Uninstall(mount, out string reason))
            {
                Refuse(reason);
            }
        }

        internal static void Release(StackerMount mount)
        {
            if (IsClient)
            {
                SendToHost(Op.RequestRelease, mount.Id);
                UniversalCartHitch.Logger.LogInfo($"Stacker release request sent to the host for stacker {mount.Id}.");
                return;
            }

            if (!StackerManager.Release(mount, out string reason))
            {
                Refuse(reason);
            }
        }

        private static void Refuse(string reason)
        {
            UniversalCartHitch.Logger.LogInfo($"Cart Stacker: refused: {reason}.");
            InteractionPrompt.Notify(Capitalise(reason), 2.5f);
        }

        // --- receiving -------------------------------------------------------

        private static void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EventCode)
            {
                return;
            }

            try
            {
                if (!Active)
                {
                    return;
                }

                // The payload has to be object[] { int signature, byte op, ... }. Anything shorter
                // or differently typed is ignored.
                if (!(photonEvent.CustomData is object[] data) || data.Length < 2)
                {
                    return;
                }
                if (!(data[0] is int signature) || signature != Signature || !(data[1] is byte raw))
                {
                    return;
                }

                var op = (Op)raw;
                int sender = photonEvent.Sender;
                // Announcements are accepted only from the current master client, so another
                // client cannot push stacker state.
                bool fromHost = PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber;

                // Requests are handled only by the master. The master ignores announcements,
                // including any it might receive.
                if (op < Op.State)
                {
                    if (PhotonNetwork.IsMasterClient)
                    {
                        HandleRequest(op, data, sender);
                    }
                }
                else if (fromHost && !PhotonNetwork.IsMasterClient)
                {
                    HandleAnnouncement(op, data);
                }
            }
            catch (Exception ex)
            {
                // A malformed message is logged here instead of throwing into Photon's event
                // dispatch.
                UniversalCartHitch.Logger.LogError($"Error while handling a stacker network message: {ex}");
            }
        }

        /// <summary>HOST side: a client asked us to change state.</summary>
        private static void HandleRequest(Op op, object[] data, int sender)
        {
            if (op == Op.RequestState)
            {
                // A client announcing itself, with the version of the stacking network protocol its
                // DLL speaks. This is how the host can tell, in its own log, that a player is running
                // a different DLL.
                int version = data.Length >= 3 && data[2] is int v ? v : 1;
                // Logging and the on-screen notice happen only on the first check-in or when the
                // version changes. Clients re-ask every 1.5 s while waiting on objects. The reply
                // with the full state is sent every time.
                if (!PeerVersion.TryGetValue(sender, out int previous) || previous != version)
                {
                    PeerVersion[sender] = version;
                    Player peer = PhotonNetwork.CurrentRoom?.GetPlayer(sender);

                    string name = peer != null ? peer.NickName : "?";
                    if (version == ProtocolVersion)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Stacker sync: player {sender} ('{name}') has Universal Cart Attachments with a matching stacker protocol ({version}).");
                    }
                    else
                    {
                        UniversalCartHitch.Logger.LogWarning($"Stacker sync: player {sender} ('{name}') has a DIFFERENT version of Universal Cart Attachments (stacker protocol {version}, host {ProtocolVersion}). Give them the same DLL.");
                        InteractionPrompt.Notify($"{name} has a different Universal Cart Attachments version", 2.5f);
                    }
                }
                SendState(sender);
                return;
            }

            // RequestState has already returned above, so it is never rate-limited. The limit
            // covers only install, uninstall and release.
            UniversalCartHitch.Logger.LogInfo($"Stacker request from player {sender}: {op}.");

            float now = Time.unscaledTime;
            // A dropped request gets no Rejected reply. The client hears nothing.
            if (LastRequestTime.TryGetValue(sender, out float previousTime) && now - previousTime < MinRequestInterval)
            {
                // A client that pressed a button repeatedly. One that matters is sent again by them.
                return;
            }
            LastRequestTime[sender] = now;

            switch (op)
            {
                case Op.RequestInstall:
                {
                    // The layout is [signature, op, cartViewId, side, itemViewId]. A short or
                    // mistyped request is dropped without a reply.
                    if (data.Length < 5
                        || !(data[2] is int cartViewId) || !(data[3] is int side) || !(data[4] is int itemViewId))
                    {
                        return;
                    }

                    if (!HitchableRegistry.TryGetByViewId(cartViewId, out HitchableObject cart) || cart == null)
                    {
                        Reject(sender, "That cart no longer exists");
                        return;
                    }

                    // The item is looked up by its Photon view id, and must be one the host knows as
                    // a PhysGrabObject.
                    PhotonView itemView = itemViewId != 0 ? PhotonView.Find(itemViewId) : null;
                    var item = itemView != null ? itemView.GetComponent<PhysGrabObject>() : null;
                    if (item == null)
                    {
                        Reject(sender, "That Cart Stacker no longer exists");
                        return;
                    }

                    // Range the host measures for itself, so nobody can reach down the corridor.
                    float distance = Vector3.Distance(item.transform.position, cart.Transform.position);
                    if (distance > 8f)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Stacker install request from player {sender} refused: the item is {distance:F1} m from the cart.");
                        Reject(sender, "Too far from the cart");
                        return;
                    }

                    if (StackerManager.Install(cart, side, item, out string reason) == null)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Stacker install request from player {sender} refused: {reason}.");
                        Reject(sender, Capitalise(reason));
                    }
                    break;
                }

                case Op.RequestUninstall:
                case Op.RequestRelease:
                {
                    if (data.Length < 3 || !(data[2] is int id))
                    {
                        return;
                    }
                    StackerMount mount = StackerManager.FindById(id);
                    if (mount == null)
                    {
                        Reject(sender, "That stacker no longer exists");
                        return;
                    }

                    // `reason` is declared by the first arm's out variable and reused by the
                    // second.
                    bool handled = op == Op.RequestRelease
                        ? StackerManager.Release(mount, out string reason)
                        : StackerManager.Uninstall(mount, out reason);
                    if (!handled)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Stacker request ({op}) from player {sender} refused: {reason}.");
                        Reject(sender, Capitalise(reason));
                    }
                    break;
                }
            }
        }

        /// <summary>CLIENT side: the host announced the truth.</summary>
        private static void HandleAnnouncement(Op op, object[] data)
        {
            switch (op)
            {
                case Op.State:
                {
                    // The layout is [signature, op, count] followed by six fields per stacker. For
                    // example, 2 stackers need 3 + 2 × 6 = 15 elements.
                    if (data.Length < 3 || !(data[2] is int count) || count < 0
                        || data.Length < 3 + count * 6)
                    {
                        return;
                    }

                    var states = new List<StackerState>(count);
                    for (int i = 0; i < count; i++)
                    {
                        int o = 3 + i * 6;
                        if (!(data[o] is int id) || !(data[o + 1] is int cartView) || !(data[o + 2] is int side)
                            || !(data[o + 3] is int itemView) || !(data[o + 4] is int upper) || !(data[o + 5] is byte phase))
                        {
                            // One malformed entry discards the whole list, so nothing is applied.
                            return;
                        }
                        states.Add(new StackerState { Id = id, CartView = cartView, Side = side, ItemView = itemView, UpperView = upper, Phase = (StackPhase)phase });
                    }

                    // The return value is the number of referenced objects that have not spawned
                    // on this game yet.
                    int waitingOn = StackerManager.ApplyRemoteState(states);
                    UniversalCartHitch.Logger.LogInfo($"Stacker sync: received the host's list ({count} stacker(s), {waitingOn} object(s) not on this game yet).");
                    if (waitingOn > 0)
                    {
                        // Some were sent before their carts and items had spawned here. Come back and
                        // apply them later rather than waiting for the host to change something.
                        _stateRequestAt = Time.unscaledTime + 1.5f;
                    }
                    break;
                }

                case Op.Rejected:
                {
                    if (data.Length >= 3 && data[2] is string message)
                    {
                        UniversalCartHitch.Logger.LogInfo($"Cart Stacker: the host refused: {message}.");
                        InteractionPrompt.Notify(message, 2.5f);
                    }
                    break;
                }
            }
        }

        // --- host outbound ---------------------------------------------------

        private static void OnObjectAdded(HitchableObject obj)
        {
            // A late-spawning cart may carry a stacker (level generation order). Ask again once it and
            // anything reported early have had a moment.
            if (IsClient)
            {
                // Each spawn pushes the request back. A burst of spawns leads to one request 1.5 s
                // after the last one.
                _stateRequestAt = Time.unscaledTime + 1.5f;
            }
        }

        private static void SendState(int? toActor)
        {
            if (!IsHost)
            {
                return;
            }

            var states = StackerManager.Snapshot();
            // The layout must match HandleAnnouncement: count, then Id, CartView, Side, ItemView,
            // UpperView, Phase. Phase travels as a byte, so StackPhase values must fit in one.
            var data = new List<object> { Signature, (byte)Op.State, states.Count };
            foreach (StackerState state in states)
            {
                data.Add(state.Id);
                data.Add(state.CartView);
                data.Add(state.Side);
                data.Add(state.ItemView);
                data.Add(state.UpperView);
                data.Add((byte)state.Phase);
            }

            // A reply goes only to the actor who asked. A broadcast uses Others, because the host
            // already holds the state.
            RaiseEventOptions options = toActor.HasValue
                ? new RaiseEventOptions { TargetActors = new[] { toActor.Value } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            Raise(data.ToArray(), options);
        }

        private static void Reject(int toActor, string message)
        {
            var data = new object[] { Signature, (byte)Op.Rejected, message };
            Raise(data, new RaiseEventOptions { TargetActors = new[] { toActor } });
        }

        // --- plumbing ----------------------------------------------------------

        private static void SendToHost(Op op, params object[] values)
        {
            var data = new object[values.Length + 2];
            data[0] = Signature;
            data[1] = (byte)op;
            Array.Copy(values, 0, data, 2, values.Length);
            // The request goes to whoever is master when it is raised.
            Raise(data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        private static void Raise(object[] content, RaiseEventOptions options)
        {
            // Nothing is sent outside a multiplayer game.
            if (!Active)
            {
                return;
            }

            // Sent reliably, because neither side retries a lost request or announcement.
            PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
        }

        private static string Capitalise(string text)
        {
            // Null and empty strings come back unchanged. For example, "too far" becomes "Too
            // far".
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
