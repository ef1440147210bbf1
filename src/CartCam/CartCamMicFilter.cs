using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    // The microphone's own sound shaping:
    //
    // 1) A peaking EQ at 1800 Hz with a gain of TinnyDb (0 = off).
    //
    // 2) A compressor: an envelope follower watches the peak across channels (~4 ms attack,
    //    ~150 ms release) and rides the gain down above a threshold of about -18 dBFS. Its
    //    ratio and its makeup gain both grow with Compression (0 = no gain riding).
    //
    // 3) A soft tanh saturation whose drive grows with Grit (0 = off).
    //
    // The output is clamped to -1..1.
    internal sealed class CartCamMicFilter : MonoBehaviour
    {
        // Biquad coefficients (RBJ peaking EQ, normalized by a0)
        private float _b0 = 1f, _b1, _b2, _a1, _a2;
        /// <summary>
        /// The state arrays hold 8 channels, which is why OnAudioFilterRead returns early for more.
        /// </summary>
        private readonly float[] _x1 = new float[8], _x2 = new float[8];
        private readonly float[] _y1 = new float[8], _y2 = new float[8];
        private int _sampleRate = 48000;
        /// <summary>
        /// NaN never compares as approximately equal, so the first Configure always computes the
        /// coefficients.
        /// </summary>
        private float _appliedTinny = float.NaN;

        // Compressor state
        private float _envelope;              // smoothed peak, linear

        /// <summary>
        /// These fields are written from the main thread and read on the audio thread.
        /// </summary>
        private volatile float _tinnyDb = 4f;
        private volatile float _compression = 0.5f;
        private volatile float _grit = 0.3f;
        private volatile bool _enabled = true;

        private void Awake()
        {
            _sampleRate = AudioSettings.outputSampleRate;
        }

        internal void Configure(bool enabled, float tinnyDb, float compression, float grit)
        {
            _enabled = enabled;
            _compression = Mathf.Clamp01(compression);
            _grit = Mathf.Clamp01(grit);
            // The coefficients use the sample rate at the time of this call and are recomputed
            // only when TinnyDb changes.
            if (!Mathf.Approximately(tinnyDb, _appliedTinny))
            {
                _appliedTinny = tinnyDb;
                SetPeak(1800f, 1.1f, tinnyDb);
            }
            _tinnyDb = tinnyDb;
        }

        private void SetPeak(float freq, float q, float gainDb)
        {
            // Dividing by 40 gives the square root of the linear gain. For example, 4 dB gives A ≈
            // 1.122 and a peak gain of about 1.585 at 1800 Hz.
            var amplitude = Mathf.Pow(10f, gainDb / 40f);
            // The 8000 floor keeps w below pi. At 8000 Hz, w ≈ 1.41 rad.
            var w = 2f * Mathf.PI * freq / Mathf.Max(8000, _sampleRate);
            var alpha = Mathf.Sin(w) / (2f * q);
            var cos = Mathf.Cos(w);
            var a0 = 1f + alpha / amplitude;
            _b0 = (1f + alpha * amplitude) / a0;
            _b1 = -2f * cos / a0;
            _b2 = (1f - alpha * amplitude) / a0;
            _a1 = -2f * cos / a0;
            _a2 = (1f - alpha / amplitude) / a0;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // In these cases the audio passes through untouched.
            if (!_enabled || channels <= 0 || channels > 8) { return; }

            var compression = _compression;
            var grit = _grit;
            var doEq = Mathf.Abs(_tinnyDb) > 0.01f;

            // Compressor: ratio and makeup gain grow with the compression setting
            var ratio = 1f + 3f * compression;
            // 20·log10(0.125) ≈ -18.06 dBFS.
            const float threshold = 0.125f;                         // about -18 dBFS
            // At 48000 Hz, attack ≈ 1 - e^(-1/192) ≈ 0.0052 per frame.
            var attack = 1f - Mathf.Exp(-1f / (0.004f * _sampleRate));
            var release = 1f - Mathf.Exp(-1f / (0.15f * _sampleRate));
            var makeup = 1f + 0.8f * compression;
            var drive = 1f + 3f * grit;
            var invDrive = 1f / drive;

            for (var i = 0; i < data.Length; i += channels)
            {
                var framePeak = 0f;
                for (var c = 0; c < channels; c++)
                {
                    var x = data[i + c];
                    if (doEq)
                    {
                        var y = _b0 * x + _b1 * _x1[c] + _b2 * _x2[c] - _a1 * _y1[c] - _a2 * _y2[c];
                        _x2[c] = _x1[c]; _x1[c] = x;
                        _y2[c] = _y1[c]; _y1[c] = y;
                        x = y;
                    }
                    data[i + c] = x;
                    var a = x >= 0f ? x : -x;
                    if (a > framePeak) { framePeak = a; }
                }

                // Envelope follower (shared across channels keeps the stereo image steady)
                _envelope += (framePeak > _envelope ? attack : release) * (framePeak - _envelope);

                // Gain reduction above the threshold only, then the makeup gain.
                var gain = 1f;
                if (compression > 0f && _envelope > threshold)
                {
                    // For example, envelope 0.5 at compression 1 (ratio 4) gives 4^-0.75 ≈ 0.354,
                    // and after the 1.8 makeup about 0.64.
                    gain = Mathf.Pow(_envelope / threshold, 1f / ratio - 1f);
                }
                gain *= makeup;

                for (var c = 0; c < channels; c++)
                {
                    var z = data[i + c] * gain;
                    // Quiet samples pass almost unchanged, since tanh(z·d)/d ≈ z. The output can
                    // never exceed 1/drive, which is 0.25 at grit 1.
                    if (grit > 0f)
                    {
                        // Soft saturation, scaled back down by the drive.
                        z = Tanh(z * drive) * invDrive;
                    }
                    data[i + c] = Mathf.Clamp(z, -1f, 1f);
                }
            }

            // A poisoned filter state (NaN/Inf in the EQ's feedback taps) would silence the
            // mic for good - reset it.
            if (float.IsNaN(_y1[0]) || float.IsInfinity(_y1[0]))
            {
                // Only channel 0's feedback tap is checked, but every channel's state is cleared.
                System.Array.Clear(_x1, 0, 8);
                System.Array.Clear(_x2, 0, 8);
                System.Array.Clear(_y1, 0, 8);
                System.Array.Clear(_y2, 0, 8);
                _envelope = 0f;
            }
        }

        // tanh, taken as +-1 past |x| = 4
        private static float Tanh(float x)
        {
            // tanh(4) ≈ 0.9993, so the cut-off is nearly seamless, and Exp never overflows.
            if (x > 4f) { return 1f; }
            if (x < -4f) { return -1f; }
            var e = Mathf.Exp(2f * x);
            return (e - 1f) / (e + 1f);
        }
    }
}
