// Stand-in for UnityEngine's AudioClip (real sample data) and AudioSettings.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A clip of lengthSamples frames per channel, all zero.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            }
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Reads interleaved samples starting at frame offsetSamples, wrapping round the clip.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        /// <summary>Writes interleaved samples starting at frame offsetSamples, wrapping round the clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data.Length == 0) return false;
            int start = (offsetSamples % samples) * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }
}
