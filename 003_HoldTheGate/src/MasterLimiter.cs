/*
 * Caps the final mixed audio by scaling each interleaved frame so its loudest channel never
 * exceeds Ceiling, with a gain that drops at once and recovers linearly.
 */
using UnityEngine;

namespace HoldTheGate
{
    /// <summary>A brick-wall peak limiter on the AudioListener, the last stage of the final output:
    /// no sample leaves the game louder than <see cref="Ceiling"/> (~-1 dBFS). Peaks are brought
    /// straight down onto the ceiling - nothing gets through hotter - and the gain recovers
    /// gradually over quiet audio, so the mix is never pumped the way a DAW compressor pumps.</summary>
    public sealed class MasterLimiter : MonoBehaviour
    {
        public const float Ceiling = 0.89f;          // -1 dBFS: nothing leaves the game hotter

        /// <summary>Gain recovery per sample (~150 ms full release at 44.1 kHz): slow enough that a
        /// transient's gain dip isn't heard as a tick.</summary>
        private const float ReleasePerSample = 1f / 6615f;

        private float _gain = 1f;

        private void OnAudioFilterRead(float[] data, int channels) => Process(data, channels, ref _gain);

        /// <summary>Limit interleaved samples in place; gain state flows across buffer boundaries so
        /// a release is never re-armed by a boundary.</summary>
        public static void Process(float[] data, int channels, ref float gain)
        {
            if (channels < 1) channels = 1;
            // The loop steps one frame at a time, and all channels of a frame share one gain so
            // the stereo balance holds. Trailing samples short of a whole frame are left unscaled.
            for (int i = 0; i + channels <= data.Length; i += channels)
            {
                float peak = 0f;
                for (int c = 0; c < channels; c++) peak = Mathf.Max(peak, Mathf.Abs(data[i + c]));
                float target = peak > Ceiling ? Ceiling / peak : 1f;
                // Example: a frame peaking at 1.78 targets 0.5, and the gain drops there at once.
                // It then climbs 1/6615 per frame, taking about 3308 frames (75 ms at 44.1 kHz) to
                // reach 1 again.
                gain = Mathf.Min(target, gain + ReleasePerSample);
                for (int c = 0; c < channels; c++) data[i + c] *= gain;
            }
        }
    }
}
