/*
 * Holds the game setup read from a JSON body: the active game, a version number, action
 * definitions and event rows. Parse throws FormatException when the body is not a JSON object.
 * Otherwise it accepts missing fields and fills in defaults.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    // A spreadsheet row; empty filter columns arrive as null and mean 'no filter'.
    public sealed class EventRow
    {
        public string Trigger;          // "gift" when blank
        public string GiftName;
        public int? MinDiamonds, MaxDiamonds, MinLikes;
        public string Keyword;
        public string ActionId;
        /// <summary>
        /// Parse raises any lower amount to 1.
        /// </summary>
        public int Amount = 1;
        public bool Enabled = true;
    }

    public sealed class ActionDef
    {
        public string Id, Label, Keys;
    }

    // Deliberately thin: activeGame + configVersion + rows.
    public sealed class GameConfig
    {
        public string ActiveGame;
        public long ConfigVersion;
        public List<EventRow> Events = new List<EventRow>();
        public List<ActionDef> Actions = new List<ActionDef>();

        public static GameConfig Parse(string json)
        {
            JObject j;
            // A null body is parsed as empty text and fails like any other non-JSON body.
            try { j = JObject.Parse(json ?? ""); }
            catch (JsonException ex) { throw new FormatException("config body is not JSON", ex); }
            // A missing configVersion reads as 0.
            var r = new GameConfig { ActiveGame = (string)j["activeGame"], ConfigVersion = (long?)j["configVersion"] ?? 0 };
            // Entries that are not objects are skipped, and a missing label falls back to the id.
            if (j["actions"] is JArray ja)
                foreach (var jt in ja) if (jt is JObject o) r.Actions.Add(new ActionDef
                {
                    Id = (string)o["id"], Label = (string)o["label"] ?? (string)o["id"], Keys = (string)o["keys"]
                });
            if (j["events"] is JArray je)
                foreach (var jt in je) if (jt is JObject o && !string.IsNullOrEmpty((string)o["actionId"])) r.Events.Add(new EventRow
                {
                    Trigger = (string)o["trigger"], GiftName = (string)o["giftName"],
                    MinDiamonds = (int?)o["minDiamonds"], MaxDiamonds = (int?)o["maxDiamonds"],
                    MinLikes = (int?)o["minLikes"], Keyword = (string)o["keyword"],
                    ActionId = (string)o["actionId"],
                    Amount = Math.Max(1, (int?)o["amount"] ?? 1),
                    Enabled = (bool?)o["enabled"] ?? true
                });
            return r;
        }
    }
}
