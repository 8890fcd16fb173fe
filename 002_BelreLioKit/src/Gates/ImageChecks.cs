/*
 * Scores screenshot pixel arrays: the fraction of near-magenta pixels, the fraction of near-white
 * pixels, and whether a frame is black. Null or empty input gives ratio 0 but counts as black.
 */
using UnityEngine;

namespace BelreLio.Kit.Gates
{
    // Bug-class detectors over Color32[] screenshots. Every check is a pure function of the pixels.
    public static class ImageChecks
    {
        public const double MaxMagenta = 0.001;   // allowed fraction of magenta pixels
        public const double MaxWhite = 0.35;      // allowed fraction of white pixels

        public static double MagentaRatio(Color32[] px)
        {
            if (px == null || px.Length == 0) return 0;
            var n = 0;
            // Near-magenta means red and blue above 230 with green below 40.
            foreach (var c in px) if (c.r > 230 && c.b > 230 && c.g < 40) n++;
            return n / (double)px.Length;
        }

        public static double WhiteRatio(Color32[] px)
        {
            if (px == null || px.Length == 0) return 0;
            var n = 0;
            foreach (var c in px) if (c.r >= 250 && c.g >= 250 && c.b >= 250) n++;
            return n / (double)px.Length;
        }

        // Black is judged on mean luma plus at least 98% of pixels below the dark ceiling.
        public static bool IsBlack(Color32[] px)
        {
            if (px == null || px.Length == 0) return true;
            long sum = 0; var dark = 0;
            foreach (var c in px)
            {
                // The weights sum to 256, so the shift divides by 256 and pure white maps to 255.
                var l = (c.r * 54 + c.g * 183 + c.b * 19) >> 8;   // ≈Rec.709 luma
                sum += l;
                if (l < 8) dark++;
            }
            // Mean luma must be under 5.1: with 97 black and 3 white pixels out of 100, the mean
            // is 7.65, so the frame is not black.
            return sum / (double)px.Length < 0.02 * 255 && dark >= px.Length * 0.98;
        }
    }
}
