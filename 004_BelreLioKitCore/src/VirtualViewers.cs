/*
 * Arrival times are drawn uniformly over the first 60 seconds and sorted. Each bot that arrives
 * emits a team-choice chat and a Member event. After that, every tick draws a Poisson count per
 * event type with mean equal to present bots × per-second rate × dt, and each event is attributed
 * to a random present bot. Gift tiers come from a cumulative table built once from base weights
 * tilted by the spend profile. All draws use the caller's Rng, so a given seed reproduces the
 * stream.
 */
using System;
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>How much the synthetic crowd spends, as a population.</summary>
    public enum SpendProfile { None, Low, Normal, Whale }

    /// <summary>
    /// Synthetic viewers for the simulator. Arrivals come in an initial burst over a minute,
    /// then a trickle of like/chat/follow/share, and gifts follow a tier spread with many
    /// cheap gifts and very few expensive ones. Every emitted event is marked IsTest.
    /// </summary>
    public sealed class VirtualViewers
    {
        /// <summary>
        /// Rates per present bot per second. With 40 bots at dt 1/30, likes get a Poisson mean of
        /// 0.2 per tick.
        /// </summary>
        private const double LikeRate = 0.15;
        private const double ChatRate = 0.02;
        private const double FollowRate = 0.002;
        private const double ShareRate = 0.002;

        // Tier spread (roses 55%, finger hearts 20%, doughnut 12%, hand-hearts 7%,
        // confetti 4%, galaxy 1.5%, universe 0.5%).
        private static readonly double[] BaseTierWeights = { 0.55, 0.20, 0.12, 0.07, 0.04, 0.015, 0.005 };

        // Whales buy vastly more often; low-spenders rarely.
        private static readonly double[] GiftRate = { 0.000, 0.002, 0.006, 0.020 }; // by profile

        private static readonly string[] GiftNames = { "Rose", "Finger Heart", "Doughnut", "Hand Hearts", "Confetti", "Galaxy", "Universe" };
        private static readonly string[] Names = {
            "Minh Anh", "Bảo Ngọc", "Tuấn", "Linh Chi", "Hoàng", "Thảo My", "Quốc Bảo",
            "Hà Vy", "Đức Anh", "Khánh Linh", "Gia Huy", "Ngọc Hân", "Phúc", "Mai Anh", "Trung Kiên", "Yến Nhi",
        };
        private static readonly string[] Chatter = { "hay quá", "cố lên", "haha", "đỉnh", "gg", "❤️", "lên lên", "ủng hộ phe mình" };

        private readonly Rng _rng;
        private readonly SpendProfile _profile;
        private readonly double[] _arrive; // planned arrival times, ascending
        private double _t;
        /// <summary>
        /// Bots are numbered in arrival order, so this index is both the next arrival and the next
        /// bot id.
        /// </summary>
        private int _nextArrival;
        private readonly List<int> _present = new List<int>();
        // Per-match catalogue: bots always carry tiers that exist in the table.
        private readonly TierTable _tiers;
        /// <summary>
        /// Cumulative gift-tier probabilities, indexed by tier minus one.
        /// </summary>
        private readonly double[] _tierCdf = new double[7];

        public VirtualViewers(Rng rng, SpendProfile profile, int audience, TierTable tiers = null)
        {
            _rng = rng ?? throw new ArgumentNullException(nameof(rng));
            _profile = profile;
            _tiers = tiers ?? TierTable.Default;
            // At least one bot exists even when audience is zero or negative.
            _arrive = new double[Math.Max(1, audience)];
            for (int i = 0; i < _arrive.Length; i++) _arrive[i] = _rng.NextDouble() * 60.0;
            Array.Sort(_arrive);

            // Whales buy more expensive gifts: tilt toward the top of the table.
            double tilt = profile == SpendProfile.Whale ? 2.5 : profile == SpendProfile.Low ? 0.5 : 1.0;
            double sum = 0;
            var w = new double[7];
            // Weight i is scaled by tilt^i. For Whale, the top tier's 0.005 becomes about 1.22,
            // more than the rose's 0.55; Low halves the weight at each step up.
            for (int i = 0; i < 7; i++) { w[i] = BaseTierWeights[i] * Math.Pow(tilt, i); sum += w[i]; }
            double acc = 0;
            // Floating-point sums can end just below 1, which is why FillGift starts from tier 7.
            for (int i = 0; i < 7; i++) { acc += w[i] / sum; _tierCdf[i] = acc; }
        }

        public IEnumerable<LiveEvent> Tick(double dt)
        {
            var outp = new List<LiveEvent>();
            _t += dt;

            // Arrivals: enter with a chat presence right away.
            while (_nextArrival < _arrive.Length && _arrive[_nextArrival] <= _t)
            {
                int bot = _nextArrival++;
                _present.Add(bot);
                // "1" and "2" match the default join keywords of a TeamBook built without
                // keywords.
                outp.Add(Make(bot, LiveEventType.Chat, e => e.Comment = _rng.Range(0, 2) == 0 ? "1" : "2"));
                outp.Add(Make(bot, LiveEventType.Member, null));
            }
            // No ambient events are produced before the first arrival.
            if (_present.Count == 0) return outp;

            int n = _present.Count;
            // Ambient events per viewer per second.
            Emit(outp, n * LikeRate * dt, LiveEventType.Like, e => e.LikeCount = _rng.Range(1, 16));
            Emit(outp, n * ChatRate * dt, LiveEventType.Chat, e => e.Comment = Chatter[_rng.Range(0, Chatter.Length)]);
            Emit(outp, n * FollowRate * dt, LiveEventType.Follow, null);
            Emit(outp, n * ShareRate * dt, LiveEventType.Share, null);
            // GiftRate is indexed by profile. None has rate 0, so Poisson returns 0 and no gifts
            // appear.
            Emit(outp, n * GiftRate[(int)_profile] * dt, LiveEventType.Gift, FillGift);
            return outp;
        }

        private void Emit(List<LiveEvent> outp, double lambda, LiveEventType type, Action<LiveEvent> fill)
        {
            int count = Poisson(lambda);
            // Picks a present bot uniformly, so one bot can produce several events in the same
            // tick.
            for (int i = 0; i < count; i++) outp.Add(Make(_present[_rng.Range(0, _present.Count)], type, fill));
        }

        private void FillGift(LiveEvent e)
        {
            double u = _rng.NextDouble();
            int tier = 7;
            for (int i = 0; i < 7; i++) if (u < _tierCdf[i]) { tier = i + 1; break; }
            int tierCount = Math.Min(7, _tiers.Count);
            // The 1-based tier is clamped to the table size, so a three-tier table turns every
            // higher draw into tier 3.
            tier = Math.Min(tier, tierCount); // the table may have fewer tiers than the full catalogue
            e.GiftName = GiftNames[tier - 1];
            e.Diamonds = _tiers.MinOf(tier);
            // Only tier-1 gifts repeat, and only when a second tier exists. The repeat is 1 to 4,
            // capped so repeat × cost stays below the tier-2 minimum. For example, costs 1 and 5
            // allow up to 4, while costs 1 and 3 allow at most 2.
            e.RepeatCount = tier == 1 && tierCount > 1 ? Math.Max(1, Math.Min(_rng.Range(1, 5), (_tiers.MinOf(2) - 1) / Math.Max(1, e.Diamonds))) : 1;
        }

        private LiveEvent Make(int bot, LiveEventType type, Action<LiveEvent> fill)
        {
            // UniqueId and UserId "bot_N" together with IsTest are what ViewerRegistry uses to
            // flag IsBot. Nicknames cycle through the 16-entry list, so bot 16 gets the first name
            // with suffix " 2".
            var e = new LiveEvent
            {
                Seq = -1,
                Type = type,
                IsTest = true,
                UniqueId = "bot_" + bot,
                UserId = "bot_" + bot,
                Nickname = Names[bot % Names.Length] + (bot >= Names.Length ? " " + (bot / Names.Length + 1) : ""),
                AvatarUrl = "",
            };
            fill?.Invoke(e);
            return e;
        }

        /// <summary>Knuth's algorithm for small lambda, a normal approximation for large.</summary>
        private int Poisson(double lambda)
        {
            if (lambda <= 0) return 0;
            if (lambda > 30) // normal approximation keeps pathological dt safe
            {
                // Above a mean of 30, a Box-Muller normal draw with variance lambda is rounded and
                // floored at zero. u1 is kept above zero so Log never sees 0.
                double u1 = Math.Max(1e-12, _rng.NextDouble()), u2 = _rng.NextDouble();
                double g = Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
                return Math.Max(0, (int)Math.Round(lambda + g * Math.Sqrt(lambda)));
            }
            double l = Math.Exp(-lambda), p = 1.0; int k = 0;
            // Multiplies uniforms until the product drops to e^-lambda. For lambda 0.2 the limit
            // is about 0.819, so a first draw below that ends with k = 1 and gives 0 events.
            do { k++; p *= _rng.NextDouble(); } while (p > l);
            return k - 1;
        }
    }
}
