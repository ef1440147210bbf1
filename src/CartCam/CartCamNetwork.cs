/*
 * Keeps camera devices consistent across a Photon room by carrying every message on one custom
 * event code, each payload starting with a fixed signature int and an op byte. Tick is called
 * repeatedly. It subscribes to events once, watches for changes of role, host and level
 * generation, and announces this machine's watched camera to the others. On the host it broadcasts
 * one full snapshot whenever the dirty flag is set, raising a revision counter each time. Clients
 * send action requests to the master client, whose HandleRequest checks holding, reach and free
 * spots, then changes the device, or logs the refusal and marks dirty so the host's state is sent
 * again. Clients apply snapshots in ApplyState, skip older revisions and ask again when a named
 * camera is not found yet.
 */
namespace UniversalCartHitch.CartCam;

using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using global::UniversalCartHitch.Configuration;
using global::UniversalCartHitch.Detection;
using global::UniversalCartHitch.Hitching;
using global::UniversalCartHitch.Networking;

/// <summary>
/// Keeps the cameras agreeing with the rest of the players. The host's word decides every camera:
/// its power, where it is mounted, the vehicle it rides on and who wears it.
///   - OPERATIONS. A client asks; the host judges the request (holding the camera, within reach,
///     a free spot) and applies it. A refused request pushes the host's state back out.
///   - STATE. Whenever something changed, the host describes every camera - the switch, the pose,
///     who wears it, which ride the camera is on and at which end.
///   - VOICE ROUTING. Every player tells the others which camera it is watching, and repeats it
///     every few seconds while it watches one.
/// Mount poses cross as plain values.
/// </summary>
internal static class CartCamNetwork
{
    /// <summary>
    /// The single Photon event code shared by every op; OnEvent ignores any event with another
    /// code.
    /// </summary>
    private const byte EventCode = 177;
    /// <summary>
    /// Always the first payload value; OnEvent drops any event on this code whose first value is
    /// not exactly this int, so other traffic on the same code is ignored.
    /// </summary>
    private const int Signature = 1430471475;

    /// <summary>
    /// Sent as a byte in the second payload slot; OnEvent switches on it only after the signature
    /// matches.
    /// </summary>
    private enum Op : byte
    {
        RequestState = 1,
        Request = 2,
        Watching = 3, // which camera the sender is watching (0 = none)
        State = 10,
    }

    /// <summary>What a client may ask the host to change.</summary>
    internal enum Action : byte
    {
        /// <summary>
        /// Crosses the wire as a byte in data[2] of a Request. HandleRequest handles Power,
        /// Unmount, Wear, Unwear, MountVehicle and Mount, refuses VanStep, and drops any other
        /// value as a request of the wrong shape.
        /// </summary>
        Power = 1,
        Mount = 2,
        Unmount = 3,
        VanStep = 4,
        MountVehicle = 5, // onto a cart's or vehicle's camera spot
        Wear = 6,         // put on a BodyCam
        Unwear = 7,       // take one off
    }

    /// <summary>
    /// Set once the EventReceived handler is attached, so Tick adds the handler only once.
    /// </summary>
    private static bool _subscribed;
    /// <summary>
    /// This flag and the next two hold last tick's activity, role and master actor; any difference
    /// from the current values resets the sync bookkeeping in Tick.
    /// </summary>
    private static bool _wasActive;
    private static bool _wasClient;
    private static int _wasMaster;
    /// <summary>
    /// Last tick's level-generation flag, so Tick reacts only on the false-to-true edge.
    /// </summary>
    private static bool _wasGenerated;
    /// <summary>
    /// Host only. It is set by MarkDirty, Drop, Refuse, role changes and level generation. Tick
    /// clears it and sends one snapshot, so several changes in one frame cause a single broadcast.
    /// </summary>
    private static bool _dirty;
    /// <summary>
    /// Unscaled time at which a client sends RequestState; -1 means no ask is pending, and AskSoon
    /// only ever moves it earlier.
    /// </summary>
    private static float _askAt = -1f;
    /// <summary>
    /// The host's snapshot counter, raised before each broadcast; a direct reply to RequestState
    /// reuses the current value.
    /// </summary>
    private static int _revision;
    /// <summary>
    /// The client's last applied revision; -1 lets any revision through.
    /// </summary>
    private static int _appliedRevision = -1;
    /// <summary>
    /// Last camera view id announced by TickWatching; 0 means none.
    /// </summary>
    private static int _sentWatching;
    /// <summary>
    /// Time after which an unchanged non-zero view is announced again.
    /// </summary>
    private static float _resendWatchingAt;
    /// <summary>
    /// Which camera each other player is watching, by actor - kept on every machine, not just the host.
    /// </summary>
    internal static readonly Dictionary<int, int> Watchers = new Dictionary<int, int>();

    internal static bool IsClient => HitchNetwork.IsClient;

    /// <summary>Called whenever a device handler changes something locally.</summary>
    internal static void MarkDirty()
    {
        // Only the host records changes; a client's local change is not broadcast by this flag,
        // and the host's next snapshot overrides it.
        if (HitchNetwork.IsHost)
        {
            _dirty = true;
        }
    }

    internal static void Tick()
    {
        // Nothing runs before the game manager exists, not even the event subscription.
        if (GameManager.instance == null)
        {
            return;
        }

        if (!_subscribed)
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        // Runs on every tick once the game manager exists, whether the network is active or not
        // and on clients too.
        CartCamFeeds.HostTickVan();

        var active = HitchNetwork.Active;
        // Client means networked and not master; a game that is not active counts as neither host
        // nor client.
        var client = active && !PhotonNetwork.IsMasterClient;
        // 0 when there is no master client, so both losing a host and gaining one register as
        // changes.
        var master = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        // Any change in activity, role or master actor resets the bookkeeping. For example, a
        // client that becomes master after the host leaves flips client from true to false, and
        // master to its own actor.
        if (active != _wasActive || client != _wasClient || master != _wasMaster)
        {
            // Clearing the applied revision lets the first state after a role or host change
            // through. A client then asks for the state 2 s later.
            _appliedRevision = -1;
            _dirty = active && !client; // a (re)joining host describes the world to its guests
            // Only a client schedules an ask; on the host, -1 cancels any ask still pending.
            _askAt = client ? Time.unscaledTime + 2f : -1f;
            _wasActive = active;
            _wasClient = client;
            _wasMaster = master;
        }

        if (!active)
        {
            // While inactive, remote watchers are forgotten and _sentWatching is reset to 0, so a
            // view still being watched is announced again as soon as the network is active.
            Watchers.Clear();
            _sentWatching = 0;
            return;
        }

        // Runs on host and clients alike, because every player announces its own watched view.
        TickWatching();

        // The level usually generates after the first snapshot, when the cart does not exist yet.
        var generated = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
        // Acts only on the false-to-true edge. A client asks for state 2.5 s later, or sooner if
        // an ask is already due; the host re-broadcasts now that the cart exists.
        if (generated && !_wasGenerated)
        {
            if (client)
            {
                AskSoon(2.5f);
            }
            else
            {
                _dirty = true;
            }
        }

        _wasGenerated = generated;

        if (client)
        {
            // A pending ask fires once and is then cleared. It goes only to the master client,
            // which answers with SendState to this actor alone.
            if (_askAt >= 0f && Time.unscaledTime >= _askAt)
            {
                _askAt = -1f;
                Raise(new object[] { Signature, (byte)Op.RequestState }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
            }

            // Clients never broadcast state, so nothing below runs for them.
            return;
        }

        if (_dirty)
        {
            _dirty = false;
            // The revision rises before the send, so each broadcast carries a new number; starting
            // from 0, the third dirty tick sends revision 3.
            _revision++;
            // Null sends the snapshot to all other players.
            SendState(null);
        }
    }

    private static void TickWatching()
    {
        var view = CartCamInteraction.WatchingView;
        // Skips when nothing changed, except that a non-zero view is sent again every 4 s. For
        // example, watching view 12 sends at t=0 and again at t>=4; switching to 0 sends once and
        // is not repeated.
        if (view == _sentWatching && (view == 0 || Time.unscaledTime < _resendWatchingAt))
        {
            return;
        }

        // Logs only real changes, not the periodic resends.
        if (view != _sentWatching)
        {
            UniversalCartHitch.Logger.LogInfo("CartCam voice routing: telling others you watch " + (view > 0 ? $"camera view {view}" : "nothing") + ".");
        }

        _sentWatching = view;
        _resendWatchingAt = Time.unscaledTime + 4f;
        // Sent to every other player, not just the host, since each machine keeps its own Watchers
        // map.
        Raise(new object[] { Signature, (byte)Op.Watching, view }, new RaiseEventOptions { Receivers = ReceiverGroup.Others });
    }

    /// <summary>Ask the host for its state shortly, when this machine is a client.</summary>
    internal static void RequestStateSoon()
    {
        if (IsClient)
        {
            AskSoon(1f);
        }
    }

    private static void AskSoon(float delay)
    {
        var at = Time.unscaledTime + delay;
        // Keeps the earlier of the pending time and the new one. With an ask pending at 5 s,
        // AskSoon(1f) at 3 s moves it to 4 s; with one pending at 3.5 s it stays at 3.5 s.
        if (_askAt < 0f || _askAt > at)
        {
            _askAt = at;
        }
    }

    // -- STATE -----------------------------------------------------------------------------------
    // [Signature][10][revision][stride][count][vanViewId][ per camera: viewId, flags,
    // rotation x 4, wearer actor, vehicle view id, vehicle end ][ the van monitor's anchor ].
    // A camera's flags are power | mounted<<1 | inverted<<2 | kind<<4.
    // The receiver reads by the count and stride it is told, so a longer layout still parses.
    private static void SendState(int? toActor)
    {
        // Only devices with a positive view id are sent, because clients match cameras by view id.
        var all = new List<CartCamDevice>();
        foreach (var device in CartCamDevice.All)
        {
            if (device != null && device.ViewId > 0)
            {
                all.Add(device);
            }
        }

        // Must equal the number of values added per camera in the loop below; ApplyState rejects a
        // stride under 9.
        const int perCamera = 9;
        var data = new List<object>
        {
            Signature, (byte)Op.State, _revision, perCamera, all.Count,
            CartCamFeeds.VanViewId,
        };
        foreach (var device in all)
        {
            var q = device.BodyRotation;
            data.Add(device.ViewId);
            // For example, a powered, mounted, upright wall camera gives 1 | 2 | 0 | (2 << 4) =
            // 35. A kind string that KindCode does not know gives kind 0.
            data.Add((device.Powered ? 1 : 0) | (device.Mounted ? 2 : 0) | (device.BodyInverted ? 4 : 0)
                | (KindCode(device.MountedOn) << 4));
            data.Add(q.x);
            data.Add(q.y);
            data.Add(q.z);
            data.Add(q.w);
            // 0 marks a camera nobody wears.
            data.Add(device.Worn ? device.WearerActor : 0);
            // Vehicle fields are filled only for a mounted camera on a live vehicle; otherwise
            // both are 0, and ApplyState then takes the worn or pose path instead.
            var riding = device.Mounted && device.Vehicle != null && device.Vehicle.IsAlive;
            data.Add(riding ? device.Vehicle.ViewId : 0);
            data.Add(riding ? (int)device.VehicleEnd : 0);
        }

        // Appended after the camera entries; ApplyState uses it only when it is a string.
        data.Add(CartCamVanMonitor.HostAnchorToSend());
        // Null broadcasts to the others; an actor number sends only to the client that asked.
        Raise(data.ToArray(), toActor == null
            ? new RaiseEventOptions { Receivers = ReceiverGroup.Others }
            : new RaiseEventOptions { TargetActors = new[] { toActor.Value } });
    }

    private static void ApplyState(object[] data)
    {
        // Rejects the whole message if a header value has the wrong type, the stride is under 9,
        // the count is outside 0..64, or the array is too short for count entries. For example,
        // count 3 with stride 9 needs at least 33 values.
        if (data.Length < 6
            || !(data[2] is int revision)
            || !(data[3] is int stride)
            || !(data[4] is int count)
            || !(data[5] is int vanViewId)
            || stride < 9
            || count < 0
            || count > 64
            || data.Length < 6 + (count * stride))
        {
            return;
        }

        // A state older than the last one applied is dropped. An equal revision still applies,
        // since the host re-sends the same revision to a client that asks. The reset to -1 on a
        // role or host change lets a new host's first state through.
        if (revision < _appliedRevision)
        {
            return;
        }

        var unmatched = 0;
        for (var i = 0; i < count; i++)
        {
            var baseIndex = 6 + (i * stride);
            // A mistyped entry stops the rest of the message, leaving _appliedRevision and the van
            // unchanged, while entries already handled stay applied.
            if (!(data[baseIndex] is int viewId)
                || !(data[baseIndex + 1] is int flags)
                || !(data[baseIndex + 2] is float qx)
                || !(data[baseIndex + 3] is float qy)
                || !(data[baseIndex + 4] is float qz)
                || !(data[baseIndex + 5] is float qw))
            {
                return;
            }

            var device = CartCamFeeds.FindByView(viewId);
            // A view not known here yet is counted, and a follow-up ask is scheduled after the
            // loop.
            if (device == null)
            {
                unmatched++;
                continue;
            }

            var vehicleView = 0;
            if (stride >= 9 && data[baseIndex + 7] is int rideView)
            {
                vehicleView = rideView;
            }

            // A mounted camera with a vehicle view takes the vehicle path; whatever the registry
            // lookup returned is passed to the device.
            if (vehicleView > 0 && (flags & 2) != 0)
            {
                HitchableRegistry.TryGetByViewId(vehicleView, out var ride);
                // Any end code other than Front is read as Rear.
                var rideEnd = data[baseIndex + 8] is int rideEndCode && rideEndCode == (int)HitchEnd.Front
                    ? HitchEnd.Front
                    : HitchEnd.Rear;
                // A false return counts as unmatched, so the client asks again.
                if (!device.ApplyRemoteVehicle((flags & 1) != 0, ride, rideEnd))
                {
                    unmatched++;
                }

                continue;
            }

            var wornActor = 0;
            if (stride >= 9 && data[baseIndex + 6] is int wornBy)
            {
                wornActor = wornBy;
            }

            // The worn path needs a wearer, the mounted bit and kind 4. For example, flags 1 | 2 |
            // (4 << 4) = 67 with a wearer actor applies as a powered BodyCam.
            if (wornActor != 0 && (flags & 2) != 0 && ((flags >> 4) & 0b1111) == 4)
            {
                // AvatarOf can return null when the wearer has no avatar here; the result is
                // passed on as it is, and a false return counts as unmatched.
                if (!device.ApplyRemoteWorn((flags & 1) != 0, AvatarOf(wornActor)))
                {
                    unmatched++;
                }

                continue;
            }

            var rotation = new UnityEngine.Quaternion(qx, qy, qz, qw);
            // A squared length under 0.5 falls back to identity; components 0.3, 0.3, 0.3, 0.3
            // give 0.36, so they are replaced.
            if (rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w < 0.5f)
            {
                rotation = UnityEngine.Quaternion.identity;
            }

            // All other cameras, whether loose or mounted on a floor, wall or ceiling, get power,
            // mount bit, body rotation, inverted bit and kind name from the flags.
            device.ApplyRemoteState((flags & 1) != 0, (flags & 2) != 0, rotation, (flags & 4) != 0, KindName((flags >> 4) & 0b1111));
        }

        // Recorded only after every entry has parsed, so a message that stopped midway can be
        // applied again in full.
        _appliedRevision = revision;

        // The van monitor: where the cart is now, plus the host's anchor when it was sent.
        CartCamFeeds.ApplyRemoteVan(vanViewId);
        // The anchor is present only when the array runs past the camera entries.
        if (data.Length > 6 + (count * stride))
        {
            var anchor = data[6 + (count * stride)] as string;
            if (anchor != null)
            {
                CartCamVanMonitor.ApplyHostAnchor(anchor);
            }
        }

        // While a named camera stays unmatched, each reply runs this check again, so the 1.5 s
        // asks repeat until the device appears.
        if (unmatched > 0)
        {
            // A device can arrive a beat after the state that names it; ask once more then.
            AskSoon(1.5f);
        }
    }

    /// <summary>A client's request, as it crosses the wire: [Signature][2][action][view][ extra ].</summary>
    internal static void RequestPower(CartCamDevice camera, bool on)
    {
        // Power carries one bool, which HandleRequest reads from data[4].
        SendRequest(Action.Power, camera.ViewId, on);
    }

    internal static void RequestMount(CartCamDevice camera, in CartCamMountPose pose)
    {
        // Sends 16 extra values after the view: position 3, rotation 4, body rotation 4, normal 3,
        // then the inverted flag and the kind code. That makes 20 values, exactly what the Mount
        // case requires.
        SendRequest(
            Action.Mount,
            camera.ViewId,
            pose.Position.x,
            pose.Position.y,
            pose.Position.z,
            pose.Rotation.x,
            pose.Rotation.y,
            pose.Rotation.z,
            pose.Rotation.w,
            pose.BodyRotation.x,
            pose.BodyRotation.y,
            pose.BodyRotation.z,
            pose.BodyRotation.w,
            pose.Normal.x,
            pose.Normal.y,
            pose.Normal.z,
            pose.Inverted,
            KindCode(pose.Kind));
    }

    internal static void RequestUnmount(CartCamDevice camera)
    {
        SendRequest(Action.Unmount, camera.ViewId);
    }

    internal static void RequestMountVehicle(CartCamDevice camera, HitchableObject vehicle, HitchEnd end)
    {
        // The end crosses as its int value; the host reads any value other than Front as Rear.
        SendRequest(Action.MountVehicle, camera.ViewId, vehicle.ViewId, (int)end);
    }

    /// <summary>
    /// Put the BodyCam on. The host finds the wearer's own avatar by the actor that asked - a
    /// request cannot name an avatar a client has no view id for.
    /// </summary>
    internal static void RequestWear(CartCamDevice camera)
    {
        SendRequest(Action.Wear, camera.ViewId);
    }

    internal static void RequestUnwear(CartCamDevice camera)
    {
        SendRequest(Action.Unwear, camera.ViewId);
    }

    /// <summary>
    /// Move the van a step of the lineup, on the host's word. True when the step was taken here,
    /// on the host; false on a client.
    /// </summary>
    internal static bool TryStepVan(int steps)
    {
        // A client cannot step the van, and the host refuses a VanStep request anyway.
        if (HitchNetwork.IsClient)
        {
            return false;
        }

        CartCamFeeds.HostStepVan(steps);
        return true;
    }

    private static void SendRequest(Action action, int view, params object[] extra)
    {
        // The header is signature, op, action byte and view id, followed by the extras in order.
        var data = new List<object> { Signature, (byte)Op.Request, (byte)action, view };
        data.AddRange(extra);
        Diag($"client sent {action} for camera view {view} ({data.Count} values) to the host");
        // Only the master client receives it; nothing is applied locally here.
        Raise(data.ToArray(), new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
    }

    private static void HandleRequest(object[] data, int sender)
    {
        // A malformed header is ignored silently, without marking the state dirty.
        if (data.Length < 4 || !(data[2] is byte rawAction) || !(data[3] is int view))
        {
            return;
        }

        var action = (Action)rawAction;
        // The avatar is found from the sending actor, never from anything in the payload.
        var avatar = AvatarOf(sender);
        var name = avatar != null ? avatar.playerName : $"player {sender}";
        Diag($"host received {action} from {name} (actor {sender}) for camera view {view}, {data.Length} values");

        // Refused before any device lookup; the van only steps through TryStepVan on the host.
        if (action == Action.VanStep)
        {
            Refuse(name, "switch the van monitor's camera (only the host can)");
            return;
        }

        var device = CartCamFeeds.FindByView(view);
        if (device == null || avatar == null)
        {
            Drop(name, action, device == null ? $"no camera with view {view} on the host" : "no player avatar for that actor");
            return;
        }

        // Distance in world units from the avatar to the camera; the Unmount and mount checks use
        // it.
        var distance = UnityEngine.Vector3.Distance(avatar.transform.position, device.transform.position);
        var held = HeldBy(device, sender);
        Diag($"  camera {device.name}: holding={held}, distance={distance:F2} m, mounted={device.Mounted}");
        switch (action)
        {
            case Action.Power:
                // A worn camera can only be switched by its wearer, holding it or not; an unworn
                // one only by a player who holds it.
                if (data.Length >= 5 && data[4] is bool on)
                {
                    if (device.Worn)
                    {
                        if (device.WearerActor != sender)
                        {
                            Refuse(name, "switch someone else's BodyCam");
                        }
                        else
                        {
                            device.SetPower(on, $"{name}'s own BodyCam");
                        }
                    }
                    else if (!held)
                    {
                        Refuse(name, "switch a camera they are not holding");
                    }
                    else
                    {
                        device.SetPower(on, $"{name} holding it");
                    }

                    return;
                }

                // A Power request without a bool reaches this break and is dropped as the wrong
                // shape.
                break;
            case Action.Unmount:
                // Order matters: an unmounted camera is dropped before the worn and distance
                // checks. A mounted, unworn wall camera 4.5 away is refused.
                if (!device.Mounted)
                {
                    Drop(name, action, "camera is not mounted");
                }
                else if (device.Worn)
                {
                    Refuse(name, "take down a BodyCam someone is wearing");
                }
                else if (distance > 4f)
                {
                    Refuse(name, "take down a camera from too far away");
                }
                else
                {
                    device.Unmount("taken down by " + name);
                }

                return;
            case Action.Wear:
                if (device.Mounted)
                {
                    Drop(name, action, "camera is already mounted or worn");
                }
                else if (!held)
                {
                    Refuse(name, "wear a camera they are not holding");
                }
                else if (avatar.isDisabled || avatar.deadSet)
                {
                    Drop(name, action, "the player is dead");
                }
                else
                {
                    // One BodyCam per actor: any other device already worn by the sender blocks
                    // this one.
                    foreach (var other in CartCamDevice.All)
                    {
                        if (other != null && other.Worn && other.WearerActor == sender)
                        {
                            Refuse(name, "wear a second BodyCam");
                            return;
                        }
                    }

                    device.Wear(avatar);
                    Diag($"  result: worn={device.Worn} by actor {device.WearerActor}");
                }

                return;
            case Action.Unwear:
                if (!device.Worn)
                {
                    Drop(name, action, "camera is not worn");
                }
                else if (device.WearerActor != sender)
                {
                    Refuse(name, "take off a BodyCam someone else is wearing");
                }
                else
                {
                    device.Unwear("taken off by " + name, true);
                }

                return;
            case Action.MountVehicle:
                // Needs the vehicle view and end at data[4] and data[5]; otherwise the break leads
                // to a wrong-shape drop.
                if (data.Length >= 6 && data[4] is int otherView && data[5] is int rawEnd)
                {
                    if (device.Mounted)
                    {
                        Drop(name, action, "camera is already mounted");
                    }
                    else if (!held && distance > 3f)
                    {
                        // Mounting needs no free hand, so a client does not have to drop the camera first.
                        Refuse(name, "mount a camera they are not holding");
                    }
                    else if (!HitchableRegistry.TryGetByViewId(otherView, out var vehicle) || vehicle == null)
                    {
                        Drop(name, action, $"no cart or vehicle with view {otherView} on the host");
                    }
                    else if (UnityEngine.Vector3.Distance(avatar.transform.position, vehicle.Transform.position) > 6f)
                    {
                        Refuse(name, "mount a camera on a vehicle out of reach");
                    }
                    else
                    {
                        var end = rawEnd == (int)HitchEnd.Front ? HitchEnd.Front : HitchEnd.Rear;
                        // A taken spot is refused before TryGetSlot; if TryGetSlot fails, its
                        // reason is shown in the refusal.
                        if (CartCamVehicleMounts.Occupant(vehicle, end) != null)
                        {
                            Refuse(name, "mount a camera on a spot that is taken");
                        }
                        else if (!CartCamVehicleMounts.TryGetSlot(vehicle, end, out var slot, out var why))
                        {
                            Refuse(name, "mount a camera there (" + why + ")");
                        }
                        else
                        {
                            device.MountOnVehicle(vehicle, end, slot);
                            Diag($"  result: mounted={device.Mounted} on {device.MountedOn}");
                        }
                    }

                    return;
                }

                break;
            case Action.Mount:
                // Mount needs at least 20 values: the four header values plus the 16 pose values.
                if (data.Length >= 20)
                {
                    if (device.Mounted)
                    {
                        Drop(name, action, "camera is already mounted");
                    }
                    else if (!held && distance > 3f)
                    {
                        // Mounting needs no free hand, so a client does not have to drop the camera first.
                        Refuse(name, "mount a camera they are not holding");
                    }
                    else if (!TryPose(data, 4, out var pose))
                    {
                        Drop(name, action, "the mount pose could not be read");
                    }
                    else if (UnityEngine.Vector3.Distance(pose.Position, avatar.transform.position) > PluginConfig.KitMountReach.Value + 2.5f)
                    {
                        Refuse(name, "mount a camera out of reach");
                    }
                    else
                    {
                        device.Mount(in pose);
                        Diag($"  result: mounted={device.Mounted} {device.MountedOn}");
                    }

                    return;
                }

                break;
        }

        Drop(name, action, $"request had the wrong shape ({data.Length} values)");
    }

    private static bool TryPose(object[] d, int i, out CartCamMountPose pose)
    {
        pose = default;
        // Each of the 16 values must have its exact boxed type; an int where a float is expected
        // fails the whole pose.
        if (d.Length < i + 16
            || !(d[i] is float px) || !(d[i + 1] is float py) || !(d[i + 2] is float pz)
            || !(d[i + 3] is float qx) || !(d[i + 4] is float qy) || !(d[i + 5] is float qz) || !(d[i + 6] is float qw)
            || !(d[i + 7] is float bx) || !(d[i + 8] is float by) || !(d[i + 9] is float bz) || !(d[i + 10] is float bw)
            || !(d[i + 11] is float nx) || !(d[i + 12] is float ny) || !(d[i + 13] is float nz)
            || !(d[i + 14] is bool inverted) || !(d[i + 15] is int kind))
        {
            return false;
        }

        pose.Position = new UnityEngine.Vector3(px, py, pz);
        // Both rotations and the normal are normalized here, so a client may send them
        // unnormalized.
        pose.Rotation = new UnityEngine.Quaternion(qx, qy, qz, qw).normalized;
        pose.BodyRotation = new UnityEngine.Quaternion(bx, by, bz, bw).normalized;
        pose.Normal = new UnityEngine.Vector3(nx, ny, nz).normalized;
        pose.Inverted = inverted;
        pose.Kind = KindName(kind);
        // Rejects a NaN x position and a normal that normalized to near zero; a NaN normal also
        // fails, since a comparison with NaN is false.
        return !float.IsNaN(pose.Position.x) && pose.Normal.sqrMagnitude > 0.5f;
    }

    /// <summary>
    /// Logs through the rate-limited Diag, while Refuse always logs; both mark the state dirty.
    /// </summary>
    private static void Drop(string name, Action action, string why)
    {
        Diag($"  dropped {action} from {name}: {why}");
        _dirty = true; // push the truth back, so a refused client does not stay fooled
    }

    // -- DIAGNOSTICS -----------------------------------------------------------------------------
    // One line per request step, at most DiagMax lines every ten seconds.

    private static float _diagWindow;
    private static int _diagCount;

    internal static void Diag(string text)
    {
        var now = Time.unscaledTime;
        // A new window starts at the first call more than 10 s after the last window began. With
        // DiagMax at 30, the 31st line in one window is dropped.
        if (now - _diagWindow > 10f)
        {
            _diagWindow = now;
            _diagCount = 0;
        }

        if (_diagCount >= DiagMax)
        {
            return;
        }

        _diagCount++;
        UniversalCartHitch.Logger.LogInfo("CartCam diag: " + text);
    }

    private const int DiagMax = 30;

    private static void Refuse(string name, string what)
    {
        UniversalCartHitch.Logger.LogInfo("CartCam: refused a request from " + name + " to " + what + ".");
        _dirty = true;
    }

    /// <summary>
    /// True when any grabber's photon view is owned by the actor; a device with no grab component
    /// counts as not held.
    /// </summary>
    private static bool HeldBy(CartCamDevice device, int actor)
    {
        if (device.Grab == null)
        {
            return false;
        }

        foreach (var grabber in device.Grab.playerGrabbing)
        {
            if (grabber != null && grabber.photonView != null && grabber.photonView.OwnerActorNr == actor)
            {
                return true;
            }
        }

        return false;
    }

    private static PlayerAvatar AvatarOf(int actor)
    {
        if (GameDirector.instance == null)
        {
            return null;
        }

        // A linear scan of the player list by owner actor; null when there is no director or no
        // match.
        foreach (var avatar in GameDirector.instance.PlayerList)
        {
            if (avatar != null && avatar.photonView != null && avatar.photonView.OwnerActorNr == actor)
            {
                return avatar;
            }
        }

        return null;
    }

    /// <summary>
    /// Must stay the inverse of KindName. Code 4 is what ApplyState checks for the worn path, and
    /// any string not listed becomes 0.
    /// </summary>
    private static int KindCode(string kind)
    {
        switch (kind)
        {
            case "on the floor": return 1;
            case "on a wall": return 2;
            case "on the ceiling": return 3;
            case "as a BodyCam": return 4;
            default: return 0;
        }
    }

    private static string KindName(int code)
    {
        // 0 and any code not listed map back to an empty kind name.
        switch (code)
        {
            case 1: return "on the floor";
            case 2: return "on a wall";
            case 3: return "on the ceiling";
            case 4: return "as a BodyCam";
            default: return "";
        }
    }

    // -- TRANSPORT -------------------------------------------------------------------------------

    private static void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != EventCode)
        {
            return;
        }

        try
        {
            // Events arriving while the network is inactive are ignored, although the handler
            // stays subscribed.
            if (!HitchNetwork.Active)
            {
                return;
            }

            // The payload must be an object array whose first value is the signature int and whose
            // second is the op byte.
            if (!(photonEvent.CustomData is object[] data) || data.Length < 2 || !(data[0] is int signature) || signature != Signature || !(data[1] is byte rawOp))
            {
                return;
            }

            // The sender is compared with the current master, so only the host's snapshots are
            // applied.
            var fromHost = PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;
            switch ((Op)rawOp)
            {
                case Op.RequestState:
                    // Only the master answers RequestState and Request; every other receiver
                    // ignores them.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        SendState(photonEvent.Sender);
                    }

                    break;
                case Op.Request:
                    if (PhotonNetwork.IsMasterClient)
                    {
                        HandleRequest(data, photonEvent.Sender);
                    }

                    break;
                case Op.Watching:
                    if (data.Length >= 3 && data[2] is int watching)
                    {
                        // before is 0 when the sender had no entry, so a first non-zero view gets
                        // logged, while the 4 s resend of the same view does not.
                        Watchers.TryGetValue(photonEvent.Sender, out var before);
                        if (watching > 0)
                        {
                            Watchers[photonEvent.Sender] = watching;
                        }
                        else
                        {
                            Watchers.Remove(photonEvent.Sender);
                        }

                        if (before != watching)
                        {
                            var actor = AvatarOf(photonEvent.Sender);
                            UniversalCartHitch.Logger.LogInfo("CartCam voice routing: " + (actor != null ? actor.playerName : $"actor {photonEvent.Sender}") + " is now watching " + (watching > 0 ? $"camera view {watching}" : "nothing") + ".");
                        }
                    }

                    break;
                case Op.State:
                    // The host ignores snapshots, even one sent by a former host.
                    if (fromHost && !PhotonNetwork.IsMasterClient)
                    {
                        ApplyState(data);
                    }

                    break;
            }
        }
        catch (Exception e)
        {
            // Any exception in handling is logged here, so it does not leave this handler.
            UniversalCartHitch.Logger.LogError($"Error while handling a CartCam message: {e}");
        }
    }

    private static void Raise(object[] content, RaiseEventOptions options)
    {
        // Every send goes through here, reliably and on the one event code; nothing is sent while
        // the network is inactive.
        if (!HitchNetwork.Active)
        {
            return;
        }

        PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
    }

    internal static void Notify(string text)
    {
        // Shows the text as an interaction prompt for 1.6 s.
        global::UniversalCartHitch.Interaction.InteractionPrompt.Notify(text, 1.6f);
    }
}
