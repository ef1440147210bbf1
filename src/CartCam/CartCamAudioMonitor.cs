using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Interaction;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UniversalCartHitch.CartCam;

// Plays the world's own sounds through the camera box.
//
// Every positional sound near the camera's microphone is copied onto a local 2D AudioSource. The copy is
// kept in step with the original and shaped by distance, walls and a cheap-mic effect. Voices are left
// to the voice monitor.
internal static class CartCamAudioMonitor
{
    internal enum Isolation { Normal, VoicesOnly, EnvironmentOnly, NoMicEffect, AllOff }

    // Test-only switch: picks which half of the camera audio is switched off. Outside a dev session it
    // always falls back to normal.
    internal static Isolation Mode { get; private set; } = Isolation.Normal;

    internal static void TickIsolationKey()
    {
        if (!PluginConfig.Dev)
        {
            if (Mode != Isolation.Normal) Mode = Isolation.Normal;
            return;
        }
        var key = PluginConfig.CamAudioIsolationKey.Value;
        // Unbound key does nothing, and the key is ignored while the player is typing.
        if (key == KeyCode.None || !Input.GetKeyDown(key) || !SemiFunc.NoTextInputsActive()) return;
        // Steps through the enum in declaration order and wraps from AllOff back to Normal.
        Mode = Mode == Isolation.AllOff ? Isolation.Normal : Mode + 1;
        var name = Mode switch
        {
            Isolation.VoicesOnly => "voices only (environment copier off)",
            Isolation.EnvironmentOnly => "environment only (voice monitor off)",
            Isolation.NoMicEffect => "both, cheap-mic effect off",
            Isolation.AllOff => "ALL camera audio off (anything still heard is normal game audio)",
            _ => "normal",
        };
        UniversalCartHitch.Logger.LogInfo($"CartCam audio TEST: isolation mode = {name} (this session only).");
        InteractionPrompt.Notify($"CartCam audio test: {name}", 2.5f);
    }

    // True when the environment half — the AudioSource copies — is running. The voice half has its own
    // switch, VoicesAllowed.
    internal static bool EnvironmentAllowed =>
        Mode != Isolation.VoicesOnly && Mode != Isolation.AllOff;
    internal static bool VoicesAllowed =>
        Mode != Isolation.EnvironmentOnly && Mode != Isolation.AllOff;
    internal static bool MicEffectAllowed => Mode != Isolation.NoMicEffect;

    // Where this client currently hears audio from: the active AudioListener, else the main camera.
    // With neither there is no position.
    private static AudioListener _listener;
    internal static Vector3? ListenerPosition()
    {
        // The listener search is repeated only when the cached one is gone or disabled.
        if (_listener == null || !_listener.isActiveAndEnabled) _listener = Object.FindAnyObjectByType<AudioListener>();
        if (_listener != null) return _listener.transform.position;
        return Camera.main != null ? Camera.main.transform.position : null;
    }

    internal static bool Listening { get; private set; }

    // ---------------------------------------------------------------- lifecycle

    internal static void Tick(Transform mic)
    {
        // The voice monitor is ticked before the environment check so it runs even when the copier
        // is off. It gets null whenever camera audio should be silent, which is how it learns to
        // stop.
        CartCamVoiceMonitor.Tick(mic != null && PluginConfig.CamAudio.Value && PluginConfig.CamAudioVolume.Value > 0f && VoicesAllowed ? mic : null);
        var want = mic != null && PluginConfig.CamAudio.Value && PluginConfig.CamAudioVolume.Value > 0f && EnvironmentAllowed;
        if (!want)
        {
            if (Listening) Stop();
            return;
        }
        if (!Listening) Start();
        // Refreshed every frame because the mic transform can change while listening.
        _mic = mic;

        // Full scan, about twice a second — finds sounds that started while the list already existed.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.5f;
            Scan();
        }

        _longestFrame = Mathf.Max(_longestFrame, Time.unscaledDeltaTime);
        UpdateMirrors();

        // For example, hiss 1 at monitor volume 0.5 gives a level of 0.006.
        if (_hiss != null) _hiss.SetLevel(PluginConfig.CamMicEffect.Value && MicEffectAllowed
            ? PluginConfig.CamMicHiss.Value * 0.012f * PluginConfig.CamAudioVolume.Value : 0f);

        if (Time.unscaledTime >= _nextCopierReport)
        {
            _nextCopierReport = Time.unscaledTime + 3f;
            if (ModLog.Verbose) UniversalCartHitch.Logger.LogInfo(
                $"CartCam audio diag: last 3 s - copies playing {_heardCount}, started {_restarts}, re-synced {_resyncs}, re-sync refused {_frozenSkips}, restart refused {_restartsRefused}, " +
                $"muted because you hear them directly {_mutedDirect} copy-frames | longest game frame {_longestFrame * 1000f:F0} ms, " +
                $"slowest feed render {CartCamInteraction.SlowestRenderMs:F0} ms | mode {Mode}.");
            // Counters cover one three-second window only.
            _mutedDirect = _frozenSkips = _restartsRefused = _resyncs = _restarts = 0;
            _longestFrame = 0f;
            CartCamInteraction.SlowestRenderMs = 0f;
        }
    }

    private static int _resyncs, _restarts, _restartsRefused, _frozenSkips, _mutedDirect;
    private static float _longestFrame;

    private static Transform _mic;
    private static float _nextScan;
    private static float _nextCopierReport;
    private static int _heardCount;
    private static float _statsFrom;
    private static int _statsPeak;

    private const float ResyncSeconds = 0.08f;

    // Only the default layer blocks sound.
    private const int OcclusionMask = 1;

    private static UnityEngine.GameObject _root;
    private static CartCamMicHiss _hiss;
    private static AudioClip _silence;

    private static void CreateHiss()
    {
        // One looping 2D source playing a silent clip; the hiss component fills it in.
        var hiss = new GameObject("UCA CartCam Mic Hiss");
        hiss.transform.SetParent(_root.transform, false);
        var src = hiss.AddComponent<AudioSource>();
        src.playOnAwake = false;
        src.spatialBlend = 0f;
        src.loop = true;
        src.bypassReverbZones = true;
        if (AudioManager.instance != null) src.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        var rate = AudioSettings.outputSampleRate;
        // A one-second mono clip of zeros at the output rate, e.g. 48000 samples at 48 kHz. It
        // keeps the source playing so the hiss component has a stream to fill.
        _silence = AudioClip.Create("UCA CartCam Silence", rate, 1, rate, false);
        _silence.SetData(new float[rate], 0);
        src.clip = _silence;
        _hiss = hiss.AddComponent<CartCamMicHiss>();
        src.Play();
    }

    // Kept across scene loads, so a level change does not take the monitor down with it.
    private static void Start()
    {
        Listening = true;
        _root = new UnityEngine.GameObject("UCA CartCam Monitor Audio");
        Object.DontDestroyOnLoad(_root);
        CreateHiss();
        _statsFrom = Time.unscaledTime;
        _statsPeak = 0;
        _nextScan = 0f;
        UniversalCartHitch.Logger.LogInfo("CartCam audio: monitoring started (local to your game only).");
    }

    private static void Stop()
    {
        Listening = false;
        _mic = null;
        // Values can be null for sources that were tracked but never copied.
        foreach (var m in Tracked.Values) if (m != null && m.Object != null) Object.Destroy(m.Object);
        // Pooled copies are children of _root and die with it, so the pool is emptied too.
        // Rejected is cleared so the next session judges sources afresh.
        Tracked.Clear(); RawVolumes.Clear(); Rejected.Clear(); Pool.Clear();
        if (_root != null) Object.Destroy(_root);
        _root = null;
        _hiss = null;
        if (_silence != null) Object.Destroy(_silence);
        _silence = null;
        _heardCount = 0;
        _copyLogs = 0;
        UniversalCartHitch.Logger.LogInfo($"CartCam audio: monitoring stopped (at most {_statsPeak} sounds heard at once).");
    }

    // ---------------------------------------------------------------- discovery

    // Remembers the volume the game asked for, as this sound's base loudness.
    internal static void OnSoundPlayed(UnityEngine.AudioSource source, float rawVolume)
    {
        if (!Listening || source == null) return;
        // The latest play of a source replaces its earlier volume.
        RawVolumes[source] = rawVolume;
        Consider(source);
    }

    // Looping sounds do not go through Sound.Play; PlayLoop reports them here.
    internal static void OnLoopPlaying(UnityEngine.AudioSource source)
    {
        // Loops carry no volume from a play call, so BaseVolume falls back to the source's own
        // values.
        if (!Listening || source == null || Tracked.ContainsKey(source)) return;
        Consider(source);
    }

    // Reused every frame rather than allocated.
    private static readonly List<AudioSource> Scratch = new();

    private static void Scan()
    {
        foreach (var src in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            if (src.isPlaying && !Tracked.ContainsKey(src)) Consider(src);
    }

    private static void Consider(UnityEngine.AudioSource source)
    {
        // Rejection lasts the whole session. A source that is merely non-positional right now is
        // not rejected and can be reconsidered on a later scan or play.
        if (Tracked.ContainsKey(source) || Rejected.Contains(source)) return;
        if (NeverHeard(source))
        {
            Rejected.Add(source);
            return;
        }
        if (!PositionalNow(source)) return;
        // Null marks the source as tracked but not yet copied.
        Tracked[source] = null;
    }

    // A Tracked value of null means "owned by some other sound, leave its volume and pitch alone".
    // A Rejected source is one we refuse outright and never touch.
    private static readonly Dictionary<UnityEngine.AudioSource, Mirror> Tracked = new();
    private static readonly HashSet<UnityEngine.AudioSource> Rejected = new();
    private static readonly Dictionary<UnityEngine.AudioSource, float> RawVolumes = new();

    // Never our sounds, never the voice stream, never the voice chat — those are the voice monitor's job.
    private static bool NeverHeard(UnityEngine.AudioSource source)
    {
        // Our own copies and the hiss live under _root; without this check they would be copied as
        // well.
        if (_root != null && source.transform.IsChildOf(_root.transform)) return true;
        string reason = null;
        if (source.clip != null && source.clip.name == "UnityAudioOut") reason = "Photon voice stream clip";
        else if (IsVoiceGroup(source.outputAudioMixerGroup)) reason = "voice/TTS mixer group";
        else if (source.GetComponentInParent<Photon.Voice.Unity.Speaker>(true) != null) reason = "Photon voice speaker";
        else if (source.GetComponentInParent<Photon.Voice.Unity.Recorder>(true) != null) reason = "Photon voice recorder";
        else if (source.GetComponentInParent<PlayerVoiceChat>(true) != null) reason = "player voice chat";
        else if (source.GetComponentInParent<TTSVoice>(true) != null) reason = "text-to-speech";
        if (reason == null) return false;
        UniversalCartHitch.Logger.LogInfo($"CartCam audio: never copying '{source.name}' ({reason}).");
        return true;
    }

    private static bool PositionalNow(UnityEngine.AudioSource source) =>
        source.spatialBlend >= 0.5f && source.clip != null;

    private static bool IsVoiceGroup(UnityEngine.Audio.AudioMixerGroup group)
    {
        if (group == null) return false;
        var am = AudioManager.instance;
        if (am == null) return false;
        if (group == am.MicrophoneSoundGroup || group == am.MicrophoneSpectateGroup ||
            group == am.TTSSoundGroup || group == am.TTSSpectateGroup) return true;
        var n = group.name.ToLowerInvariant();
        // Name matching catches voice groups that are not among the AudioManager's known fields.
        return n.Contains("microphone") || n.Contains("voice") || n.Contains("tts");
    }

    // Reused buffers, sorted in place.
    private static readonly List<(AudioSource, float)> Candidates = new();
    private static readonly Stack<Mirror> Pool = new();

    private sealed class Mirror
    {
        internal GameObject Object;
        internal AudioSource Source;
        internal AudioHighPassFilter HighPass;
        internal AudioLowPassFilter Filter;
        internal CartCamMicFilter Mic;
        internal bool Blocked;
        internal float NextOcclusionCheck;
        internal bool Heard;
        internal bool Started;
        internal bool Direct;
        internal float RawVolume = -1f;
        internal float Occlusion = 1f;
        internal int LastSourceSamples = -1;
    }

    private static void UpdateMirrors()
    {
        if (_mic == null) return;
        var micPos = _mic.position;
        var range = PluginConfig.CamAudioRange.Value;

        Scratch.Clear();
        Candidates.Clear();
        foreach (var pair in Tracked)
        {
            var src = pair.Key;
            // Destroyed, stopped, disabled, non-positional or game-muted sources are collected
            // here and released after the loop. Tracked cannot change while it is being
            // enumerated.
            if (src == null || !src.isPlaying || !src.isActiveAndEnabled || !PositionalNow(src) || MutedByGame(src))
            {
                Scratch.Add(src);
                continue;
            }
            // A source that has since become a Photon voice stream.
            if (src.clip.name == "UnityAudioOut") { Scratch.Add(src); Rejected.Add(src); continue; }
            var d = Vector3.Distance(micPos, src.transform.position);
            // The reach is the smaller of the configured range and the source's maxDistance. For
            // example, with range 20 and maxDistance 10, a sound 15 m away is skipped.
            if (d <= Mathf.Min(range, src.maxDistance)) Candidates.Add((src, d));
            else if (pair.Value != null) pair.Value.Heard = false;
        }
        foreach (var src in Scratch) Release(src);

        // Nearest first, so the MaxSounds limit keeps the closest sounds.
        Candidates.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        var limit = PluginConfig.CamAudioMaxSounds.Value;
        // Every copy is cleared first; only the nearest sounds within the limit are marked heard
        // below.
        foreach (var m in Tracked.Values) if (m != null) m.Heard = false;
        _heardCount = 0;
        for (int i = 0; i < Candidates.Count && i < limit; i++)
        {
            var src = Candidates[i].Item1;
            var d = Candidates[i].Item2;
            if (Tracked[src] == null) LogCopyStart(src);
            // A null entry gets its copy only now, on first adoption, so sounds out of range never
            // cost a GameObject.
            var mirror = Tracked[src] ??= Acquire(src);
            mirror.Heard = true;
            Drive(src, mirror, d);
            _heardCount++;
        }

        // Anything tracked but not heard this frame is stopped.
        foreach (var m in Tracked.Values)
            if (m != null && !m.Heard && m.Source.isPlaying) { m.Source.Stop(); m.Started = false; }
        _statsPeak = Mathf.Max(_statsPeak, _heardCount);
    }

    // A sound the player has silenced in the game must also be silent through the box.
    private static bool MutedByGame(UnityEngine.AudioSource src) => src.mute || BaseVolume(src) <= 0.0001f;

    private static void Drive(UnityEngine.AudioSource src, Mirror mirror, float dist)
    {
        var copy = mirror.Source;
        var clip = src.clip;
        // A new clip on the original invalidates the copy's cursor history, so playback and wrap
        // tracking start over.
        if (copy.clip != clip) { copy.Stop(); copy.clip = clip; mirror.Started = false; mirror.LastSourceSamples = -1; }
        copy.loop = src.loop;
        copy.pitch = src.pitch;
        copy.outputAudioMixerGroup = src.outputAudioMixerGroup;

        // Clamped to a valid sample index, e.g. 0..44099 for a 44100-sample clip. The Max keeps
        // the upper bound at 0 for an empty clip.
        var sourceSamples = Mathf.Clamp(src.timeSamples, 0, Mathf.Max(0, clip.samples - 1));
        var sourceHasMovedInClip = mirror.LastSourceSamples < 0 || sourceSamples != mirror.LastSourceSamples;
        // A backward jump of more than 0.05 s of samples counts as a wrap, e.g. 2205 samples at
        // 44.1 kHz. Smaller backward steps are treated as read jitter.
        var sourceWrappedForCurrentClip = mirror.LastSourceSamples >= 0 &&
                                          sourceSamples < mirror.LastSourceSamples - clip.frequency * 0.05f;
        mirror.LastSourceSamples = sourceSamples;

        // A stopped copy is started at the original's cursor. A playing copy is only re-seeked
        // when it drifts more than ResyncSeconds away, e.g. 0.08 × 48000 = 3840 samples at 48 kHz.
        if (!copy.isPlaying)
        {
            // A one-shot copy that has already finished is not restarted unless the original
            // wrapped back to its start. Otherwise the copy would replay the tail of a sound that
            // has ended.
            if (mirror.Started && !src.loop && !sourceWrappedForCurrentClip)
            {
                _restartsRefused++;
            }
            else
            {
                copy.timeSamples = sourceSamples;
                copy.Play();
                mirror.Started = true;
                _restarts++;
            }
        }
        else if (Mathf.Abs(copy.timeSamples - sourceSamples) > clip.frequency * ResyncSeconds)
        {
            // AudioSource.timeSamples is the playback cursor, not just the coordinate of an already-read
            // frame. Seeking the copy forward/backward is how the box "fast-forwards" to match the game.
            // Only do it when we have real evidence that the source cursor changed or wrapped for the
            // same clip; otherwise a stale read near the end can make the copy skip before a player hears it.
            if (sourceHasMovedInClip)
            {
                copy.timeSamples = sourceSamples;
                _resyncs++;
            }
            else
            {
                _frozenSkips++;
            }
        }

        var baseVolume = BaseVolume(src);
        var occlusion = Occlusion(src, mirror);
        // For example, base 0.8 × falloff 0.5 × wall 0.5 = 0.2.
        var heard = baseVolume * Falloff(src, dist) * occlusion;

        // When the player already hears the original about as loud as the copy would be, the copy is
        // muted. The lower threshold once muted keeps it from flickering on and off.
        var listenerPosition = ListenerPosition();
        // With no listener position, fromGame is 0, so the copy is never muted as directly heard.
        var fromGame = baseVolume * (listenerPosition.HasValue
            ? Falloff(src, Vector3.Distance(listenerPosition.Value, src.transform.position)) : 0f);
        // Hysteresis, e.g. with heard = 0.2 the copy mutes once fromGame reaches 0.12 and unmutes
        // only below 0.09.
        var heardDirectly = mirror.Direct ? fromGame >= heard * 0.45f : fromGame >= heard * 0.6f;
        mirror.Direct = heardDirectly;
        if (heardDirectly) _mutedDirect++;

        // AudioSource volume is limited to 0..1, e.g. heard 0.2 at monitor volume 1.5 gives 0.3.
        copy.volume = heardDirectly ? 0f : Mathf.Clamp01(heard * PluginConfig.CamAudioVolume.Value);

        ApplyMicSound(mirror);

        var toSrc = src.transform.position - _mic.position;
        // Pan is the source direction against the mic's right axis, capped at ±0.75. Within 0.1 m
        // the direction is not normalised and pan is centred.
        copy.panStereo = toSrc.sqrMagnitude > 0.01f
            ? Vector3.Dot(toSrc.normalized, _mic.right) * 0.75f
            : 0f;
    }

    // The game's own loudness for this sound: the value the game passed for this play, else the
    // low-pass logic's fetched volume, else the source's volume.
    private static float BaseVolume(UnityEngine.AudioSource src)
    {
        var lowPass = src.GetComponent<AudioLowPassLogic>();
        // The low-pass logic's volume is used only while no volume was recorded from a play.
        if (lowPass != null && lowPass.volumeFetched && !RawVolumes.ContainsKey(src)) return lowPass.Volume;
        return RawVolumes.TryGetValue(src, out var raw) ? raw : src.volume;
    }

    // Unity's volume rolloff, mirrored so the copy follows the original's own curve: logarithmic, linear,
    // or the source's custom rolloff curve.
    internal static float Falloff(UnityEngine.AudioSource src, float dist)
    {
        // Minimum and maximum distances are kept apart so the linear division never hits zero. For
        // example, logarithmic with min 1 at 4 m gives 0.25; linear with min 1 and max 11 at 6 m
        // gives 0.5.
        var minD = Mathf.Max(0.01f, src.minDistance);
        var maxD = Mathf.Max(minD + 0.01f, src.maxDistance);
        switch (src.rolloffMode)
        {
            case AudioRolloffMode.Linear:
                return Mathf.Clamp01(1f - (dist - minD) / (maxD - minD));
            case AudioRolloffMode.Custom:
                var curve = src.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                // The custom curve is read at distance as a fraction of maxDistance, e.g. 5 m of
                // 20 m reads it at 0.25.
                return curve == null ? 1f : Mathf.Clamp01(curve.Evaluate(Mathf.Clamp01(dist / maxD)));
            default: // Logarithmic
                return dist <= minD ? 1f : Mathf.Clamp01(minD / dist);
        }
    }

    // A wall check five times a second: a blocked sound is halved in volume and dulled.
    private static float Occlusion(UnityEngine.AudioSource src, Mirror mirror)
    {
        if (Time.unscaledTime >= mirror.NextOcclusionCheck)
        {
            mirror.NextOcclusionCheck = Time.unscaledTime + 0.2f;
            // Trigger colliders are ignored, so only solid geometry on the default layer blocks
            // the line.
            bool blocked = Physics.Linecast(_mic.position, src.transform.position, OcclusionMask,
                QueryTriggerInteraction.Ignore);
            mirror.Occlusion = blocked ? 0.5f : 1f;
            mirror.Blocked = blocked;
        }
        return mirror.Occlusion;
    }

    // Per copy: a band cut plus the cheap-mic effect (tinny, compressed, gritty). A wall dulls the copy
    // further.
    private static void ApplyMicSound(Mirror mirror)
    {
        bool on = PluginConfig.CamMicEffect.Value && MicEffectAllowed;
        // With the effect off the band is opened to 10 Hz–22 kHz.
        var low = on ? PluginConfig.CamMicLowCut.Value : 10f;
        var high = on ? PluginConfig.CamMicHighCut.Value : 22000f;
        mirror.HighPass.cutoffFrequency = low;
        // A blocked sound's low-pass is capped at 1500 Hz whatever the configured cut.
        mirror.Filter.cutoffFrequency = mirror.Blocked ? Mathf.Min(high, 1500f) : high;
        mirror.Mic.Configure(on, PluginConfig.CamMicTinny.Value, PluginConfig.CamMicCompression.Value,
            PluginConfig.CamMicGrit.Value);
    }

    // Each copy is an AudioSource with two filters and the mic effect; released copies are pooled and
    // reused.
    private static Mirror Acquire(UnityEngine.AudioSource src)
    {
        Mirror mirror;
        // A pooled copy is reused only if its GameObject still exists; otherwise a new one is
        // built.
        if (Pool.Count > 0 && Pool.Peek().Object != null)
        {
            mirror = Pool.Pop();
            mirror.Object.SetActive(true);
        }
        else
        {
            mirror = new Mirror();
            mirror.Object = new GameObject("UCA CartCam Heard Sound");
            mirror.Object.transform.SetParent(_root.transform, false);
            mirror.Source = mirror.Object.AddComponent<AudioSource>();
            mirror.Source.playOnAwake = false;
            mirror.Source.spatialBlend = 0f; // 2D: distance and panning are applied by hand
            mirror.Source.dopplerLevel = 0f;
            mirror.Source.bypassReverbZones = true;
            mirror.Source.reverbZoneMix = 0f;
            mirror.HighPass = mirror.Object.AddComponent<AudioHighPassFilter>();
            mirror.HighPass.highpassResonanceQ = 1.2f;
            mirror.Filter = mirror.Object.AddComponent<AudioLowPassFilter>();
            mirror.Filter.cutoffFrequency = 22000f;
            mirror.Filter.lowpassResonanceQ = 1.2f;
            mirror.Mic = mirror.Object.AddComponent<CartCamMicFilter>();
        }
        // A reused copy still holds the previous sound's state, so priority, wall check, sync and
        // mute state are reset for the new sound.
        mirror.Source.priority = src.priority;
        mirror.NextOcclusionCheck = 0f;
        mirror.Blocked = false;
        mirror.LastSourceSamples = -1;
        mirror.Started = false;
        mirror.Direct = false;
        return mirror;
    }

    private static void Release(UnityEngine.AudioSource src)
    {
        // The cast makes this a plain reference check. A source Unity has already destroyed
        // compares equal to null, and it must still be removed from the dictionaries.
        if ((object)src == null) return;
        if (Tracked.TryGetValue(src, out var mirror) && mirror != null && mirror.Object != null)
        {
            mirror.Source.Stop();
            mirror.Source.clip = null;
            mirror.Object.SetActive(false);
            Pool.Push(mirror);
        }
        Tracked.Remove(src);
        RawVolumes.Remove(src);
    }

    // The first few sounds actually adopted, written out in full: which clip, how long, on which mixer
    // group.
    private static int _copyLogs;

    private static void LogCopyStart(AudioSource src)
    {
        // At most 40 copy logs per session; Stop resets the count.
        if (++_copyLogs > 40) return;
        var clip = src.clip;
        var path = src.name;
        // The parent path stops growing once it passes about 120 characters.
        for (var t = src.transform.parent; t != null && path.Length < 120; t = t.parent) path = t.name + "/" + path;
        if (ModLog.Verbose) UniversalCartHitch.Logger.LogInfo(
            $"CartCam audio diag: copying '{path}' clip '{clip.name}' {clip.length:F2} s " +
            $"loop={src.loop} group={(src.outputAudioMixerGroup != null ? src.outputAudioMixerGroup.name : "none")}");
    }

    // ---------------------------------------------------------------- status

    internal static int HeardCount => _heardCount;

    internal static string Status
    {
        get
        {
            // "audio off" means enabled but not listening right now; "audio disabled" means turned
            // off in the config.
            if (!Listening)
                return PluginConfig.CamAudio.Value ? "audio off" : "audio disabled";
            return $"audio {_heardCount} sound{(_heardCount == 1 ? "" : "s")}";
        }
    }

    internal static void Report(System.Text.StringBuilder report) =>
        report.AppendLine(
            $"    audio monitor: {(Listening ? "listening" : "not listening")} | hearing {_heardCount} | tracked {Tracked.Count} | " +
            $"ignored {Rejected.Count} | peak {_statsPeak} | volume {PluginConfig.CamAudioVolume.Value:F2} | range {PluginConfig.CamAudioRange.Value:F0} m");
}
