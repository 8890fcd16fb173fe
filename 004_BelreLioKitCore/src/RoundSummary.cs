/*
 * Turns the round board into a result: the first five rows, per-team point sums, the MVP (the
 * round's top row) and a winning team. The caller can force the winner. Otherwise the winner is
 * the single team with the highest positive total, and a tie or a scoreless round gives 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelreLio.Kit.Core
{
    // The result shape of one round, built from the round board.
    public sealed class RoundSummary
    {
        public const int TopCount = 5;

        // 0 = a draw, not a 'no winner'.
        public int WinnerTeam;
        /// <summary>
        /// Has teamCount+1 slots and at least two. Slot 0 collects viewers whose Team falls outside
        /// 1..teamCount.
        /// </summary>
        public long[] TeamPoints;             // [0..teamCount]
        public IReadOnlyList<(Viewer V, long Pts)> Top;
        public Viewer Mvp;
        public long MvpPoints;

        public bool IsDraw => WinnerTeam == 0;

        public static RoundSummary Build(Leaderboard board, int teamCount, int winnerOverride = -1)
        {
            // Reads every row of the round board so that team sums include viewers outside the top
            // five.
            var all = board.Top(BoardScope.Round, int.MaxValue);
            var s = new RoundSummary
            {
                TeamPoints = new long[Math.Max(1, teamCount) + 1],
                Top = all.Take(TopCount).ToList()
            };
            foreach (var (v, pts) in all)
            {
                var t = v.Team >= 1 && v.Team <= teamCount ? v.Team : 0;
                s.TeamPoints[t] += pts;
            }
            if (all.Count > 0) { s.Mvp = all[0].V; s.MvpPoints = all[0].Pts; }

            if (winnerOverride >= 0)
                s.WinnerTeam = winnerOverride <= teamCount ? winnerOverride : 0;
            else
            {
                // Greater, never >= from 0 — an empty round must not crown team 1.
                long best = 0;
                var winner = 0;
                var tie = false;
                for (var t = 1; t <= teamCount; t++)
                {
                    // Example, three teams with 40, 40, 10: team 1 sets best to 40, team 2 equals
                    // it and sets tie, and team 3 is lower, so the result is 0. With 40, 50
                    // instead, team 2 beats the best and clears tie, so team 2 wins.
                    if (s.TeamPoints[t] > best) { best = s.TeamPoints[t]; winner = t; tie = false; }
                    else if (s.TeamPoints[t] == best && best > 0) tie = true;
                }
                s.WinnerTeam = tie ? 0 : winner;
            }
            return s;
        }
    }
}
