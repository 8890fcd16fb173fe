/*
 * Team membership lives on each Viewer's Team field, and sizes are tracked per 1-based team index.
 * Assign is the only place either changes, and it records the viewer so ResetMatch can clear every
 * Team it set. TryJoinByComment joins by whole-word keyword, while Ensure places still-unassigned
 * viewers on the smallest team.
 */
using System;
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// Assigns viewers to teams. Pick by chat keyword first, else hidden auto-balance
    /// (never announce counts). A viewer's team is sticky for the match once chatted.
    /// </summary>
    public sealed class TeamBook
    {
        private readonly int _teams;
        private readonly string[][] _keywords; // per team
        private readonly Rng _rng;
        /// <summary>
        /// Has teamCount + 1 slots so team numbers index it directly; slot 0 is unused.
        /// </summary>
        private readonly int[] _sizes;
        private readonly HashSet<Viewer> _assigned = new HashSet<Viewer>();

        public TeamBook(int teamCount, IReadOnlyList<string[]> joinKeywords, Rng rng)
        {
            if (teamCount < 1) throw new ArgumentException(nameof(teamCount));
            _teams = teamCount;
            // Without a caller Rng, tie-breaks come from a fixed seed and repeat identically.
            _rng = rng ?? new Rng(1);
            _sizes = new int[teamCount + 1];
            _keywords = new string[teamCount][];
            // A missing or null keyword list defaults to the team number, so team 2 joins on "2".
            for (int i = 0; i < teamCount; i++)
                _keywords[i] = joinKeywords != null && i < joinKeywords.Count && joinKeywords[i] != null
                    ? joinKeywords[i]
                    : new[] { (i + 1).ToString() };
        }

        public int TeamCount => _teams;

        /// <summary>Current non-viewer-visible team size (1-based team index).</summary>
        public int SizeOf(int team) => team >= 1 && team <= _teams ? _sizes[team] : 0;

        /// <summary>
        /// When true, a viewer who already has a team keeps it on <see cref="TryJoinByComment"/>.
        /// </summary>
        public bool LockForMatch = true;

        /// <summary>Try to join by chat keyword. Returns the viewer's team, or 0 if still unassigned.</summary>
        public int TryJoinByComment(Viewer v, string comment)
        {
            // With LockForMatch off, a later matching comment moves the viewer, and Assign moves
            // the size count with them.
            if (v.Team != 0 && LockForMatch) return v.Team;
            int t = Match(comment);
            if (t != 0) Assign(v, t);
            return v.Team;
        }

        /// <summary>Assign hidden auto-balance to the smallest team + random tie-break.</summary>
        public int Ensure(Viewer v)
        {
            if (v.Team != 0) return v.Team;
            // Reservoir-style tie-break: the k-th team tied for smallest replaces the current pick
            // with probability 1/k, so every tied team is equally likely. With sizes {3, 2, 2},
            // team 2 is taken first and team 3 then wins half the time.
            int best = 1, bestSize = int.MaxValue, ties = 0;
            for (int t = 1; t <= _teams; t++)
            {
                if (_sizes[t] < bestSize) { best = t; bestSize = _sizes[t]; ties = 1; }
                else if (_sizes[t] == bestSize)
                {
                    ties++;
                    if (_rng.Range(0, ties) == 0) best = t;
                }
            }
            Assign(v, best);
            return best;
        }

        public void ResetMatch()
        {
            // Clears only viewers this book assigned; Team values set elsewhere are left alone.
            foreach (Viewer v in _assigned) v.Team = 0;
            _assigned.Clear();
            Array.Clear(_sizes, 0, _sizes.Length);
        }

        private void Assign(Viewer v, int t)
        {
            // Re-assigning the same team changes nothing. Moving a viewer decrements the old
            // team's size first.
            if (v.Team == t) return;
            if (v.Team != 0) _sizes[v.Team]--;
            v.Team = t;
            _sizes[t]++;
            _assigned.Add(v);
        }

        private int Match(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment)) return 0;
            string c = comment.ToLowerInvariant();
            for (int t = 0; t < _teams; t++)
            {
                foreach (string k in _keywords[t])
                {
                    if (string.IsNullOrEmpty(k)) continue;
                    // Teams are checked in index order, so when a comment matches keywords of two
                    // teams, the lower team wins.
                    if (ContainsWord(c, k.ToLowerInvariant())) return t + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Match a whole WORD, not a substring, so "2" doesn't match "2k". A boundary is
        /// anything that isn't a letter or digit, so punctuation still works ("1!", "team 2.").
        /// </summary>
        private static bool ContainsWord(string text, string word)
        {
            // Every occurrence is tried, so in "2k or 2" the first "2" fails on the following "k"
            // and the later one matches.
            for (int i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
            {
                bool startOk = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                int end = i + word.Length;
                bool endOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (startOk && endOk) return true;
            }
            return false;
        }
    }
}
