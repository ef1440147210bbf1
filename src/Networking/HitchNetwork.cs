using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;
using UnityEngine;

namespace UniversalCartHitch.Networking
{
    /// <summary>
    /// Co-op sync for the host-authoritative multiplayer mode: hitches are only ever created,
    /// removed, or re-spaced by the host, and every other player plays them back. New joiners receive
    /// the host's whole list; spacing changes made locally are held briefly before the host's value
    /// is accepted again.
    /// </summary>
    internal static class HitchNetwork
    {
        /// <summary>
        /// One event code carries every op; it must be the same on all players.
        /// </summary>
        private const byte EventCode = 173;

        // Lets this mod's events be told apart from anything else a mod uses the same event code for.
        private const int Signature = 1430472753;

        // How often hitch state is streamed while multiplayer is in use. Spacing is the thing worth
        // getting low-latency; everything else just goes out when it happens.
        private const float SendInterval = 0.1f;

        // How long a local spacing change is authoritative before the host's value is accepted again.
        // Long enough for the request to reach the host and the result to travel back with no jitter.
        private const float LocalHoldTime = 0.6f;

        // Spam guard for requests received by the host (per sender).
        private const float MinRequestInterval = 0.08f;

        private static bool _initialized;
        private static bool _subscribed;
        private static bool _wasActive;
        private static bool _wasClient;
        private static float _nextSend;
        /// <summary>
        /// -1 means no snapshot request is scheduled.
        /// </summary>
        private static float _snapshotRequestAt = -1f;

        // Host side: ids whose spacing changed since the last flush.
        private static readonly HashSet<int> DirtySpacing = new HashSet<int>();

        // Host side: per-sender last accepted request time.
        private static readonly Dictionary<int, float> LastRequestTime = new Dictionary<int, float>();

        // Client side: host hitches waiting for their ends to replicate to this machine.
        private static readonly List<LinkData> Unresolved = new List<LinkData>();

        // Client side: spacing requests waiting to be sent (collapses repeated input to the latest value).
        private static readonly Dictionary<int, float> PendingSpacing = new Dictionary<int, float>();

        // Client side: ids whose spacing was changed locally and is held against the host's value.
        private static readonly Dictionary<int, SpacingHold> Holds = new Dictionary<int, SpacingHold>();

        /// <summary>
        /// Keys are collected here first, because removing from Holds while enumerating it would
        /// throw.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        /// <summary>True while a co-op multiplayer game is running.</summary>
        internal static bool Active => GameManager.instance != null && SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;

        /// <summary>True for every player except the elected host.</summary>
        internal static bool IsClient => Active && !PhotonNetwork.IsMasterClient;

        /// <summary>True for the elected host.</summary>
        internal static bool IsHost => Active && PhotonNetwork.IsMasterClient;

        /// <summary>True while the host has announced itself as a mod user.</summary>
        internal static bool HostHasMod { get; private set; }

        /// <summary>Hitches announced by the host that are still waiting for their ends to exist here.</summary>
        internal static int UnresolvedCount => Unresolved.Count;

        internal static void Initialize()
        {
            // Repeat calls would subscribe the handlers twice.
            if (_initialized)
                return;
            _initialized = true;

            HitchManager.LinkAdded += OnLinkAdded;
            HitchManager.LinkRemoved += OnLinkRemoved;
            HitchManager.LinkSpacingChanged += OnLinkSpacingChanged;
            HitchableRegistry.Added += OnObjectAdded;
        }

        /// <summary>
        /// Called from the global manager each frame: subscribes to networking events, reacts to
        /// joins/leaves/role changes, and streams state while multiplayer is in use.
        /// </summary>
        internal static void Tick()
        {
            if (GameManager.instance == null)
                return;

            // Subscribed once, after the game manager exists.
            if (!_subscribed)
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _subscribed = true;
            }

            bool active = Active;
            bool client = active && !PhotonNetwork.IsMasterClient;

            if (active != _wasActive || client != _wasClient)
            {
                // OnRoleChanged reads _wasClient as the previous role, so it must run before the
                // fields are updated.
                OnRoleChanged(active, client);
                _wasActive = active;
                _wasClient = client;
            }

            if (!active)
                return;

            float now = Time.unscaledTime;

            if (client)
            {
                // Reset before sending so the request goes out once per scheduling.
                if (_snapshotRequestAt >= 0f && now >= _snapshotRequestAt)
                {
                    _snapshotRequestAt = -1f;
                    SendToHost(Op.RequestSnapshot);
                }

                // Holds are released every frame; only the flushes below are limited to one per
                // SendInterval.
                ReleaseHolds(now);
            }

            if (now < _nextSend)
                return;
            _nextSend = now + SendInterval;

            if (client)
                FlushPendingSpacing();
            else
                FlushDirtySpacing();
        }

        // ---------------------------------------------------------------------
        // Local actions
        // ---------------------------------------------------------------------

        /// <summary>Ask the host to join two ends.</summary>
        internal static void RequestConnect(HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB)
        {
            SendToHost(Op.RequestConnect, a.ViewId, (byte)endA, b.ViewId, (byte)endB);
        }

        /// <summary>Ask the host to remove a hitch.</summary>
        internal static void RequestDisconnect(HitchLink link)
        {
            SendToHost(Op.RequestDisconnect, link.Id);
        }

        /// <summary>
        /// Ask the host to re-space a hitch. Applied locally straight away so the cart keeps moving
        /// responsively; the host's value takes over once this player stops using the control.
        /// </summary>
        internal static void RequestSpacing(HitchLink link, float spacing)
        {
            link.SetTargetSpacing(spacing);

            // Sends the value the link actually took after SetTargetSpacing, not the raw argument.
            PendingSpacing[link.Id] = link.TargetSpacing;
            // SpacingHold is a struct, so it is copied out, changed and written back. Reusing an
            // existing hold keeps a host value that arrived earlier. Each call moves the expiry to
            // now + 0.6 s, so continuous input keeps the hold alive.
            var hold = Holds.TryGetValue(link.Id, out var existing) ? existing : new SpacingHold();
            hold.Until = Time.unscaledTime + LocalHoldTime;
            Holds[link.Id] = hold;
        }

        // ---------------------------------------------------------------------
        // Sending
        // ---------------------------------------------------------------------

        private static void FlushPendingSpacing()
        {
            if (PendingSpacing.Count == 0)
                return;

            // At most one message per link per interval, carrying the latest value.
            foreach (var entry in PendingSpacing)
                SendToHost(Op.RequestSpacing, entry.Key, entry.Value);
            PendingSpacing.Clear();
        }

        private static void ReleaseHolds(float now)
        {
            if (Holds.Count == 0)
                return;

            Scratch.Clear();
            foreach (var entry in Holds)
                if (now >= entry.Value.Until)
                    Scratch.Add(entry.Key);

            foreach (var id in Scratch)
            {
                var hold = Holds[id];
                Holds.Remove(id);

                var link = HitchManager.FindById(id);
                // If no host value arrived during the hold, the local spacing simply stays.
                if (link != null && hold.HasHostValue)
                    HitchManager.SetSpacing(link, hold.HostValue);
            }
        }

        private static void OnLinkAdded(HitchLink link)
        {
            // Replicas come from the host's announcements and are never re-broadcast.
            if (!IsHost || link.IsReplica)
                return;

            SendToOthers(Op.Added, link.Id, link.A.ViewId, (byte)link.EndA, link.B.ViewId, (byte)link.EndB,
                         link.TargetSpacing);
        }

        private static void OnLinkRemoved(HitchLink link)
        {
            // Cleanup happens for every removal in any role. Only the host's own removals are
            // announced.
            DirtySpacing.Remove(link.Id);
            PendingSpacing.Remove(link.Id);
            Holds.Remove(link.Id);

            if (!IsHost || link.IsReplica)
                return;

            SendToOthers(Op.Removed, link.Id);
        }

        private static void OnLinkSpacingChanged(HitchLink link)
        {
            if (IsHost && !link.IsReplica)
                DirtySpacing.Add(link.Id);
        }

        private static void FlushDirtySpacing()
        {
            if (DirtySpacing.Count == 0)
                return;

            // The value sent is the link's spacing at flush time. Ids whose link is already gone
            // are dropped without a message.
            foreach (int id in DirtySpacing)
            {
                var link = HitchManager.FindById(id);
                if (link != null)
                    SendToOthers(Op.Spacing, id, link.TargetSpacing);
            }
            DirtySpacing.Clear();
        }

        private static void SendSnapshot(int toActor)
        {
            var links = HitchManager.Links;
            // Layout: signature, op, count, then six values per link (id, viewA, endA, viewB,
            // endB, spacing). Two links give 3 + 12 = 15 items, which matches the capacity.
            var content = new List<object>(3 + links.Count * 6) { Signature, (byte)Op.Snapshot, links.Count };

            foreach (var link in links)
            {
                content.Add(link.Id);
                content.Add(link.A.ViewId);
                content.Add((byte)link.EndA);
                content.Add(link.B.ViewId);
                content.Add((byte)link.EndB);
                content.Add(link.TargetSpacing);
            }

            // Only the requesting player receives the list.
            Raise(content.ToArray(), new RaiseEventOptions { TargetActors = new[] { toActor } });
        }

        // ---------------------------------------------------------------------
        // Receiving
        // ---------------------------------------------------------------------

        private static void OnEvent(EventData photonEvent)
        {
            // Checked outside the try so that foreign event codes cost nothing.
            if (photonEvent.Code != EventCode)
                return;

            try
            {
                if (!Active)
                    return;

                var data = photonEvent.CustomData as object[];
                if (data == null || data.Length < 2)
                    return;
                if (!(data[0] is int signature) || signature != Signature)
                    return;
                if (!(data[1] is byte opValue))
                    return;

                var op = (Op)opValue;
                int sender = photonEvent.Sender;

                // MasterClient can be null during a host switch; messages are then treated as not
                // from the host.
                bool fromHost = PhotonNetwork.MasterClient != null && sender == PhotonNetwork.MasterClient.ActorNumber;

                // Requests (1–4) sit below Snapshot and announcements (10 and up) above it. Only
                // the master handles requests, and it ignores announcements even from itself.
                // Renumbering Op across that boundary would route messages to the wrong handler.
                if (op < Op.Snapshot)
                {
                    if (PhotonNetwork.IsMasterClient)
                        HandleRequest(op, data, sender);
                }
                else if (fromHost && !PhotonNetwork.IsMasterClient)
                {
                    HandleAnnouncement(op, data);
                }
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogError($"Error while handling a hitch network message: {e}");
            }
        }

        private static void HandleRequest(Op op, object[] data, int sender)
        {
            switch (op)
            {
                // Snapshot and spacing requests skip the per-sender interval; only connect and
                // disconnect use it.
                case Op.RequestSnapshot:
                    SendSnapshot(sender);
                    break;

                case Op.RequestConnect:
                    if (data.Length < 6 || TooSoon(sender)) break;
                    HandleConnectRequest(ReadInt(data[2]), ReadEnd(data[3]), ReadInt(data[4]), ReadEnd(data[5]), sender);
                    break;

                case Op.RequestDisconnect:
                    if (data.Length < 3 || TooSoon(sender)) break;
                    var link = HitchManager.FindById(ReadInt(data[2]));
                    if (link != null)
                        HitchManager.Disconnect(link, $"requested by player {sender}", automatic: false);
                    break;

                case Op.RequestSpacing:
                    if (data.Length < 4 || !(data[3] is float spacing)) break;
                    // NaN and infinity are refused here; any other range is left to SetSpacing.
                    if (float.IsNaN(spacing) || float.IsInfinity(spacing)) break;
                    var hitch = HitchManager.FindById(ReadInt(data[2]));
                    if (hitch != null)
                        HitchManager.SetSpacing(hitch, spacing);
                    break;
            }
        }

        private static void HandleConnectRequest(int viewA, HitchEnd endA, int viewB, HitchEnd endB, int sender)
        {
            HitchableObject a, b;
            if (!HitchableRegistry.TryGetByViewId(viewA, out a) || a == null ||
                !HitchableRegistry.TryGetByViewId(viewB, out b) || b == null)
            {
                Reject(sender, "Cannot hitch: object not found");
                return;
            }

            if (!HitchManager.CanConnect(a, endA, b, endB, out string reason))
            {
                UniversalCartHitch.Logger.LogInfo($"Hitch request from player {sender} refused: {reason}.");
                Reject(sender, "Cannot hitch");
                return;
            }

            // Sanity-check how far apart the requested ends are; a generous allowance covers the
            // gap a created hitch closes plus ordinary drift.
            if (HitchGeometry.TryGetExtents(a, out var extentsA) && HitchGeometry.TryGetExtents(b, out var extentsB))
            {
                var pointA = HitchGeometry.RootOf(a).TransformPoint(HitchGeometry.EndLocal(extentsA, endA));
                var pointB = HitchGeometry.RootOf(b).TransformPoint(HitchGeometry.EndLocal(extentsB, endB));
                float distance = Vector3.Distance(pointA, pointB);
                // For example, a ConnectRange of 2 allows 2 × 1.5 + 0.5 = 3.5 m.
                float allowed = PluginConfig.ConnectRange.Value * 1.5f + 0.5f;
                if (distance > allowed)
                {
                    UniversalCartHitch.Logger.LogInfo($"Hitch request from player {sender} refused: ends are {distance:F2} m apart (allowed {allowed:F2} m).");
                    Reject(sender, "Too far apart");
                    return;
                }
            }

            // A null result means the manager refused the link; the requester is told so.
            if (HitchManager.TryConnect(a, endA, b, endB) == null)
                Reject(sender, "Cannot hitch");
        }

        private static void HandleAnnouncement(Op op, object[] data)
        {
            // Any valid host announcement marks the host as a mod user. The flag is reset on every
            // role change.
            HostHasMod = true;

            switch (op)
            {
                case Op.Snapshot:
                    ApplySnapshot(data);
                    break;

                case Op.Added:
                    if (data.Length < 8) break;
                    AddOrDefer(ReadLink(data, 2));
                    break;

                case Op.Removed:
                    if (data.Length < 3) break;
                    int removedId = ReadInt(data[2]);
                    // Also drops a deferred copy so it can't appear later once its objects are
                    // detected.
                    Unresolved.RemoveAll(entry => entry.Id == removedId);
                    var link = HitchManager.FindById(removedId);
                    if (link != null)
                        HitchManager.Disconnect(link, "removed by the host", automatic: false);
                    break;

                case Op.Spacing:
                    if (data.Length < 4 || !(data[3] is float spacing)) break;
                    ApplyHostSpacing(ReadInt(data[2]), spacing);
                    break;

                case Op.Rejected:
                    if (data.Length >= 3 && data[2] is string message)
                        InteractionPrompt.Notify(message, 2.5f);
                    break;
            }
        }

        private static void ApplySnapshot(object[] data)
        {
            if (data.Length < 3)
                return;

            // A count larger than the payload stops at the last complete six-value group.
            int count = ReadInt(data[2]);
            var wanted = new Dictionary<int, LinkData>();
            for (int i = 0; i < count; i++)
            {
                int offset = 3 + i * 6;
                if (offset + 6 > data.Length)
                    break;
                var entry = ReadLink(data, offset);
                // If an id appears twice, the later entry wins.
                wanted[entry.Id] = entry;
            }

            // Drop anything we have that the host no longer does.
            var current = HitchManager.Links;
            // Walks from the end, so a Disconnect that takes the entry out of Links doesn't shift
            // entries still to visit.
            for (int i = current.Count - 1; i >= 0; i--)
                if (!wanted.ContainsKey(current[i].Id))
                    HitchManager.Disconnect(current[i], "not in the host's list", automatic: false);

            // Deferred entries are rebuilt from this list alone.
            Unresolved.Clear();

            foreach (var entry in wanted.Values)
            {
                // Existing links only take the spacing; their ends aren't compared with the
                // host's.
                if (HitchManager.FindById(entry.Id) != null)
                    ApplyHostSpacing(entry.Id, entry.Spacing);
                else
                    AddOrDefer(entry);
            }

            UniversalCartHitch.Logger.LogInfo($"Hitch sync: received the host's list ({wanted.Count} hitch(es), {Unresolved.Count} waiting for their objects to appear).");
        }

        private static void AddOrDefer(LinkData data)
        {
            // A repeated Added or snapshot entry for a link that already exists is ignored rather
            // than duplicated.
            if (HitchManager.FindById(data.Id) != null)
                return;

            if (HitchableRegistry.TryGetByViewId(data.ViewA, out var a) && a != null &&
                HitchableRegistry.TryGetByViewId(data.ViewB, out var b) && b != null)
            {
                HitchManager.AddReplica(data.Id, a, data.EndA, b, data.EndB, data.Spacing);
                return;
            }

            // One of the objects isn't on this machine yet; keep the description and retry as objects
            // are detected.
            Unresolved.RemoveAll(entry => entry.Id == data.Id);
            Unresolved.Add(data);
        }

        private static void ApplyHostSpacing(int id, float spacing)
        {
            // Don't override a spacing this player is actively editing; the host's value is kept and
            // applied once the local hold expires.
            if (Holds.TryGetValue(id, out var hold) && Time.unscaledTime < hold.Until)
            {
                // The hold is a copy; without writing it back the host value would be lost.
                hold.HasHostValue = true;
                hold.HostValue = spacing;
                Holds[id] = hold;
                return;
            }

            var link = HitchManager.FindById(id);
            if (link != null)
                HitchManager.SetSpacing(link, spacing);
        }

        private static void OnObjectAdded(HitchableObject obj)
        {
            if (!IsClient)
                return;

            // Counts down because entries are removed here. AddOrDefer may append the entry again
            // while its other end is still missing, and that re-added entry lands behind the
            // cursor, so it isn't revisited in this pass.
            for (int i = Unresolved.Count - 1; i >= 0; i--)
            {
                var entry = Unresolved[i];
                if (entry.ViewA != obj.ViewId && entry.ViewB != obj.ViewId)
                    continue;

                Unresolved.RemoveAt(i);
                AddOrDefer(entry);
            }

            // A late joiner can detect objects out of order; pick up the host's whole list once things
            // have settled in.
            _snapshotRequestAt = Time.unscaledTime + 1.5f;
        }

        private static void OnRoleChanged(bool active, bool client)
        {
            // Per-session state is dropped on every role change so nothing carries over between
            // rooms or hosts.
            HostHasMod = false;
            Unresolved.Clear();
            PendingSpacing.Clear();
            Holds.Clear();
            DirtySpacing.Clear();
            LastRequestTime.Clear();
            _snapshotRequestAt = -1f;

            // Leaving co-op (back to solo or into a single-player level) clears replicated hitches
            // that would otherwise linger with nobody to manage them.
            if (_wasClient)
                HitchManager.ClearAll("left the multiplayer game");

            if (client)
            {
                // A new client waits 1.5 s before asking for the full list.
                _snapshotRequestAt = Time.unscaledTime + 1.5f;
                UniversalCartHitch.Logger.LogInfo("Hitch sync: joined as a non-host player; hitches are controlled by the host.");
            }
            else if (active)
            {
                UniversalCartHitch.Logger.LogInfo("Hitch sync: hosting; this game controls all hitches.");
            }
        }

        private static bool TooSoon(int sender)
        {
            float now = Time.unscaledTime;
            // A refused request doesn't refresh the timestamp. Requests every 0.05 s are accepted
            // at 0 and 0.1 and refused at 0.05.
            if (LastRequestTime.TryGetValue(sender, out float last) && now - last < MinRequestInterval)
                return true;

            LastRequestTime[sender] = now;
            return false;
        }

        private static void Reject(int toActor, string message)
        {
            var content = new object[] { Signature, (byte)Op.Rejected, message };
            Raise(content, new RaiseEventOptions { TargetActors = new[] { toActor } });
        }

        private static void SendToHost(Op op, params object[] values)
        {
            // Calls made while not a client are dropped silently, including requests made on the
            // host.
            if (!IsClient)
                return;
            Raise(Pack(op, values), new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
        }

        private static void SendToOthers(Op op, params object[] values)
        {
            // Calls made while not hosting are dropped silently.
            if (!IsHost)
                return;
            Raise(Pack(op, values), new RaiseEventOptions { Receivers = ReceiverGroup.Others });
        }

        private static object[] Pack(Op op, object[] values)
        {
            // Every message starts with the signature and the op byte, with values from index 2.
            var content = new object[values.Length + 2];
            content[0] = Signature;
            content[1] = (byte)op;
            Array.Copy(values, 0, content, 2, values.Length);
            return content;
        }

        private static void Raise(object[] content, RaiseEventOptions options)
        {
            // All messages use reliable delivery, so Added and Removed arrive in order.
            PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
        }

        private static LinkData ReadLink(object[] data, int offset) => new LinkData
        {
            Id = ReadInt(data[offset]),
            ViewA = ReadInt(data[offset + 1]),
            EndA = ReadEnd(data[offset + 2]),
            ViewB = ReadInt(data[offset + 3]),
            EndB = ReadEnd(data[offset + 4]),
            Spacing = data[offset + 5] is float spacing ? spacing : HitchLink.MinSpacing,
        };

        /// <summary>
        /// Anything that isn't an int reads as 0.
        /// </summary>
        private static int ReadInt(object value) => value is int i ? i : 0;

        /// <summary>
        /// Anything other than the Rear byte reads as Front.
        /// </summary>
        private static HitchEnd ReadEnd(object value) => value is byte b && b == (byte)HitchEnd.Rear ? HitchEnd.Rear : HitchEnd.Front;

        private struct LinkData
        {
            internal int Id;
            internal int ViewA;
            internal HitchEnd EndA;
            internal int ViewB;
            internal HitchEnd EndB;
            internal float Spacing;
        }

        private struct SpacingHold
        {
            internal float Until;
            internal bool HasHostValue;
            internal float HostValue;
        }

        /// <summary>
        /// These byte values go over the wire and must match on every player. Request codes must
        /// stay below Snapshot for the split in OnEvent.
        /// </summary>
        private enum Op : byte
        {
            // Client -> host requests
            RequestSnapshot = 1,
            RequestConnect = 2,
            RequestDisconnect = 3,
            RequestSpacing = 4,

            // Host -> others announcements
            Snapshot = 10,
            Added = 11,
            Removed = 12,
            Spacing = 13,
            Rejected = 14,
        }
    }
}
