// Stand-in for UnityEngine's AudioSource, AudioListener and audio filters (the built-in filters hold settings
// only; the play cursor advances with game time; each frame a playing source's clip goes through the
// OnAudioFilterRead of its object's components, nothing is heard).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool playOnAwake = true;
        public bool loop;
        public bool mute;
        public bool bypassReverbZones;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float panStereo;
        public float dopplerLevel = 1f;
        public float reverbZoneMix = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;

        private static readonly Dictionary<Type, MethodInfo> Filters = new Dictionary<Type, MethodInfo>();
        private float[] _output = new float[0];
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private bool _playing;
        private float _startTime;
        private int _startSample;

        public bool isPlaying
        {
            get
            {
                Advance();
                return _playing;
            }
        }

        /// <summary>The play cursor in frames: where Play started plus game time elapsed times pitch.</summary>
        public int timeSamples
        {
            get
            {
                Advance();
                return _playing ? Cursor() : _startSample;
            }
            set
            {
                _startSample = clip != null ? Mathf.Clamp(value, 0, Mathf.Max(0, clip.samples - 1)) : 0;
                _startTime = Time.time;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            if (!_playing) _startTime = Time.time;
            else
            {
                _startSample = 0;
                _startTime = Time.time;
            }
            _playing = true;
        }

        public void Stop()
        {
            _playing = false;
            _startSample = 0;
        }

        /// <summary>The last samples of one channel that this source put out (after its filters and volume).</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            int frames = _output.Length / 2;
            for (int i = 0; i < samples.Length; i++)
            {
                int frame = frames - samples.Length + i;
                samples[i] = frame >= 0 && isPlaying && !mute ? _output[frame * 2 + channel] * volume : 0f;
            }
        }

        /// <summary>
        /// The engine's audio for one frame, in stereo at the output rate: each playing source's clip from its
        /// cursor goes through OnAudioFilterRead(data, channels) of its object's components, in their order.
        /// </summary>
        internal static void Mix(float seconds)
        {
            int frames = (int)(AudioSettings.outputSampleRate * seconds);
            foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (!source.isActiveAndEnabled || !source.isPlaying)
                {
                    continue;
                }
                var clip = source.clip;
                var read = new float[(int)(frames * (long)clip.frequency / AudioSettings.outputSampleRate + 1) * clip.channels];
                clip.GetData(read, source.timeSamples);
                var data = new float[frames * 2];
                for (int i = 0; i < frames; i++)
                {
                    // Pitch is ignored when reading the clip here: it only moves the cursor
                    // between mixes, unlike Unity, where pitch also changes how fast the heard
                    // audio runs.
                    int at = (int)(i * (long)clip.frequency / AudioSettings.outputSampleRate) * clip.channels;
                    data[i * 2] = read[at];
                    data[i * 2 + 1] = read[at + clip.channels - 1];
                }
                foreach (var component in source.GetComponents<Behaviour>())
                {
                    if (!Filters.TryGetValue(component.GetType(), out var filter))
                    {
                        Filters[component.GetType()] = filter = component.GetType().GetMethod("OnAudioFilterRead",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float[]), typeof(int) }, null);
                    }
                    if (filter != null && component.enabled)
                    {
                        // Filters always get two channels here, whereas Unity passes the channel
                        // count of its output, which follows the speaker mode.
                        filter.Invoke(component, new object[] { data, 2 });
                    }
                }
                source._output = data;
            }
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            if (!_curves.TryGetValue(type, out var curve))
            {
                curve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                _curves[type] = curve;
            }
            return curve;
        }

        /// <summary>
        /// The cursor follows Time.time, so a time scale of zero halts playback here, unlike Unity,
        /// where audio keeps playing whatever Time.timeScale is.
        /// </summary>
        private int Cursor() => _startSample + (int)((Time.time - _startTime) * pitch * clip.frequency);

        // A clip that has run out stops a one-shot source and wraps a looping one.
        private void Advance()
        {
            if (!_playing) return;
            if (clip == null)
            {
                _playing = false;
                return;
            }
            int cursor = Cursor();
            if (cursor < clip.samples && cursor >= 0) return;
            if (loop)
            {
                _startSample = ((cursor % clip.samples) + clip.samples) % clip.samples;
                _startTime = Time.time;
            }
            else
            {
                _playing = false;
                _startSample = 0;
            }
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float highpassResonanceQ = 1f;
    }

    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>Stand-in for UnityEngine's AnimationCurve: keys joined by straight lines.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? new Keyframe[0];
        }

        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return b.time > a.time ? Mathf.Lerp(a.value, b.value, (t - a.time) / (b.time - a.time)) : b.value;
                }
            }
            return keys[keys.Length - 1].value;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
