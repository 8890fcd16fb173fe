/*
 * Runs a balance gate over simulated matches and reports named pass/fail checks plus HTML tables.
 * PlayGate.Run simulates Options.Matches matches for each of the four spend profiles, each with
 * its own seed. From the summaries it builds four checks: the Normal median duration, the share of
 * Normal matches with no lead change, no-gift matches still running at the hard stop, and mean
 * impact rising with tier. Only checks marked Machine decide GateResult.Passed, so a result with
 * no machine checks passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BelreLio.Kit.Core;

/// <summary>One row of a gate report — pass/fail per assertion, not log-only.</summary>
public sealed class GateCheck
{
    public string Name = "";
    public bool Pass;
    public bool Machine = true; // false = reported but not part of the pass/fail (e.g. dev-only)
    public string Detail = "";

    public GateCheck()
    {
    }

    public GateCheck(string name, bool pass, string detail, bool machine = true)
    {
        Name = name;
        Pass = pass;
        Detail = detail ?? "";
        Machine = machine;
    }
}

public sealed class GateResult
{
    public string Gate = "";     // which gate produced this: "play", "viewer3d-pilot", ...
    public string Part = "";     // which part of it: "simulation", "rendering", a variant key, ...
    public List<GateCheck> Checks = [];
    public List<string> Shots = [];  // deterministic render frames (rendering part only)
    public List<string> Tables = []; // HTML tables on their own — Results shows them differently
    public List<string> Notes = [];  // free text: thresholds, sample counts

    public GateCheck Add(string name, bool pass, string detail, bool machine = true)
    {
        var c = new GateCheck { Name = name, Pass = pass, Detail = detail ?? "", Machine = machine };
        Checks.Add(c);
        return c;
    }

    public bool Passed => Checks.Where(c => c.Machine).All(c => c.Pass);
}

/// <summary>
/// The first of the kit's own gates: a headless simulation over a rule pack, four
/// <see cref="SpendProfile"/>s, a fixed seed, and automatic assertions over the resulting
/// <see cref="MatchSummary"/>s (duration, lead changes, tier impact).
///
/// Renderer-free on purpose: <see cref="MatchSimulator"/> only ticks the engine
/// and the rules.
/// </summary>
public static class PlayGate
{
    public sealed class Options
    {
        public int Matches = 200;
        public uint Seed = 20261108;
        public double RoundSeconds = 180;
        public double Dt = 0.1;
        public int Audience = 40;
        /// <summary>
        /// Run reads this field and clamps it to 0–1 before comparing.
        /// </summary>
        public double MaxNoLeadChange = PlayGate.MaxNoLeadChange; // fraction of Normal matches allowed to have had none
        public IReadOnlyDictionary<string, object>? Settings;
        public GameConfig? Config; // null = {MinDiamonds=1, ActionId="gift"}, see DefaultConfig
    }

    public static readonly SpendProfile[] Profiles = [SpendProfile.None, SpendProfile.Low, SpendProfile.Normal, SpendProfile.Whale];

    public const double DurationTolerance = 0.4;
    public const double MaxNoLeadChange = 0.15;

    public static GameConfig DefaultConfig()
    {
        var c = new GameConfig();
        c.Events.Add(new EventRow { Trigger = "gift", MinDiamonds = 1, ActionId = "gift" });
        return c;
    }

    /// <param name="make">a fresh rule pack per match, so matches stay independent.</param>
    public static GateResult Run(Func<IMatchRules> make, Options o)
    {
        var result = new GateResult { Gate = "play", Part = "simulation" };
        var cfg = o.Config ?? DefaultConfig();
        // This is the simulator's cutoff: three round lengths, but never under 60 s. RoundSeconds
        // 180 gives 540 s, and RoundSeconds 10 gives 60 s.
        var hardStop = Math.Max(60.0, o.RoundSeconds * 3.0);
        var by = new Dictionary<SpendProfile, IReadOnlyList<MatchSummary>>();
        // Each profile's seed is Seed plus the profile's numeric value times 1000, so the profiles
        // get different seeds that stay fixed for a given Options.Seed.
        foreach (var p in Profiles)
        {
            by[p] = MatchSimulator.Run(make, cfg, o.Matches, o.Seed + (uint)p * 1000, p, o.Dt, hardStop, o.Audience, o.Settings);
        }
        var normal = by[SpendProfile.Normal];

        // Normal spend: the median match length must sit within roundSeconds ±40%.
        var median = Median(normal.Select(m => m.Duration));
        // With RoundSeconds 180 the allowed band is 108–252 s.
        var lo = o.RoundSeconds * (1 - DurationTolerance);
        var hi = o.RoundSeconds * (1 + DurationTolerance);
        result.Add("Normal median length within roundSeconds ±40%",
            median >= lo && median <= hi,
            $"median {median:0}s, allowed {lo:0}–{hi:0}s (roundSeconds {o.RoundSeconds:0})");

        // This is the share of Normal matches whose HadComeback is false. An empty list counts as
        // 1.0, so the check then fails unless the cap is 1.
        var comebackRate = normal.Count == 0 ? 1.0 : normal.Count(m => !m.HadComeback) / (double)normal.Count;
        var cap = Math.Max(0, Math.Min(1, o.MaxNoLeadChange));
        result.Add("Lead changes in Normal matches", comebackRate <= cap,
            $"{comebackRate:P0} of Normal matches never changed leader (max {cap:P0})");

        // The detail text divides by o.Matches, the count requested from the simulator.
        var noSpendTimeouts = by[SpendProfile.None].Count(m => m.TimedOut);
        result.Add("Matches without gifts end", noSpendTimeouts == 0,
            $"{noSpendTimeouts} of {o.Matches} no-gift matches still running at {hardStop:0}s");

        // Impact is pooled across all four profiles.
        var impact = MeanImpact(by.Values.SelectMany(x => x));
        var regressions = new List<string>();
        var tiers = impact.Keys.OrderBy(t => t).ToList();
        // Each tier is compared only with the next lower tier present. Impacts T1 5, T2 8 and T3 7
        // give one regression, "T3 7 < T2 8"; equal values pass.
        for (var i = 1; i < tiers.Count; i++)
        {
            if (impact[tiers[i]] < impact[tiers[i - 1]])
            {
                regressions.Add($"T{tiers[i]} {impact[tiers[i]]:0.#} < T{tiers[i - 1]} {impact[tiers[i - 1]]:0.#}");
            }
        }
        // The check also fails when no tier reported any impact.
        result.Add("Higher tiers hit harder", tiers.Count > 0 && regressions.Count == 0,
            tiers.Count == 0 ? "the rules report no ImpactByTier (fill MatchSummary.ImpactByTier)"
            : regressions.Count == 0 ? string.Join(", ", tiers.Select(t => $"T{t} {impact[t]:0.#}"))
            : string.Join("; ", regressions));

        result.Tables.Add(Table(by, o.RoundSeconds));
        result.Tables.Add(TierTable(by.Values.SelectMany(x => x), impact));
        return result;
    }

    public static double Median(IEnumerable<double> xs)
    {
        var a = xs.OrderBy(x => x).ToArray();
        if (a.Length == 0)
        {
            return 0;
        }

        // An odd count takes the middle value, and an even count averages the two middle values:
        // {10, 20, 40, 50} gives 30. Empty input gives 0, which fails the duration check for any
        // positive RoundSeconds.
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[(a.Length / 2) - 1] + a[a.Length / 2]) / 2.0;
    }

    /// <summary>Mean specific impact per tier — impact per hit, so a tier's deliberate rarity in the draw does not sink it.</summary>
    public static Dictionary<int, double> MeanImpact(IEnumerable<MatchSummary> ms)
    {
        var sum = new Dictionary<int, double>();
        var count = new Dictionary<int, int>();
        foreach (var m in ms)
        {
            foreach (var kv in m.ImpactByTier)
            {
                // Each match's impact for a tier is weighted by that match's hits on the tier, at
                // least 1. Match A with T2 impact 10 over 3 hits and match B with T2 impact 4 over
                // 1 hit give (30 + 4) / 4 = 8.5.
                var n = m.HitsByTier.TryGetValue(kv.Key, out var h) ? Math.Max(1, h) : 1;
                sum[kv.Key] = (sum.TryGetValue(kv.Key, out var s) ? s : 0) + (kv.Value * n);
                count[kv.Key] = (count.TryGetValue(kv.Key, out var c) ? c : 0) + n;
            }
        }
        // Every count is at least 1 per contributing match, so the division never divides by zero.
        return sum.ToDictionary(kv => kv.Key, kv => kv.Value / count[kv.Key]);
    }

    static string Table(Dictionary<SpendProfile, IReadOnlyList<MatchSummary>> by, double round)
    {
        var inv = CultureInfo.InvariantCulture;
        // Bin edges are multiples of the round length, and the last bin catches everything above
        // twice the round.
        var bins = new[] { 0.2, 0.4, 0.6, 0.8, 1.0, 1.2, 1.4, 2.0, double.MaxValue };
        var sb = new StringBuilder("<table><tr><th>Profile</th><th>Median</th><th>Team 1</th><th>Team 2</th><th>Draw</th><th>No lead change</th><th>Timed out</th>");
        var lo = 0.0;
        // The last header shows ">" and the previous edge, e.g. ">360s" for a 180 s round.
        foreach (var b in bins) { sb.Append("<th>").Append(b == double.MaxValue ? $"&gt;{lo * round:0}s" : $"≤{b * round:0}s").Append("</th>"); lo = b; }
        sb.Append("</tr>");
        foreach (var kv in by)
        {
            var ms = kv.Value;
            // This guards the percentage against division by zero. An empty profile still prints a
            // median of 0.
            var n = Math.Max(1, ms.Count);
            sb.Append("<tr><td>").Append(kv.Key).Append("</td>")
                .Append("<td>").Append(Median(ms.Select(m => m.Duration)).ToString("0", inv)).Append("s</td>")
                .Append("<td>").Append(ms.Count(m => m.Winner == 1)).Append("</td>")
                .Append("<td>").Append(ms.Count(m => m.Winner == 2)).Append("</td>")
                .Append("<td>").Append(ms.Count(m => m.Winner == 0)).Append("</td>")
                .Append("<td>").Append((ms.Count(m => !m.HadComeback) / (double)n).ToString("P0", inv)).Append("</td>")
                .Append("<td>").Append(ms.Count(m => m.TimedOut)).Append("</td>");
            var a = 0.0;
            foreach (var b in bins)
            {
                var cut = a * round;
                var cap = b == double.MaxValue ? double.MaxValue : b * round;
                // Buckets are half-open (cut, cap]: a duration equal to an edge goes to the lower
                // bucket, and a duration of exactly 0 lands in no bucket.
                sb.Append("<td>").Append(ms.Count(m => m.Duration > cut && m.Duration <= cap)).Append("</td>");
                a = b;
            }
            sb.Append("</tr>");
        }
        return sb.Append("</table>").ToString();
    }

    static string TierTable(IEnumerable<MatchSummary> all, Dictionary<int, double> impact)
    {
        var tiers = new Dictionary<int, long>();
        foreach (var m in all)
        {
            foreach (var kv in m.HitsByTier)
            {
                tiers[kv.Key] = (tiers.TryGetValue(kv.Key, out var c) ? c : 0) + kv.Value;
            }
        }

        var sb = new StringBuilder("<table><tr><th>Tier</th><th>Hits (all profiles)</th><th>Mean impact</th></tr>");
        // The union lists tiers with hits but no impact, shown as "–", and tiers with impact but
        // no hits, shown as 0.
        foreach (var t in tiers.Keys.Union(impact.Keys).OrderBy(x => x))
        {
            sb.Append("<tr><td>T").Append(t).Append("</td><td>").Append(tiers.TryGetValue(t, out var c) ? c : 0)
              .Append("</td><td>").Append(impact.TryGetValue(t, out var v) ? v.ToString("0.#", CultureInfo.InvariantCulture) : "–")
              .Append("</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }
}
