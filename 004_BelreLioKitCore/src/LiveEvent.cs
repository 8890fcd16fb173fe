/*
 * Parses the events service's JSON reply into an EventsResponse: paging fields, a list of
 * LiveEvent and profile refreshes. Each event is read in two spellings, with nested user, gift,
 * chat and like objects tried first and short top-level keys as the fallback. Unknown types and
 * early combo parts come back as null and are dropped. LiveEvent holds the viewer's identity,
 * roles and the data for its type, and TotalDiamonds multiplies diamonds by repeat count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    // A profile refresh from a reconnect; merged by the pump, not sent as a game event.
    public sealed class ProfileUpdate
    {
        public string UserId;       // numeric id, the stable key
        public string Name;
    }

    public sealed class EventsResponse
    {
        public List<LiveEvent> Events = new List<LiveEvent>();
        public List<ProfileUpdate> Profiles = new List<ProfileUpdate>();
        /// <summary>
        /// False when the reply omits it.
        /// </summary>
        public bool HasMore;
        public long Seq;            // cursor to file after draining
        public long PCursor;        // service replay cursor; 0 until it has one
        /// <summary>
        /// 0 when the reply omits it.
        /// </summary>
        public long ConfigVersion;
    }

    // One viewer event after trigger/filter parsing.
    public sealed class LiveEvent
    {
        public long Seq;
        public LiveEventType Type;
        public string UserId;       // user.id numeric id (a long decimal string that
                                    // can overflow Int64) with fallback to the handle;
                                    // the stable ledger key.
        public string UniqueId;     // @handle, for logs
        public string Nickname;     // display name
        public string AvatarUrl;    // profile picture
        public bool IsTest;

        // Roles, from user.roles. Set on every event that names the viewer.
        public bool IsModerator;
        public bool IsSubscriber;
        public bool IsFollower;

        // gift
        public string GiftName;
        public int GiftId;
        public int Diamonds;
        /// <summary>
        /// Starts at 1, so an event built without a repeat count still has TotalDiamonds equal to
        /// Diamonds.
        /// </summary>
        public int RepeatCount = 1;

        // chat
        public string Comment;

        // like
        public int LikeCount;
        public int LikeTotal;

        /// <summary>
        /// Example: a 5-diamond gift sent 10 times gives 50.
        /// </summary>
        public int TotalDiamonds => Diamonds * RepeatCount;
    }

    public static class EventParser
    {
        // Full response body (envelope + per-event payload).
        public static EventsResponse ParseResponse(string json)
        {
            JObject root;
            // A null body is parsed as empty text. Any body that is not a JSON object ends up as
            // FormatException.
            try { root = JObject.Parse(json ?? ""); }
            catch (JsonException ex) { throw new FormatException("events body is not JSON", ex); }

            var resp = new EventsResponse
            {
                HasMore = (bool?)root["hasMore"] ?? false,
                Seq = (long?)root["seq"] ?? 0,
                PCursor = (long?)root["pcursor"] ?? 0,
                ConfigVersion = (long?)root["configVersion"] ?? 0
            };
            // Entries that are not objects are skipped.
            if (root["events"] is JArray arr)
                foreach (var jt in arr)
                    if (jt is JObject o)
                    {
                        var e = ParseEvent(o);
                        if (e != null) resp.Events.Add(e);    // comboEarly dropped at the wire
                    }
            if (root["profiles"] is JArray profs)
                foreach (var jt in profs)
                    if (jt is JObject o) resp.Profiles.Add(new ProfileUpdate
                    {
                        UserId = Str(o["u"]), Name = Str(o["dn"])
                    });
            return resp;
        }

        public static LiveEvent ParseEvent(JObject o)
        {
            // The early grain of a combo gift: one per swipe, then the summary with
            // the real total.
            if ((bool?)o["comboEarly"] == true) return null;
            // "type" wins over "t", and an unknown or missing type drops the event.
            if (!TryType(Str(o["type"]) ?? Str(o["t"]), out var type)) return null;
            var user = o["user"] as JObject;
            var roles = user?["roles"] as JObject;
            var gift = o["gift"] as JObject;

            var e = new LiveEvent
            {
                Seq = (long?)o["seq"] ?? 0,
                Type = type,
                UniqueId = Str(user?["uniqueId"]) ?? Str(o["u"]) ?? "",
                Nickname = Str(user?["nickname"]) ?? Str(o["dn"]) ?? "",
                AvatarUrl = Str(user?["avatar"]) ?? "",
                IsTest = (bool?)o["isTest"] ?? false,
                IsModerator = (bool?)roles?["moderator"] ?? false,
                IsSubscriber = (bool?)roles?["subscriber"] ?? false,
                IsFollower = (bool?)roles?["follower"] ?? false
            };
            var numericId = Str(user?["id"]) ?? Str(o["ui"]);
            // Example: with no user.id and no "ui" but uniqueId "abc", UserId is "abc". An empty
            // numeric id also falls back, and if both are empty UserId is "".
            e.UserId = string.IsNullOrEmpty(numericId) ? e.UniqueId : numericId;

            switch (type)
            {
                case LiveEventType.Gift:
                    // Defaults for missing fields: name "Gift", id 0, 1 diamond, and a repeat
                    // count of at least 1.
                    e.GiftName = Str(gift?["name"]) ?? Str(o["g"]) ?? "Gift";
                    e.GiftId = (int?)gift?["id"] ?? 0;
                    e.Diamonds = (int?)gift?["diamondCount"] ?? (int?)o["d"] ?? 1;
                    e.RepeatCount = Math.Max(1, (int?)gift?["repeatCount"] ?? (int?)o["r"] ?? 1);
                    break;
                case LiveEventType.Chat:
                    e.Comment = Str(o["chat"]?["comment"]) ?? Str(o["c"]) ?? "";
                    break;
                case LiveEventType.Like:
                    // A like event without a count counts as one like, and a missing total is 0.
                    e.LikeCount = (int?)o["like"]?["count"] ?? (int?)o["lc"] ?? 1;
                    e.LikeTotal = (int?)o["like"]?["total"] ?? 0;
                    break;
            }
            return e;
        }

        private static bool TryType(string s, out LiveEventType t)
        {
            switch (s)
            {
                case "gift": t = LiveEventType.Gift; return true;
                case "chat": t = LiveEventType.Chat; return true;
                case "like": t = LiveEventType.Like; return true;
                case "follow": t = LiveEventType.Follow; return true;
                case "share": t = LiveEventType.Share; return true;
                case "member": t = LiveEventType.Member; return true;
                case "subscribe": t = LiveEventType.Subscribe; return true;
            }
            // An out parameter must be assigned. The value is meaningless when the method returns
            // false.
            t = LiveEventType.Gift; return false;
        }

        /// <summary>
        /// A missing token or JSON null gives null, so the ?? chains move to the next key. An empty
        /// string is returned as is and stops the chain. Newtonsoft's string cast also turns a JSON
        /// number into its decimal text.
        /// </summary>
        private static string Str(JToken t) => t != null && t.Type != JTokenType.Null ? (string)t : null;
    }
}
