/*
 * Maps a gift's total diamonds to a tier number using strictly increasing minimum thresholds. The
 * default table has seven tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreLio.Kit.Core
{
    // 1..tierCount.
    public sealed class TierTable
    {
        public static readonly TierTable Default = new TierTable(new[] { 1, 5, 10, 30, 99, 299, 999 });

        private readonly int[] _min;

        // Increasing positive totals; tier 1 covers totalDiamonds=1, the floor.
        public TierTable(IReadOnlyList<int> minDiamonds)
        {
            if (minDiamonds == null || minDiamonds.Count == 0) throw new ArgumentException("at least one tier");
            for (var i = 1; i < minDiamonds.Count; i++)
                if (minDiamonds[i] <= minDiamonds[i - 1]) throw new ArgumentException("thresholds must increase");
            _min = minDiamonds.ToArray();
        }

        public int Count => _min.Length;
        /// <summary>
        /// Tiers are 1-based. A tier outside 1..Count indexes past the array and throws.
        /// </summary>
        public int MinOf(int tier) => _min[tier - 1];

        public int TierOf(int totalDiamonds)
        {
            // Returns the highest tier whose minimum is met, or 0 below the first one. Example
            // with the default table: 45 meets 30 but not 99, so tier 4.
            var t = 0;
            for (var i = 0; i < _min.Length; i++)
                if (totalDiamonds >= _min[i]) t = i + 1;
            return t;
        }
    }
}
