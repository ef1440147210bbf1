using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    // The microphone's faint continuous hiss: band-limited xorshift noise at the set level,
    // the same sample on every channel. At level 0 (or below) the output is silenced.
    internal sealed class CartCamMicHiss : MonoBehaviour
    {
        private volatile float _level;
        /// <summary>
        /// The seed must not be 0, because xorshift would then stay at 0 forever.
        /// </summary>
        private uint _seed = 22222u;             // xorshift32 state
        private float _lp, _lp2;                 // the hiss's own two one-pole low-pass states

        internal void SetLevel(float level) { _level = level; }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            var level = _level;
            if (level <= 0f)
            {
                // Clearing replaces whatever audio reached this filter with silence.
                System.Array.Clear(data, 0, data.Length);
                return;
            }

            for (var i = 0; i < data.Length; i += channels)
            {
                _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5;
                // The 32-bit state is mapped onto -1..1.
                var raw = (_seed / 4294967296.0f) * 2f - 1f;

                _lp += 0.35f * (raw - _lp);
                _lp2 += 0.04f * (_lp - _lp2);
                // The difference of the fast and slow low-passes removes both the highest and the
                // lowest frequencies.
                var sample = (_lp - _lp2) * level;

                for (var c = 0; c < channels; c++) { data[i + c] = sample; }
            }
        }
    }
}
