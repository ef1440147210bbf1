/*
 * Copies remote players' decoded Photon voice and replays it from the cart camera's position, and
 * adds players who watch a camera near you to your own voice targets. Harmony postfixes on
 * UnityAudioOut record each speaker output in Outs and forward its pushed frames. Every 0.5 s,
 * Scan matches each output's AudioSource to a player's voice AudioSource and points that output at
 * the player's tap reader. The reader resamples the frames into a ring buffer that its audio
 * filter drains. Tick must be called each frame with the camera transform: it builds the monitor
 * lazily, scans, sets per-tap gain, filters and pan, logs a report every 3 s, and tears everything
 * down when monitoring is not wanted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UniversalCartHitch.Configuration;
using Photon.Voice.Unity;
using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// Hears nearby players' own voices close to the cart camera:
    /// the game's decoded Photon voice (Photon.Voice.Unity.UnityAudioOut) is copied as it is
    /// pushed to the speaker and played from the camera through a per-speaker "phone call"
    /// filter. Voice is captured for remote players only - never your own voice.
    /// </summary>
    static class CartCamVoiceMonitor
    {
        /// <summary>
        /// Guards Outs and each Out's Reader and Frames fields, which Tick's scans and the push
        /// hook both touch; every read or reassignment of those happens under this lock.
        /// </summary>
        internal static readonly object Sync = new object();

        // Photon speaker output -> decoded voice copy (one entry per connected player).
        static readonly Dictionary<object, Out> Outs = new Dictionary<object, Out>(ReferenceComparer.Instance);

        // One monitoring tap per remote PlayerVoiceChat.
        static readonly Dictionary<PlayerVoiceChat, Tap> Taps = new Dictionary<PlayerVoiceChat, Tap>();
        /// <summary>
        /// Scratch list for Scan, so destroyed voices are collected first and removed afterwards;
        /// removing entries while enumerating Taps would throw.
        /// </summary>
        static readonly List<PlayerVoiceChat> Gone = new List<PlayerVoiceChat>();
        /// <summary>
        /// Sample rate for the reader rings. It is overwritten from AudioSettings whenever the
        /// monitor starts, before any reader exists, because each reader reads it in Awake.
        /// </summary>
        internal static int OutputRate = 48000;
        /// <summary>
        /// Fast accessor for UnityAudioOut's private "source" field; OnOutStart stores that
        /// AudioSource, and it is the key Scan matches against each player's voice source.
        /// </summary>
        private static readonly AccessTools.FieldRef<UnityAudioOut, AudioSource> SourceOf =
            AccessTools.FieldRefAccess<UnityAudioOut, AudioSource>("source");

        /// <summary>
        /// Parent of every tap object; Tick treats null as "monitor stopped" and rebuilds
        /// everything on the next wanted frame.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// One-second silent mono clip looped on each tap source so Unity keeps calling its filter
        /// chain; the audible samples come from the reader, not from this clip.
        /// </summary>
        private static AudioClip _silence;
        private static float _nextScan;
        private static float _nextReport;
        /// <summary>
        /// Camera the buffered samples were collected for; a different transform here triggers a
        /// buffer clear in Tick.
        /// </summary>
        private static Transform _lastMic;
        /// <summary>
        /// Incremented on every start, so log lines from different monitor lifetimes can be told
        /// apart.
        /// </summary>
        private static int _session;
        /// <summary>
        /// Incremented on start and decremented (not below 0) on stop; a value above 1 is logged as
        /// a duplicate.
        /// </summary>
        private static int _liveSessions;
        /// <summary>
        /// One-shot flags: once set they are never reset, so each message is logged at most once
        /// per process.
        /// </summary>
        private static bool _warnedDuplicate;
        private static bool _hookSeen;

        /// <summary>
        /// Number of taps whose target gain is above zero, recounted every Tick and zeroed by
        /// StopAll.
        /// </summary>
        internal static int Active { get; private set; }

        internal static void Tick(Transform mic)
        {
            // Monitoring needs a camera, the voice option on and a positive camera volume; if any
            // is missing, an existing monitor is torn down and nothing else runs this frame.
            bool wanted = mic != null && PluginConfig.CamVoice.Value && PluginConfig.CamAudioVolume.Value > 0f;
            if (!wanted) { if (_root != null) StopAll("viewer closed or camera off"); return; }

            if (_root == null)
            {
                // Read before the clip and any reader are created, so all rings and the carrier
                // clip use the device rate.
                OutputRate = AudioSettings.outputSampleRate;
                _root = new GameObject("UCA CartCam Voice Monitor");
                UnityEngine.Object.DontDestroyOnLoad(_root);
                // The clip length equals the rate in samples, so it always lasts one second (48000
                // samples at 48 kHz).
                _silence = AudioClip.Create("UCA CartCam Voice Carrier", OutputRate, 1, OutputRate, false);
                _silence.SetData(new float[OutputRate], 0);
                _nextScan = 0f;
                // Scan runs on this first Tick because _nextScan is 0, while the first report
                // waits 3 s.
                _nextReport = Time.unscaledTime + 3f;
                _session++; _liveSessions++;
                UniversalCartHitch.Logger.LogInfo(
                    $"CartCam voice: monitor started (session {_session}, camera at {mic.position.ToString("F1")}, {_liveSessions} running{(_liveSessions > 1 ? " - DUPLICATE" : "")}, audio test mode {CartCamAudioMonitor.Mode}).");
            }
            // A different camera took over the monitoring (or it was refreshed): clear the heard
            // voices BEFORE anything is simulated this frame, so the old camera's buffered
            // milliseconds are never played from the new camera's position.
            if (!ReferenceEquals(mic, _lastMic))
            {
                // Nothing is cleared on the first camera after a start, since _lastMic is null and
                // the readers are new.
                if (_lastMic != null) foreach (var t in Taps.Values) t.Reader.Clear();
                _lastMic = mic;
            }

            // Scan walks every voice chat and every output under the lock, so it runs at most
            // every 0.5 s instead of every frame.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.5f; Scan(); }

            Active = 0;
            foreach (Tap tap in Taps.Values)
                if (Drive(tap, mic)) Active++;

            if (Time.unscaledTime >= _nextReport) { _nextReport = Time.unscaledTime + 3f; Report(); }
        }

        // ---- scanning & tapping ----
        private static void Scan()
        {
            // Destroyed Unity objects compare equal to null, so this catches voice components that
            // are gone.
            Gone.Clear();
            foreach (var kvp in Taps) if (kvp.Key == null) Gone.Add(kvp.Key);
            foreach (var voice in Gone) Remove(voice);

            // Without a run manager there is no voice list; existing taps are still driven by
            // Tick.
            if (RunManager.instance == null) return;
            foreach (PlayerVoiceChat voice in RunManager.instance.voiceChats)
            {
                // Skips your own networked voice, so your own speech is never captured.
                if (voice == null || voice.photonView == null || voice.photonView.IsMine) continue; // never own voice

                // A tap is created the first time a voice is seen and kept until that voice object
                // is destroyed or the monitor stops.
                if (!Taps.TryGetValue(voice, out Tap tap)) { tap = Create(voice); Taps[voice] = tap; }

                // Which (if any) Photon speaker output is playing this player's decoded voice?
                AudioSource source = voice.audioSource;
                // Each output that plays this player's AudioSource gets the player's reader. An
                // output that still points at this reader but no longer matches is detached, so a
                // speaker that changed players stops feeding the wrong tap.
                bool linked = false;
                int copies = 0;
                lock (Sync)
                {
                    foreach (Out o in Outs.Values)
                    {
                        bool match = source != null && ReferenceEquals(o.Source, source);
                        if (match) { o.Reader = tap.Reader; linked = true; copies++; }
                        else if (ReferenceEquals(o.Reader, tap.Reader)) o.Reader = null; // un-routed this frame
                    }
                }
                // Reported only once per process, because _warnedDuplicate is never reset.
                if (copies > 1 && !_warnedDuplicate)
                { _warnedDuplicate = true; UniversalCartHitch.Logger.LogWarning($"CartCam voice diag: {copies} Photon outputs feed {Who(voice)}'s tap (duplicate voice stream)."); }

                // Logs only on a change of link state, not on every scan.
                if (linked != tap.Linked)
                {
                    tap.Linked = linked;
                    UniversalCartHitch.Logger.LogInfo(linked
                        ? $"CartCam voice: linked to {Who(voice)}'s decoded voice stream ('{voice.name}')."
                        : $"CartCam voice: no voice stream from {Who(voice)} on this game (the game is not sending it here).");
                }
            }
        }

        /// <summary>
        /// Component order matters: Unity runs audio filters in the order they are attached. The
        /// reader comes first because it overwrites the buffer with voice samples, then come the
        /// high-pass, low-pass and mic filters that shape it.
        /// </summary>
        private static Tap Create(PlayerVoiceChat voice)
        {
            var tap = new Tap { Voice = voice };
            tap.Player = new GameObject("UCA CartCam Heard Voice");
            tap.Player.transform.SetParent(_root.transform, false);
            tap.Source = tap.Player.AddComponent<AudioSource>();
            // A 2D source, so distance and direction come only from Drive's gain and pan, not from
            // Unity's 3D attenuation.
            tap.Source.playOnAwake = false; tap.Source.spatialBlend = 0f; tap.Source.loop = true;
            tap.Source.clip = _silence; // the source needs a playing clip for OnAudioFilterRead
            tap.Source.bypassReverbZones = true; tap.Source.reverbZoneMix = 0f;
            // Priority 0 is Unity's highest, so the tap is not culled when many sources play at
            // once.
            tap.Source.dopplerLevel = 0f; tap.Source.priority = 0;
            tap.Reader = tap.Player.AddComponent<CartCamVoiceReader>();
            tap.HighPass = tap.Player.AddComponent<AudioHighPassFilter>();
            tap.HighPass.highpassResonanceQ = 1.2f;
            tap.LowPass = tap.Player.AddComponent<AudioLowPassFilter>();
            tap.LowPass.lowpassResonanceQ = 1.2f;
            tap.Mic = tap.Player.AddComponent<CartCamMicFilter>();
            tap.Source.Play();
            return tap;
        }

        private static bool Drive(Tap tap, Transform mic)
        {
            PlayerVoiceChat voice = tap.Voice;
            AudioSource source = voice != null ? voice.audioSource : null;
            // Unlinked or missing voices get zero gain on both the tap and its reader, so any
            // buffered audio fades to silence.
            if (voice == null || source == null || !tap.Linked)
            { tap.Gain = tap.Reader.Gain = 0f; return false; }

            float distance = Vector3.Distance(mic.position, voice.transform.position);
            // The effective range is the smaller of the general camera audio range and the voice
            // range.
            float range = Mathf.Min(PluginConfig.CamAudioRange.Value, PluginConfig.CamVoiceRange.Value);
            float target = 0f;
            if (distance <= range && !source.mute)
            {
                AudioLowPassLogic low = voice.lowPassLogic;
                // Uses the game's own voice volume when its low-pass logic has fetched one,
                // otherwise the source volume; below 0.0001 the player counts as silent.
                float gameVolume = low != null && low.volumeFetched ? low.Volume : source.volume;
                // Example: at 6 m with a 10 m range, Falloff gives (4/8 → 0.5) squared = 0.25; a
                // blocked line of sight halves it to 0.125, which is then scaled by both volume
                // settings.
                if (gameVolume > 0.0001f)
                    target = Mathf.Clamp01(Falloff(distance, range))
                             * Occlusion(tap, mic, voice.transform.position)
                             * PluginConfig.CamAudioVolume.Value * PluginConfig.CamVoiceVolume.Value;
            }

            // You can hear the player yourself (close enough to hear-not-talk, not behind a wall):
            // stop the camera copy so your own ears get exactly one voice, no doubled echo.
            Vector3? ear = CartCamAudioMonitor.ListenerPosition();
            // When no listener position is known or the voice is not spatial, directG stays 1, so
            // the voice counts as heard directly and the camera copy is muted.
            float directG = 1f;
            if (ear.HasValue && source.spatialBlend >= 0.5f) // only spatial voices can be heard directly
            {
                AudioLowPassLogic low = voice.lowPassLogic;
                float gameVolume = low != null && low.volumeFetched ? low.Volume : source.volume;
                // Direct loudness is the game volume times the listener falloff over the distance
                // from your ear to the player's speaker.
                directG = gameVolume * CartCamAudioMonitor.Falloff(source, Vector3.Distance(ear.Value, source.transform.position));
            }
            tap.DirectGain = directG;
            // It switches on above 0.03 and off only below 0.015, so a value such as 0.02 keeps
            // the current state and the mute does not flicker.
            bool direct = tap.Direct ? directG > 0.015f : directG > 0.03f; // hysteresis
            if (direct != tap.Direct)
            {
                tap.Direct = direct;
                UniversalCartHitch.Logger.LogInfo(direct
                    ? $"CartCam voice: you can hear {Who(voice)} directly - their camera copy is muted (no doubled voice)."
                    : $"CartCam voice: {Who(voice)} is out of your earshot - heard through the camera again.");
            }
            if (tap.Direct) target = 0f;

            // The reader smooths this gain, so a mic cut fades out instead of hard-cutting.
            tap.Gain = tap.Reader.Gain = target;

            // Assigned only on change, to avoid touching the mixer routing every frame.
            if (tap.Source.outputAudioMixerGroup != source.outputAudioMixerGroup)
                tap.Source.outputAudioMixerGroup = source.outputAudioMixerGroup; // keep its mixer group (incl. Dilation)

            bool micEffect = PluginConfig.CamMicEffect.Value && CartCamAudioMonitor.MicEffectAllowed;
            // With the effect off, the band is opened to 10 Hz–22 kHz so both filters are
            // effectively transparent.
            float highCut = micEffect ? PluginConfig.CamMicHighCut.Value : 22000f;
            tap.HighPass.cutoffFrequency = micEffect ? PluginConfig.CamMicLowCut.Value : 10f;
            // A blocked line of sight also caps the low-pass at 1500 Hz, so the voice sounds
            // muffled as well as quieter.
            tap.LowPass.cutoffFrequency = tap.Blocked ? Mathf.Min(highCut, 1500f) : highCut;
            tap.Mic.Configure(micEffect, PluginConfig.CamMicTinny.Value, PluginConfig.CamMicCompression.Value, PluginConfig.CamMicGrit.Value);

            Vector3 toVoice = voice.transform.position - mic.position;
            // The direction dotted with the camera's right axis, times 0.75, so a voice directly
            // to the side pans to ±0.75. Within 0.1 m (squared distance 0.01) it stays centred, so
            // a near-zero vector is never normalized.
            tap.Source.panStereo = toVoice.sqrMagnitude > 0.01f ? Vector3.Dot(toVoice.normalized, mic.right) * 0.75f : 0f;
            // Logged only once per tap, the first time the player is audible while talking.
            if (target > 0f && voice.isTalking && !tap.LoggedHeard)
            { tap.LoggedHeard = true; UniversalCartHitch.Logger.LogInfo($"CartCam voice: {Who(voice)} is talking {distance:F1} m from the camera (volume {target:F2})."); }
            // Used by Tick to count Active.
            return target > 0f;
        }

        // ---- ~3 s diagnostics ----
        private static void Report()
        {
            foreach (Tap tap in Taps.Values)
            {
                long frames = 0; int freq = 0;
                // Takes the counters of the last output found routed to this reader; both stay 0
                // when none is routed.
                lock (Sync) foreach (Out o in Outs.Values) if (ReferenceEquals(o.Reader, tap.Reader)) { frames = o.Frames; freq = o.Frequency; }
                // Reading the stats also resets them, so each report covers only the time since
                // the previous one.
                CartCamVoiceReader.Stats s = tap.Reader.TakeStats();
                // Skips taps that had no input, no playback and no talking, to keep the log quiet.
                if (s.Written == 0 && s.Played == 0 && !tap.Voice.isTalking) continue;
                UniversalCartHitch.Logger.LogInfo(
                    $"CartCam voice diag: session {_session} {Who(tap.Voice)} linked={tap.Linked} talking={tap.Voice.isTalking} heard-directly={tap.Direct} " +
                    $"(direct volume {tap.DirectGain:F2}) frames-total={frames} ({freq} Hz) " +
                    $"| last 3 s: in {s.Written} samples, played {s.Played} (audible {s.Audible}), silent {s.Silent}, dropped {s.Dropped}, buffered {s.Buffered}" +
                    $" | volume {tap.Gain:F2}");
            }
        }

        // ---- shared envelopes ----
        private static float Falloff(float distance, float range)
        {
            // Full level within 2 m, then a squared decline to 0 at the range. The 0.5 floor keeps
            // the divisor positive when the range is 2.5 m or less.
            if (distance <= 2f) return 1f;
            float f = Mathf.Clamp01((distance - 2f) / Mathf.Max(0.5f, range - 2f));
            return (1f - f) * (1f - f);
        }
        private static float Occlusion(Tap tap, Transform mic, Vector3 voicePosition)
        {
            // The linecast result is cached for 0.2 s per tap. Layer mask 1 tests only layer 0,
            // and trigger colliders are ignored.
            if (Time.unscaledTime >= tap.NextOcclusionCheck)
            {
                tap.NextOcclusionCheck = Time.unscaledTime + 0.2f;
                tap.Blocked = Physics.Linecast(mic.position, voicePosition, 1, QueryTriggerInteraction.Ignore);
                tap.Occlusion = tap.Blocked ? 0.5f : 1f;
            }
            return tap.Occlusion;
        }

        private static void Unlink(Tap tap)
        {
            // Detaching under Sync ensures the push hook stops writing into this reader before its
            // object is destroyed.
            lock (Sync) foreach (Out o in Outs.Values) if (ReferenceEquals(o.Reader, tap.Reader)) o.Reader = null;
        }
        private static void Remove(PlayerVoiceChat voice)
        {
            // Unknown voices are ignored, so repeated removal is harmless.
            if (!Taps.TryGetValue(voice, out Tap tap)) return;
            Unlink(tap);
            if (tap.Player != null) UnityEngine.Object.Destroy(tap.Player);
            Taps.Remove(voice);
        }
        private static void StopAll(string why)
        {
            // Outputs are unlinked before the objects are destroyed, so no push reaches a
            // destroyed reader. Clearing _lastMic means the next camera after a restart does not
            // trigger a clear.
            foreach (Tap tap in Taps.Values) { Unlink(tap); if (tap.Player != null) UnityEngine.Object.Destroy(tap.Player); }
            Taps.Clear(); Active = 0; _lastMic = null;
            _liveSessions = Mathf.Max(0, _liveSessions - 1);
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            if (_silence != null) UnityEngine.Object.Destroy(_silence);
            _silence = null;
            UniversalCartHitch.Logger.LogInfo($"CartCam voice: monitor stopped (session {_session}: {why}); all voice buffers cleared, {_liveSessions} running.");
        }
        private static string Who(PlayerVoiceChat voice)
        {
            if (voice == null) return "?";
            // Falls back to the Photon actor number when there is no avatar; that number shows
            // empty if the view is missing.
            return voice.playerAvatar != null ? voice.playerAvatar.playerName : $"player {voice.photonView?.OwnerActorNr}";
        }

        // ---- Photon.Voice.Unity.UnityAudioOut hooks (called from Postfix patches) ----
        internal static void OnOutStart(UnityAudioOut output, int frequency, int channels)
        {
            AudioSource src = SourceOf(output);
            // Channels are clamped to at least 1 so WriteVoice never divides by zero. A repeated
            // start for the same output replaces its entry, which resets Frames and detaches its
            // reader until the next scan.
            lock (Sync) Outs[output] = new Out { Source = src, Frequency = frequency, Channels = Mathf.Max(1, channels) };
        }
        internal static void OnOutStop(UnityAudioOut output) { lock (Sync) Outs.Remove(output); }
        internal static void OnOutPush(UnityAudioOut output, float[] frame)
        {
            // Fields are copied under Sync and the write happens outside it, so the global lock is
            // held only briefly and never nested with the reader's own lock.
            CartCamVoiceReader reader; int freq, channels;
            lock (Sync)
            {
                if (!Outs.TryGetValue(output, out Out o)) return;
                o.Frames++;
                reader = o.Reader; freq = o.Frequency; channels = o.Channels;
            }
            // Frames from an output not routed to any tap are counted but dropped.
            reader?.WriteVoice(frame, freq, channels);
        }

        // ---- diagnostics ----
        internal static void LogPatchStatus()
        {
            string status = "CartCam voice: patches - routing " + PatchState(AccessTools.Method(typeof(PlayerVoiceChat), "VoiceTargetPlayersResolve"))
                + ", speaker start " + PatchState(AccessTools.Method(typeof(UnityAudioOut), "Start"))
                + ", decoded frames " + PatchState(AccessTools.Method(typeof(UnityAudioOut), "Push"))
                + $"; voice monitoring {(PluginConfig.CamVoice.Value ? "ON" : "OFF")} (MonitorVoices).";
            // Logged as a warning when any of the three target methods is missing or not patched
            // by this plugin's Harmony owner ID.
            if (status.Contains("missing") || status.Contains("NOT patched")) UniversalCartHitch.Logger.LogWarning(status);
            else UniversalCartHitch.Logger.LogInfo(status);
        }
        /// <summary>
        /// Per actor number, the last logged ending of its routing line, so each watcher's state is
        /// logged only when it changes.
        /// </summary>
        static readonly Dictionary<int, string> RoutingState = new Dictionary<int, string>();

        internal static string PatchState(MethodBase m) => m == null ? "missing" : (Harmony.GetPatchInfo(m)?.Owners.Contains("Torvono.UniversalCartHitch") == true ? "patched" : "NOT patched");

        internal static void AddCameraListeners(PlayerVoiceChat voice, HashSet<int> targets)
        {
            // Runs only for your own voice while in a room; targets are only ever added here,
            // never removed.
            if (!PluginConfig.CamVoice.Value || voice == null || voice.photonView == null || !voice.photonView.IsMine) return;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
            if (!_hookSeen) { _hookSeen = true; UniversalCartHitch.Logger.LogInfo("CartCam voice routing: hook running for your own voice (" + (PhotonNetwork.IsMasterClient ? "host" : "non-host") + ")."); }
            float limit = PluginConfig.CamVoiceRange.Value;
            // Each watcher entry's key is used as a room actor number and its value to look up the
            // camera that player watches.
            foreach (var kvp in CartCamNetwork.Watchers)
            {
                string line;
                Photon.Realtime.Player seer = PhotonNetwork.CurrentRoom.GetPlayer(kvp.Key);
                CartCamDevice device = CartCamFeeds.FindByView(kvp.Value);
                if (seer == null) line = "left the game";
                else if (device == null || !device.Live || device.Lens == null) line = "watching a camera that is off or gone - not added";
                else
                {
                    // Measured from that camera's lens to you, so a watcher hears you only if
                    // their camera is within voice range of you.
                    float distance = Vector3.Distance(device.Lens.position, voice.transform.position);
                    if (distance > limit) line = $"watching {device.Describe()} {distance:F0} m from you - too far, not added";
                    else if (targets.Contains(kvp.Key)) line = $"watching {device.Describe()} {distance:F0} m from you - already receives your voice";
                    else { targets.Add(kvp.Key); line = $"watching {device.Describe()} {distance:F0} m from you - ADDED to your voice targets"; }
                }
                // Only the last 24 characters form the change key, which leaves out the camera
                // description and distance; for example, "too far" is keyed as "you - too far, not
                // added", so a small move does not re-log.
                string trimmed = line.Length > 24 ? line.Substring(line.Length - 24) : line;
                if (!RoutingState.TryGetValue(kvp.Key, out string seen) || seen != trimmed)
                {
                    RoutingState[kvp.Key] = trimmed;
                    string who = seer?.NickName ?? $"actor {kvp.Key}";
                    UniversalCartHitch.Logger.LogInfo("CartCam voice routing: " + who + " " + line + ".");
                }
            }
        }

        /// <summary>
        /// Per-player state shared between Scan, Drive and Report; all of it is touched only on the
        /// main thread.
        /// </summary>
        private sealed class Tap
        {
            internal PlayerVoiceChat Voice;
            internal GameObject Player;
            internal AudioSource Source;
            internal AudioHighPassFilter HighPass;
            internal AudioLowPassFilter LowPass;
            internal CartCamMicFilter Mic;
            internal CartCamVoiceReader Reader;
            /// <summary>
            /// Set by the occlusion linecast; besides the halved gain it also lowers the low-pass
            /// cutoff.
            /// </summary>
            internal bool Blocked;
            internal float NextOcclusionCheck;
            internal bool Linked;
            internal float Gain;
            internal bool LoggedHeard;
            internal bool Direct;
            /// <summary>
            /// Last direct-hearing loudness, kept only for the report.
            /// </summary>
            internal float DirectGain;
            internal float Occlusion = 1f;
        }

        private sealed class Out
        {
            internal AudioSource Source;
            internal int Frequency;
            internal int Channels;
            /// <summary>
            /// Assigned by Scan, read by the push hook; both access it only under Sync.
            /// </summary>
            internal CartCamVoiceReader Reader;
            internal long Frames;
        }

        /// <summary>
        /// Keys outputs by object identity and identity hash, so an overridden Equals or == on
        /// Unity objects cannot merge or lose entries.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// One player's decoded voice: each pushed frame is mixed to mono, resampled to the
    /// output rate into a small ring buffer, and played back (gain-smoothed) from the
    /// camera's own audio source. The game's speaker is untouched and still plays normally.
    /// </summary>
    internal sealed class CartCamVoiceReader : MonoBehaviour
    {
        /// <summary>
        /// Shared by the writer (WriteVoice), Clear, TakeStats and the audio-thread filter.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced in Awake by a ring one second long at the output rate.
        /// </summary>
        private float[] _ring = new float[48000];
        private int _rate = 48000;
        /// <summary>
        /// _read is the oldest queued index; _count is the number of queued samples after it,
        /// wrapping at the ring length.
        /// </summary>
        private int _read, _count;
        private bool _primed;
        /// <summary>
        /// Fractional read position into the current frame; a negative value means it lies between
        /// the previous frame's last sample and this frame's first.
        /// </summary>
        private double _phase;
        /// <summary>
        /// Last mono sample of the previous frame, used to interpolate across the frame boundary.
        /// </summary>
        private float _last;
        private float[] _mono = new float[1024];
        /// <summary>
        /// Written by the main thread and read by the audio thread without the lock; volatile makes
        /// each callback see the latest value.
        /// </summary>
        private volatile float _gain;
        private float _smoothGain;
        private Stats _stats;

        internal struct Stats { internal long Written, Played, Audible, Silent, Dropped; internal int Buffered; }

        internal float Gain { set { _gain = value; } }

        private void Awake()
        {
            // Floors the rate at 8000 so the ring and the 300 ms cap are never empty.
            _rate = Mathf.Max(8000, CartCamVoiceMonitor.OutputRate);
            _ring = new float[_rate]; // 1 s ring
        }

        internal void Clear()
        {
            lock (_lock) { _read = 0; _count = 0; _primed = false; _phase = 0; _last = 0f; }
        }
        internal Stats TakeStats()
        {
            // Buffered is a snapshot of the current queue; the other counters are reset to zero.
            lock (_lock) { Stats s = _stats; s.Buffered = _count; _stats = default; return s; }
        }

        /// <summary>Mix to mono and linearly resample to the output rate, dropping the oldest data past 300 ms.</summary>
        internal void WriteVoice(float[] frame, int frequency, int channels)
        {
            if (frame == null || frame.Length == 0 || frequency <= 0) return;
            lock (_lock)
            {
                // Any trailing partial frame is ignored; the caller always passes at least one
                // channel.
                int frames = frame.Length / channels;
                // The scratch buffer only grows, so steady frame sizes allocate nothing.
                if (_mono.Length < frames) _mono = new float[frames];
                for (int i = 0; i < frames; i++)                       // interleaved frames -> mono
                {
                    float v = 0f;
                    for (int ch = 0; ch < channels; ch++) v += frame[i * channels + ch];
                    _mono[i] = v / channels;
                }
                // Example: a 24000 Hz voice into 48000 Hz output gives step 0.5, two output
                // samples per input sample.
                double step = frequency / (double)_rate;               // source frames per output frame
                // The cap is 300 ms (14400 samples at 48 kHz), well under the one-second ring, so
                // writes never overrun unread data.
                int ring = _ring.Length, cap = (int)(_rate * 0.30f);
                while (_phase < frames - 1)
                {
                    int i = (int)Math.Floor(_phase);
                    float f = (float)(_phase - i);
                    float a = i < 0 ? _last : _mono[i], b = _mono[i + 1];
                    // When the queue is full, the oldest sample is discarded, which keeps latency
                    // bounded instead of growing.
                    if (_count >= cap)
                    { _read = (_read + 1) % ring; _count--; _stats.Dropped++; }
                    _ring[(_read + _count) % ring] = a + (b - a) * f;
                    _count++; _stats.Written++;
                    _phase += step;
                }
                // Example: 480 frames at step 0.5 stops with phase at 479, so phase becomes −1.
                // The next call starts at i = −1 and outputs _last first, so no sample is lost
                // between frames.
                _phase -= frames;
                _last = _mono[frames - 1];
            }
        }

        // Audio thread: pass-through when primed and fed; silence otherwise (never stale backlog).
        private void OnAudioFilterRead(float[] data, int channels)
        {
            // The gain is read once per callback; smoothing then moves toward it sample by sample.
            float target = _gain;
            lock (_lock)
            {
                // Playback waits until 60 ms is queued (2880 samples at 48 kHz) to absorb
                // irregular frame arrival.
                if (!_primed && _count >= _rate * 0.06f) _primed = true; // 60 ms jitter buffer
                int ring = _ring.Length;
                for (int i = 0; i < data.Length; i += channels)
                {
                    // The smoothing step is per output frame, so how fast it settles depends on
                    // the output rate.
                    _smoothGain += (target - _smoothGain) * 0.003f; // ~20 ms: a mic cut fades out
                    float v = 0f;
                    if (_primed && _count > 0)
                    {
                        // One mono ring sample per output frame, copied to every channel below.
                        v = _ring[_read]; _read = (_read + 1) % ring; _count--; _stats.Played++;
                        if (v * _smoothGain > 0.002f || v * _smoothGain < -0.002f) _stats.Audible++;
                    }
                    else
                    {
                        _stats.Silent++;
                        // Unprimes only when the queue is fully drained; a momentary gap inside
                        // primed playback just outputs silence.
                        if (_count == 0) _primed = false; // fresh jitter buffer for the next words
                    }
                    float sample = v * _smoothGain;
                    for (int ch = 0; ch < channels; ch++) data[i + ch] = sample;
                }
            }
        }
    }

    /// <summary>
    /// Patch (Prefix on PlayerVoiceChat.VoiceTargetPlayersResolve, which fills
    /// voiceTargetPunActors): while monitoring, players watching a live camera within
    /// voice range of you are added to your voice targets. Existing targets are kept.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "VoiceTargetPlayersResolve")]
    static class CartCamVoiceRoutingPatch
    {
        /// <summary>
        /// Exceptions are caught and logged, so a failure here never stops the game's own target
        /// resolution.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(PlayerVoiceChat __instance)
        {
            try { CartCamVoiceMonitor.AddCameraListeners(__instance, __instance.voiceTargetPunActors); }
            catch (Exception e) { UniversalCartHitch.Logger.LogWarning("CartCam voice: could not add camera listeners: " + e.Message); }
        }
    }

    /// <summary>
    /// Postfixes on Photon.Voice.Unity.UnityAudioOut: track each speaker output and copy its decoded frames.
    /// </summary>
    [HarmonyPatch(typeof(UnityAudioOut))]
    static class CartCamVoiceOutPatches
    {
        /// <summary>
        /// Harmony injects the double-underscore instance and the parameters by name, so _frequency
        /// and _channels must match the patched method's parameter names.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        static void StartPostfix(UnityAudioOut __instance, int _frequency, int _channels)
        {
            // Any exception is swallowed silently, so the monitor can never disrupt the game's
            // voice playback.
            try { CartCamVoiceMonitor.OnOutStart(__instance, _frequency, _channels); }
            catch { }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Stop")]
        static void StopPostfix(UnityAudioOut __instance)
        {
            try { CartCamVoiceMonitor.OnOutStop(__instance); }
            catch { }
        }

        /// <summary>
        /// Runs after each decoded frame reaches the speaker and copies it to the routed reader, if
        /// any.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch("Push")]
        static void PushPostfix(UnityAudioOut __instance, float[] _frame)
        {
            try { CartCamVoiceMonitor.OnOutPush(__instance, _frame); }
            catch { }
        }
    }
}
