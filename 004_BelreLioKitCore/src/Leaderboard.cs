/*
 * Keeps each viewer's points on three boards at once (round, match and today), each a dictionary
 * keyed by UserId. Add credits every board in one call, except that bots skip the daily board. Top
 * and Leader sort by points and then by when the row was created. EndRound and EndMatch clear the
 * shorter windows. The daily board can be saved with DayToJson and restored with LoadDay, which
 * accepts only a log stamped with the same day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    public sealed class Leaderboard
    {
        // One ledger, three windows. Tie-break is insertion order — first viewer to
        // reach a score ranks above a later one at the same score, and the order
        // doesn't move between frames (Dictionary enum order would).
        private readonly Dictionary<string, Row>[] _boards =
        {
            new Dictionary<string, Row>(), new Dictionary<string, Row>(), new Dictionary<string, Row>()
        };
        /// <summary>
        /// One counter shared by all three boards that only grows. A viewer who returns to the
        /// round board after a clear gets a new, later Order there but keeps the older Order on the
        /// match and daily boards.
        /// </summary>
        private long _order;

        public void Add(Viewer v, long points)
        {
            // Zero changes nothing. Negative points still pass and subtract from the totals.
            if (v == null || points == 0) return;
            // Each scope's integer value indexes one of the three dictionaries, so the scope
            // values must stay 0..2.
            for (var s = 0; s < 3; s++)
            {
                // Bots come and go with reconnects and would crowd the daily board.
                if (s == (int)BoardScope.Day && v.IsBot) continue;
                var b = _boards[s];
                if (!b.TryGetValue(v.UserId, out var row))
                    b[v.UserId] = row = new Row { Order = _order++ };
                // Keep the freshest view of a viewer who rewrote their own profile.
                row.V = v;
                row.Pts += points;
            }
        }

        // The frame and the Top-3 always agree — both read from here.
        public IReadOnlyList<(Viewer V, long Pts)> Top(BoardScope scope, int n)
            => _boards[(int)scope].Values
                .OrderByDescending(r => r.Pts).ThenBy(r => r.Order)
                .Take(Math.Max(0, n))
                .Select(r => (r.V, r.Pts)).ToList();

        // An empty board answers null and a tie answers its first-placed row.
        public Viewer Leader(BoardScope scope) => Top(scope, 1).FirstOrDefault().V;
        /// <summary>
        /// A null or unknown id reads as 0, the same as a viewer whose points add up to zero.
        /// </summary>
        public long PointsOf(BoardScope scope, string userId)
            => userId != null && _boards[(int)scope].TryGetValue(userId, out var r) ? r.Pts : 0;

        public void EndRound() => _boards[(int)BoardScope.Round].Clear();
        /// <summary>
        /// Clearing the match also clears the round. The daily board survives both and is emptied
        /// only by LoadDay.
        /// </summary>
        public void EndMatch() { EndRound(); _boards[(int)BoardScope.Match].Clear(); }

        public string DayToJson(DateTime today)
        {
            var rows = new JArray();
            // Rows are written in creation order. LoadDay hands out new Order values as it reads,
            // so the same tie-break order comes back.
            foreach (var r in _boards[(int)BoardScope.Day].Values.OrderBy(r => r.Order))
                rows.Add(new JObject
                {
                    ["id"] = r.V.UserId, ["u"] = r.V.UniqueId,
                    ["n"] = r.V.Display, ["a"] = r.V.AvatarUrl,
                    ["p"] = r.Pts
                });
            // The day stamp comes from the caller's date, so the caller decides which clock
            // defines a day.
            return new JObject { ["day"] = today.ToString("yyyy-MM-dd"), ["rows"] = rows }
                .ToString(Formatting.None);
        }

        // A log from an older day is the previous board, not this one's.
        public void LoadDay(string json, DateTime today)
        {
            var b = _boards[(int)BoardScope.Day];
            // The board is cleared before any check. Unparsable text, a missing day, another day's
            // log or a missing rows array all leave an empty daily board.
            b.Clear();
            JObject o;
            try { o = JToken.Parse(json ?? "") as JObject; }
            catch (Exception) { return; }
            if (o == null || (string)o["day"] != today.ToString("yyyy-MM-dd")) return;
            if (!(o["rows"] is JArray rows)) return;
            foreach (var jt in rows)
            {
                var id = (string)jt["id"];
                // Rows without an id are skipped, and a repeated id keeps its first row. A missing
                // name falls back to the id, and missing points become 0.
                if (string.IsNullOrEmpty(id) || b.ContainsKey(id)) continue;
                var v = new Viewer { UserId = id, UniqueId = (string)jt["u"],
                    Display = (string)jt["n"] ?? id, AvatarUrl = (string)jt["a"] };
                b[id] = new Row { V = v, Pts = (long?)jt["p"] ?? 0, Order = _order++ };
            }
        }

        /// <summary>
        /// A class rather than a struct, so Add can change the points and viewer in place through
        /// the dictionary entry.
        /// </summary>
        private sealed class Row
        {
            public Viewer V;
            public long Pts;
            public long Order;
        }
    }
}
