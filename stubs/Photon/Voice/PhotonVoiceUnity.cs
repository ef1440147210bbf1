// Stand-in for Photon.Voice.Unity's Recorder, Speaker and UnityAudioOut (the speaker output that plays decoded voice frames).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
    }

    public class Speaker : MonoBehaviour
    {
    }

    /// <summary>Plays a voice stream through an AudioSource on a streaming clip named "UnityAudioOut".</summary>
    public class UnityAudioOut
    {
        private readonly AudioSource source;

        public UnityAudioOut(AudioSource audioSource)
        {
            source = audioSource;
        }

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

        /// <summary>Receives one decoded frame; nothing is played, since audio output is not simulated.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Push(float[] _frame)
        {
        }
    }
}
