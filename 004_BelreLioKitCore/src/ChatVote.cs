/*
 * Tick counts the window down, and Offer accepts votes only while time remains. Each comment is
 * trimmed and lower-cased, then read as an option number and otherwise searched for option text. A
 * viewer's UserId is recorded only after a valid pick. Winner scans the tally at any time, so it
 * can be read while the vote is still open.
 */
using System;
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// Collects "which option" votes typed in chat for a short window and reports the winner.
    /// Accepts the option number or one of its keywords; each viewer counts once per vote
    /// (first valid answer wins — later messages are ignored, not switched).
    /// </summary>
    public sealed class ChatVote
    {
        private readonly string[] _options;
        private readonly HashSet<string> _voted = new HashSet<string>();
        /// <summary>
        /// May go negative after the last Tick; SecondsLeft clamps the reported value at zero.
        /// </summary>
        private double _left;

        public ChatVote(string[] options, double seconds)
        {
            if (options == null || options.Length == 0) throw new ArgumentException(nameof(options));
            _options = options;
            _left = seconds;
            // Exposed as the live array, so callers see counts update without copying.
            Tally = new int[options.Length];
        }

        public int[] Tally { get; }
        public IReadOnlyList<string> Options => _options;
        public double SecondsLeft => Math.Max(0, _left);
        public bool Open => _left > 0;

        /// <summary>Returns true when the comment counted as a vote.</summary>
        public bool Offer(Viewer v, string comment)
        {
            if (!Open || v == null || string.IsNullOrWhiteSpace(comment)) return false;
            if (_voted.Contains(v.UserId)) return false;
            int pick = Pick(comment.Trim().ToLowerInvariant());
            if (pick < 0) return false;
            Tally[pick]++;
            // Recorded only after a valid pick, so an unrelated message doesn't use up the
            // viewer's vote.
            _voted.Add(v.UserId);
            return true;
        }

        /// <returns>False once the window has closed.</returns>
        public bool Tick(double dt)
        {
            _left -= dt;
            return Open;
        }

        /// <summary>1-based winning option, 0 when nobody voted.</summary>
        public int Winner
        {
            get
            {
                int best = -1, bestCount = 0;
                // The strict > gives ties to the lower option: tallies {3, 5, 5} give option 2.
                // All-zero tallies leave best at -1, which returns 0.
                for (int i = 0; i < Tally.Length; i++) if (Tally[i] > bestCount) { best = i; bestCount = Tally[i]; }
                return best + 1;
            }
        }

        private int Pick(string c)
        {
            // A number is tried first, so "2" picks option 2 even if another option's text
            // contains "2". An out-of-range number such as "7" with three options falls through to
            // the text search.
            if (int.TryParse(c, out int n) && n >= 1 && n <= _options.Length)
                return n - 1;
            for (int i = 0; i < _options.Length; i++)
                if (c.Contains(_options[i].ToLowerInvariant())) return i;
            return -1;
        }
    }
}
