/*
 * Matches one parsed event against the config rows. The event type becomes a trigger name. Each
 * enabled row that has an action and the same trigger (a blank trigger counts as gift) is checked
 * against the filter for that trigger. Each row that passes adds one ActionHit, in row order,
 * carrying the row's amount, the gift's total diamonds and the event itself.
 */
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    // One config row that fired on one event. The shell does not read the
    // envelope again — the match carries what the decision used.
    public readonly struct ActionHit
    {
        public readonly string ActionId;
        public readonly int Amount;       // raw; the engine clamps >= 1
        /// <summary>
        /// Zero for hits from any trigger other than gift.
        /// </summary>
        public readonly int TotalDiamonds;
        public readonly LiveEvent Source;

        public ActionHit(string actionId, int amount, int totalDiamonds, LiveEvent source)
        { ActionId = actionId; Amount = amount; TotalDiamonds = totalDiamonds; Source = source; }
    }

    public static class ActionMatcher
    {
        // Every spreadsheet row whose optional filters all pass, in row order.
        // A row that sets no filter matches every event of its trigger, and the
        // rows of one action stack.
        public static List<ActionHit> Match(GameConfig cfg, LiveEvent e)
        {
            var hits = new List<ActionHit>();
            if (cfg?.Events == null || e == null) return hits;
            // Subscribe and any type not listed below get no trigger, so they never match.
            var trig = TriggerOf(e.Type);
            if (trig == null) return hits;
            foreach (var r in cfg.Events)
            {
                if (!r.Enabled || string.IsNullOrEmpty(r.ActionId)) continue;
                if ((string.IsNullOrEmpty(r.Trigger) ? "gift" : r.Trigger) != trig) continue;
                var pass = true;
                switch (trig)
                {
                    case "gift":
                        // A named gift ignores the diamond range entirely, and the name must match
                        // exactly, case included. Without a name the range uses TotalDiamonds: Min
                        // 10, Max 99 and a 5-diamond gift sent 3 times (15) passes.
                        if (!string.IsNullOrEmpty(r.GiftName)) pass = e.GiftName == r.GiftName;
                        else pass = (!r.MinDiamonds.HasValue || e.TotalDiamonds >= r.MinDiamonds.Value)
                                 && (!r.MaxDiamonds.HasValue || e.TotalDiamonds <= r.MaxDiamonds.Value);
                        break;
                    case "like":
                        // Compares only this event's LikeCount, not the running LikeTotal.
                        if (r.MinLikes.HasValue) pass = e.LikeCount >= r.MinLikes.Value;
                        break;
                    case "chat":
                        // Example: keyword "GG" matches the comment "ggwp". Follow, share and
                        // member rows have no filter and always pass.
                        if (!string.IsNullOrEmpty(r.Keyword))
                            pass = e.Comment != null && e.Comment.ToLowerInvariant()
                                .Contains(r.Keyword.ToLowerInvariant());
                        break;
                }
                // One event can fire several rows of the same action, and each becomes its own
                // hit.
                if (pass) hits.Add(new ActionHit(r.ActionId, r.Amount,
                    trig == "gift" ? e.TotalDiamonds : 0, e));
            }
            return hits;
        }

        private static string TriggerOf(LiveEventType t)
        {
            switch (t)
            {
                case LiveEventType.Gift: return "gift";
                case LiveEventType.Chat: return "chat";
                case LiveEventType.Like: return "like";
                case LiveEventType.Follow: return "follow";
                case LiveEventType.Share: return "share";
                case LiveEventType.Member: return "member";
                default: return null;
            }
        }
    }
}
