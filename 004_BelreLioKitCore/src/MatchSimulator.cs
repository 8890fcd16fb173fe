/*
 * Runs a batch of independent simulated matches. Each match gets its own Rng derived from the seed
 * and match index, freshly made rules, a viewer registry, a two-team book and a synthetic crowd.
 * Fixed dt steps feed crowd events through registration, keyword joining, action matching and the
 * rules. This repeats until Step returns false or maxSeconds is reached. Each match yields one
 * summary with its duration and timeout flag filled in by the simulator.
 */
using System;
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// Per-match balance statistics reported by a mode (for the simulator only).
    /// <c>Winner</c> is team index, 0 = draw/timeout where the mode can't tell.
    /// </summary>
    public sealed class MatchSummary
    {
        public int Winner;
        public double Duration;
        /// <summary>Biggest lead change of the match.</summary>
        public double MaxLeadSwing;
        /// <summary>True when the match ended having been behind at some point (came-from-behind finish).</summary>
        public bool HadComeback;
        public Dictionary<int, int> HitsByTier = new Dictionary<int, int>();
        public Dictionary<int, double> ImpactByTier = new Dictionary<int, double>();
        public bool TimedOut;
    }

    public static class MatchSimulator
    {
        /// <param name="settings">Mode setting values for the batch — the only
        /// way to simulate a knob that doesn't live on GameConfig itself.</param>
        public static IReadOnlyList<MatchSummary> Run(Func<IMatchRules> make, GameConfig cfg,
            int matches, uint seed, SpendProfile p,
            double dt = 1d / 30, double maxSeconds = 3600, int audience = 40,
            IReadOnlyDictionary<string, object> settings = null)
        {
            var summaries = new List<MatchSummary>(matches);
            settings = settings ?? new Dictionary<string, object>();
            for (int m = 0; m < matches; m++)
            {
                // The seed is mixed with the match index in wrapping uint arithmetic, so the same
                // seed and index replay the same match. For example, seed 0 and match 0 give seed
                // 1.
                var rng = new Rng(seed * 2654435761u + (uint)(m * 7919) + 1);
                IMatchRules rules = make();
                rules.Reset(rng, settings);
                var reg = new ViewerRegistry();
                // Null keywords give teams the join words "1" and "2", which are what arriving
                // bots type.
                var book = new TeamBook(2, null, rng);
                var crowd = new VirtualViewers(rng, p, audience);
                double t = 0;
                bool running = true;
                // The epsilon stops rounding in the summed dt from adding a step past the limit.
                // At dt 1/30 and 3600 seconds the loop runs about 108000 steps.
                while (running && t < maxSeconds - 1e-9)
                {
                    t += dt;
                    foreach (LiveEvent e in crowd.Tick(dt))
                    {
                        Viewer v = reg.Touch(e);
                        if (e.Type == LiveEventType.Chat) book.TryJoinByComment(v, e.Comment);
                        List<ActionHit> hits = ActionMatcher.Match(cfg, e);
                        // A viewer is auto-balanced onto a team on any action hit or any non-chat
                        // event. A viewer who already has a team keeps it, because Ensure returns
                        // the existing one. Plain chat that matched nothing leaves them
                        // unassigned.
                        if (hits.Count > 0 || e.Type != LiveEventType.Chat || v.Team != 0) book.Ensure(v);
                        foreach (ActionHit h in hits) rules.OnHit(h, v);
                        // Gifts reach the rules only through OnHit; every other event type also
                        // goes to OnFree.
                        if (e.Type != LiveEventType.Gift) rules.OnFree(e, v);
                    }
                    running = rules.Step(dt);
                }
                MatchSummary s = rules.Summary() ?? new MatchSummary();
                s.Duration = t;
                // True when time ran out while Step still wanted to continue.
                s.TimedOut = running;
                summaries.Add(s);
            }
            return summaries;
        }
    }
}
