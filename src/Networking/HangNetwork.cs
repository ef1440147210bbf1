using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UniversalCartHitch.Hanging;

namespace UniversalCartHitch.Networking;

/// <summary>
/// Keeps hanging heads in step between players running the mod.
///
/// The host keeps the list of hanging heads. Whenever the list changes it sends all of it to
/// everyone, along with a counter: the whole list in one message, so a late or out-of-order
/// message could only be older, never half of a change. Clients ask for the list when they
/// join and again after a level has generated. A head that isn't there yet on the receiver's
/// side makes it ask again a little later.
/// </summary>
internal static class HangNetwork {
    /// <summary>
    /// Photon keeps event codes from 200 up for itself, so this one stays below.
    /// </summary>
    private const byte EventCode = 176;

    // Marks our messages, so anything else sent with the same event code is ignored.
    private const int Signature = 1430472753;

    // How many values each head takes in the state message: id, head view, x, y, z, length.
    private const int FieldsPerHead = 6;

    private enum Op : byte {
        RequestState = 1,
        State = 10,
    }

    private static bool _initialized;
    private static bool _subscribed;
    private static bool _wasActive;
    private static bool _wasClient;
    private static int _wasMaster;
    private static bool _wasGenerated;
    private static bool _dirty;
    private static int _revision;

    // When a client should next ask the host for the list: soon after joining, again once a
    // level has generated, and again when some heads of the last list weren't there yet.
    private static float _askAt = -1f;
    /// <summary>
    /// Starts at -1 so a reply carrying revision 0, sent before the host's list has changed, is
    /// still applied.
    /// </summary>
    private static int _appliedRevision = -1;

    internal static void Initialize() {
        if (_initialized) return;
        _initialized = true;

        // Heads hang and unhang; tell everyone so theirs show what the host sees.
        HeadHanging.Changed += () => { if (HitchNetwork.IsHost) _dirty = true; };
    }

    /// <summary>Runs each frame from HitchNetwork.Tick: subscriptions, detecting when a
    /// connection comes and goes, and sending the host's list.</summary>
    internal static void Tick() {
        if (GameManager.instance == null) return; // not loaded into the game yet

        // Subscribed once, only after the game has loaded; it is never removed.
        if (!_subscribed) {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _subscribed = true;
        }

        bool active = HitchNetwork.Active;
        bool isClient = active && !PhotonNetwork.IsMasterClient;
        int master = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        // Joining, leaving or a host change: the old host's counter means nothing now, so any
        // revision from the new one is accepted.
        if (active != _wasActive || isClient != _wasClient || master != _wasMaster) {
            // Only a client drops its list here; a host keeps its own.
            if (_wasClient) HeadHanging.Clear("left the multiplayer game"); // the host's list, gone
            _appliedRevision = -1;
            _dirty = false;
            _askAt = isClient ? Time.unscaledTime + 2f : -1f;
            _wasActive = active;
            _wasClient = isClient;
            _wasMaster = master;
        }
        if (!active) return;

        // A fresh level means the heads that should be there may only now be found: ask again.
        bool generated = LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
        // Only on the frame the level becomes generated, not every frame after.
        if (generated && !_wasGenerated && isClient) AskSoon(2f);
        _wasGenerated = generated;

        if (isClient) {
            // -1 means no ask is planned.
            if (_askAt >= 0f && Time.unscaledTime >= _askAt) {
                _askAt = -1f;
                Raise(new object[] { Signature, (byte)Op.RequestState }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient });
            }
        } else if (_dirty) {
            _dirty = false;
            // Counted before sending, so every broadcast carries a higher number than the last;
            // replies to a request reuse the current one.
            _revision++;
            SendState(actor: null);
        }
    }

    /// <summary>Ask for the list to be sent again soon, if that isn't already planned. The
    /// ask goes to the host: only the host keeps this list.</summary>
    private static void AskSoon(float delay) {
        float time = Time.unscaledTime + delay;
        // An earlier planned ask is never pushed back: planned at 10s, asked at 9s with a 2s
        // delay, it stays at 10s.
        if (_askAt < 0f || _askAt > time) _askAt = time;
    }

    private static void SendState(int? actor) {
        // Header of five values, so the first head starts at index 5.
        var data = new List<object> { Signature, (byte)Op.State, _revision, FieldsPerHead, HeadHanging.All.Count };
        foreach (HangRecord record in HeadHanging.All) {
            data.Add(record.Id);
            data.Add(record.HeadView);
            data.Add(record.Anchor.x);
            data.Add(record.Anchor.y);
            data.Add(record.Anchor.z);
            data.Add(record.Length);
        }

        RaiseEventOptions options = actor.HasValue
            ? new RaiseEventOptions { TargetActors = new[] { actor.Value } }
            : new RaiseEventOptions { Receivers = ReceiverGroup.Others };

        Raise(data.ToArray(), options);
    }

    private static void OnEvent(EventData photonEvent) {
        if (photonEvent.Code != EventCode) return;
        try {
            if (!HitchNetwork.Active) return; // not in a game (or vanilla): nothing to do

            object[] data = photonEvent.CustomData as object[];
            if (data == null || data.Length < 2) return;
            if (data[0] is not int signature || signature != Signature || data[1] is not byte op) return;

            // Only the host counts: if someone else is also running the mod they can't speak
            // for the rest of the game.
            bool fromHost = PhotonNetwork.MasterClient != null && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber;

            switch ((Op)op) {
                case Op.RequestState:
                    // Only the host answers, and only to the one who asked.
                    if (PhotonNetwork.IsMasterClient) SendState(actor: photonEvent.Sender);
                    break;
                case Op.State:
                    if (fromHost && !PhotonNetwork.IsMasterClient) ApplyState(data);
                    break;
            }
        } catch (Exception ex) {
            UniversalCartHitch.Logger.LogError($"Error while handling a hanging-head message: {ex}");
        }
    }

    private static void ApplyState(object[] data) {
        if (data.Length < 5 || data[2] is not int revision || data[3] is not int fields || data[4] is not int count) return;
        // Larger records are accepted and only their first six values read; two heads of six need
        // at least 17 values.
        if (fields < FieldsPerHead || count < 0 || data.Length < 5 + count * fields) return;
        // An equal revision applies again, so re-asking can pick up heads that arrived since.
        if (revision < _appliedRevision) return; // an older list arriving late: the newer one stays

        var heads = new List<(int id, int headView, Vector3 anchor, float length)>(count);
        for (int i = 0; i < count; i++) {
            int at = 5 + i * fields;
            // One malformed head drops the whole list, and nothing changes.
            if (data[at] is not int id || data[at + 1] is not int headView
                || data[at + 2] is not float x || data[at + 3] is not float y || data[at + 4] is not float z
                || data[at + 5] is not float length) return;
            heads.Add((id, headView, new Vector3(x, y, z), length));
        }

        // Recorded only once the whole list has been read.
        _appliedRevision = revision;
        int waiting = HeadHanging.ApplyRemoteState(heads);
        UniversalCartHitch.Logger.LogInfo($"Hanging heads: applied the host's list, revision {revision} ({count} hanging{(waiting > 0 ? $", {waiting} head(s) not here yet" : string.Empty)}).");
        if (waiting > 0) AskSoon(1.5f);
    }

    private static void Raise(object[] content, RaiseEventOptions options) {
        if (!HitchNetwork.Active) return;
        PhotonNetwork.RaiseEvent(EventCode, content, options, SendOptions.SendReliable);
    }
}
