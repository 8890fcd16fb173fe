/*
 * Tracks which side each viewer is on, from gifts or from chat comments. A side set by a gift
 * takes precedence and lasts across rounds, while comment joins are cleared by ResetRound.
 */
using System.Collections.Generic;

namespace HoldTheGate
{
    public sealed class SideBook
    {
        private readonly Dictionary<string, Side> _gift = new Dictionary<string, Side>();
        private readonly Dictionary<string, Side> _joined = new Dictionary<string, Side>();

        public Side Of(string userId)
        {
            if (userId == null) return Side.None;
            Side s;
            if (_gift.TryGetValue(userId, out s)) return s;
            if (_joined.TryGetValue(userId, out s)) return s;
            return Side.None;
        }

        public void OnGift(string userId, Side s)
        {
            if (userId == null || s == Side.None) return;
            // A later gift for the other side switches the viewer.
            _gift[userId] = s;
        }

        public Side TryJoinByComment(string userId, string comment)
        {
            // A viewer already on a side, by gift or by comment, cannot switch by comment; only a
            // trimmed 1 or 2 joins a side.
            if (userId == null || Of(userId) != Side.None) return Side.None;
            string c = (comment ?? "").Trim();
            Side s = c == "1" ? Side.Olympus : c == "2" ? Side.Hades : Side.None;
            if (s != Side.None) _joined[userId] = s;
            return s;
        }

        public void ResetRound() { _joined.Clear(); }
        public void Clear() { _gift.Clear(); _joined.Clear(); }
    }
}
