/*
 * Maps gift names to a side and a fighter level, with a default of seven gifts per side at levels
 * 1 to 7. The table converts to and from JSON, with sides written as enum names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace HoldTheGate
{
    public sealed class GiftMap
    {
        public sealed class Row
        {
            public string Gift;
            [JsonConverter(typeof(StringEnumConverter))]
            public Side Side;
            public int Level;
        }

        public List<Row> Rows = new List<Row>();

        /// <summary>
        /// The comparison ignores surrounding spaces and letter case, and the first matching row
        /// wins, so an earlier duplicate shadows a later one. An empty or null name matches
        /// nothing.
        /// </summary>
        public Row Match(string giftName)
        {
            string name = (giftName ?? "").Trim();
            if (name.Length == 0) return null;
            foreach (var r in Rows)
            {
                if (r == null || r.Gift == null) continue;
                if (string.Equals(r.Gift.Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }

        private static readonly string[] OlympusGifts =
            { "Rose", "Finger Heart", "Rosa", "Doughnut", "Cap", "Corgi", "Galaxy" };
        private static readonly string[] HadesGifts =
            { "TikTok", "Cheer You Up", "Friendship Necklace", "Perfume", "Paper Crane", "Boxing Gloves", "Fireworks" };

        /// <summary>
        /// The gift at index i gets level i+1, so the third name in either list gives level 3.
        /// </summary>
        public static GiftMap Default()
        {
            var m = new GiftMap();
            for (int i = 0; i < OlympusGifts.Length; i++)
                m.Rows.Add(new Row { Gift = OlympusGifts[i], Side = Side.Olympus, Level = i + 1 });
            for (int i = 0; i < HadesGifts.Length; i++)
                m.Rows.Add(new Row { Gift = HadesGifts[i], Side = Side.Hades, Level = i + 1 });
            return m;
        }

        private sealed class Dto { public List<Row> Rows; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(new Dto { Rows = Rows });
        }

        public static GiftMap FromJson(string json)
        {
            try
            {
                var d = JsonConvert.DeserializeObject<Dto>(json ?? "");
                // Unparseable JSON or a missing Rows list falls back to the default map, but an
                // empty list yields an empty map.
                if (d == null || d.Rows == null) return Default();
                var m = new GiftMap();
                foreach (var r in d.Rows)
                {
                    // Rows with no gift name or no side are dropped, and levels are clamped to
                    // 1..7, so level 0 becomes 1.
                    if (r == null || string.IsNullOrWhiteSpace(r.Gift) || r.Side == Side.None) continue;
                    r.Level = Math.Max(1, Math.Min(Roster.Levels, r.Level));
                    m.Rows.Add(r);
                }
                return m;
            }
            catch (Exception) { return Default(); }
        }
    }
}
