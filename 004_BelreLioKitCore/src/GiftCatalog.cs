/*
 * Builds a searchable gift list from the JSON text of a gift array. Load trims names and keeps one
 * gift per name, ignoring case, preferring the entry listed in the most regions. It marks gifts
 * listed in at least GlobalRegions regions as global and sorts global gifts first, then by name.
 * Search filters that sorted list, and Find looks names up in a case-insensitive index built from
 * it. DecodableUrl swaps a webp image suffix for its png form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    // One streamable gift. Global = on air in at least 90 regions.
    public sealed class GiftInfo
    {
        public string Name;
        public int Coins;
        public string Img;          // .webp — WebGLImage/ImageConversion cannot decode it
        public bool Global;
    }

    public sealed class GiftCatalog
    {
        /// <summary>
        /// Empty until assigned: Count is 0, Search returns nothing and Find returns null.
        /// </summary>
        public static GiftCatalog Default { get; set; } = new GiftCatalog(new List<GiftInfo>());
        public const int GlobalRegions = 90;   // at least 90 regions

        private readonly List<GiftInfo> _all;
        private readonly Dictionary<string, GiftInfo> _byName;

        private GiftCatalog(List<GiftInfo> all)
        {
            _all = all;
            // Case-insensitive keys, so Find ignores case the same way Load's dedup does.
            _byName = new Dictionary<string, GiftInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in all) _byName[g.Name] = g;
        }

        public int Count => _all.Count;

        // The webp image has a .png twin with the same pixels.
        public static string DecodableUrl(string img)
        {
            if (string.IsNullOrEmpty(img)) return "";
            const string WebpTail = "~tplv-obj.webp";
            // Only this exact suffix is replaced, so "x~tplv-obj.webp" becomes "x~tplv-obj.png".
            // Any other address comes back unchanged, and null or empty gives "".
            return img.EndsWith(WebpTail, StringComparison.Ordinal)
                ? img.Substring(0, img.Length - WebpTail.Length) + "~tplv-obj.png"
                : img;
        }

        // No network: the shell fetches gifts.json and hands us the text.
        public static GiftCatalog Load(string json)
        {
            var dedup = new Dictionary<string, (GiftInfo G, int Scope)>(StringComparer.OrdinalIgnoreCase);
            JToken root = null;
            // Unparsable or null text, or a root that is not an array, leaves an empty catalog
            // instead of throwing.
            try { root = JToken.Parse(json ?? ""); } catch (Exception) { }
            if (root is JArray list)
                foreach (var jt in list)
                {
                    var o = jt as JObject;
                    // Entries that are not objects give a null name and are skipped with nameless
                    // ones.
                    var name = ((string)o?["name"])?.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    // The region count is the length of the "r" array, or 0 when it is absent.
                    var scope = (o["r"] as JArray)?.Count ?? 0;
                    var g = new GiftInfo
                    {
                        Name = name, Coins = (int?)o["coins"] ?? 0,
                        Img = (string)o["img"] ?? "", Global = scope >= GlobalRegions
                    };
                    // Example: two "Rose" entries listed in 120 and 30 regions keep the 120 one.
                    // On equal counts the first entry stays.
                    if (!dedup.TryGetValue(name, out var prev) || scope > prev.Scope) dedup[name] = (g, scope);
                }
            // Global first, alphabetical within each band.
            var all = dedup.Values.Select(v => v.G)
                .OrderByDescending(g => g.Global)
                .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new GiftCatalog(all);
        }

        // Substring, case-insensitive. Global gifts come first, then names that
        // start with the text.
        public IReadOnlyList<GiftInfo> Search(string text, int max = 30)
        {
            // Empty text matches every name, so Search("") returns the first max gifts in catalog
            // order.
            text = (text ?? "").Trim();
            // OrderBy is stable, so gifts that tie on both keys keep the catalog's alphabetical
            // order.
            return _all.Where(g => g.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(g => g.Global)
                .ThenByDescending(g => g.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Max(0, max)).ToList();
        }

        /// <summary>
        /// The name is trimmed before lookup, and null returns null.
        /// </summary>
        public GiftInfo Find(string name)
            => name != null && _byName.TryGetValue(name.Trim(), out var g) ? g : null;
    }
}
