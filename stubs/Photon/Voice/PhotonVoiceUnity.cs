// Stand-in for Photon.Voice.Unity's Recorder (the microphone: a tone while speaking, sent as frames to its
// target players over Loopback), Speaker (a remote player's voice output) and UnityAudioOut (plays decoded frames).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        private const int Frequency = 24000;

        /// <summary>The actors this voice is sent to.</summary>
        public int[] TargetPlayers = new int[0];
        private float _speaking;
        private double _phase;

        public bool IsCurrentlyTransmitting => _speaking > 0f;

        /// <summary>The microphone hears the player speak (a 440 Hz tone) for the given seconds.</summary>
        public void Speak(float seconds) => _speaking = seconds;

        private void Update()
        {
            if (_speaking <= 0f)
            {
                return;
            }
            _speaking -= Time.deltaTime;
            var frame = new float[Mathf.RoundToInt(Frequency * Time.deltaTime)];
            for (int i = 0; i < frame.Length; i++, _phase += 440.0 / Frequency)
            {
                frame[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * (float)(_phase % 1.0));
            }
            if (PhotonNetwork.InRoom && TargetPlayers.Length > 0)
            {
                Loopback.Voice(TargetPlayers, Frequency, 1, frame);
            }
        }
    }

    public class Speaker : MonoBehaviour
    {
        private static readonly List<Speaker> All = new List<Speaker>();
        private UnityAudioOut _output;
        private float _lastFrame = float.MinValue;

        /// <summary>A stream's frames arrived within the last 0.2 s.</summary>
        public bool IsPlaying => Time.unscaledTime - _lastFrame < 0.2f;

        private void Awake() => All.Add(this);

        private void OnDestroy() => All.Remove(this);

        /// <summary>A remote voice's frame: the sender's speaker output starts on its first frame, then plays each.</summary>
        internal static void Receive(int actor, int frequency, int channels, float[] frame)
        {
            var speaker = All.Find(s => s.GetComponent<PhotonView>().OwnerActorNr == actor);
            if (speaker == null)
            {
                return;
            }
            if (speaker._output == null)
            {
                speaker._output = new UnityAudioOut { source = speaker.GetComponent<AudioSource>() };
                speaker._output.Start(frequency, channels, frame.Length / channels);
            }
            speaker._output.Push(frame);
            speaker._lastFrame = Time.unscaledTime;
        }
    }

    /// <summary>Plays a voice stream through an AudioSource on a streaming clip named "UnityAudioOut".</summary>
    public class UnityAudioOut
    {
        internal AudioSource source;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(int _frequency, int _channels, int _frameSamples)
        {
            source.clip = AudioClip.Create("UnityAudioOut", _frequency, _channels, _frequency, false);
            source.Play();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            source.Stop();
        }

        /// <summary>Receives one decoded frame (the plug-in copies it from here); the speaker's own clip stays silent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Push(float[] _frame)
        {
        }
    }
}
