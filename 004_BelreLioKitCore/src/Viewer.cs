/*
 * A Viewer holds mutable per-person state that other code updates, such as Team in TeamBook.
 * ViewerRegistry creates one Viewer on the first event from a person and returns the same object
 * afterwards, refreshing its display name and avatar on each event. Viewers are keyed by UserId,
 * then UniqueId, then "?".
 */
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// A person seen in events. Keyed by userId (uniqueId can change);
    /// team is sticky for a match and reset at match end.
    /// </summary>
    public sealed class Viewer
    {
        public string UserId;
        /// <summary>Login name of the viewer.</summary>
        public string UniqueId;
        public string Display;
        public string AvatarUrl;
        public int Team; // 0 = unassigned
        public long Score;
        public int Gifts;
        public long Diamonds;
        /// <summary>Synthetic viewers from the simulator.</summary>
        public bool IsBot;
    }

    public sealed class ViewerRegistry
    {
        private readonly Dictionary<string, Viewer> _byId = new Dictionary<string, Viewer>();

        public IEnumerable<Viewer> All => _byId.Values;
        public int Count => _byId.Count;

        public Viewer Get(string userId) => userId != null && _byId.TryGetValue(userId, out Viewer v) ? v : null;

        public Viewer Touch(LiveEvent e)
        {
            // Events with neither id all share one Viewer keyed "?".
            string k = string.IsNullOrEmpty(e.UserId) ? e.UniqueId ?? "?" : e.UserId;
            if (!_byId.TryGetValue(k, out Viewer v))
            {
                // UniqueId is recorded only when the Viewer is created; later events don't update
                // it.
                v = new Viewer
                {
                    UserId = k,
                    UniqueId = e.UniqueId,
                    IsBot = e.UniqueId != null && e.UniqueId.StartsWith("bot_") && e.IsTest,
                };
                _byId[k] = v;
            }
            // Only replace the display name when this event actually carries one. Some events
            // carry nickname="" and a bare re-sanitize would turn that into "?", so a viewer
            // first recorded nameless would stay an anonymous "?" forever. Keep the last good name instead.
            if (!string.IsNullOrEmpty(e.Nickname) || v.Display == null)
                v.Display = NameSanitizer.Clean(e.Nickname, e.UniqueId);
            // An empty avatar keeps the previous one.
            if (!string.IsNullOrEmpty(e.AvatarUrl)) v.AvatarUrl = e.AvatarUrl;
            return v;
        }

        /// <summary>Applies a profile update to an already-known viewer.</summary>
        public void ApplyProfile(ProfileUpdate p)
        {
            if (p == null || string.IsNullOrEmpty(p.Name)) return;
            Viewer v = Get(p.UserId);
            // Profile updates for unknown ids are ignored, and the stored UniqueId is the fallback
            // if the name cleans to nothing.
            if (v != null) v.Display = NameSanitizer.Clean(p.Name, v.UniqueId);
        }

        public void Clear() => _byId.Clear();
    }
}
