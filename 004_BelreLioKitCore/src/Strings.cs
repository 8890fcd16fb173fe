/*
 * Resolves UI text by key for the current language, falling back to English, then Vietnamese, then
 * the key itself, and fills in arguments with string.Format. Tables are keyed language → key →
 * text, and ParseTable turns one flat JSON object into such an inner table. Setting Lang raises
 * Changed only when the normalized value differs from the current one.
 */
namespace BelreLio.Kit.Core;

using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

/// <summary>
/// Localisation with a "vi" default and "en" fallback. The host sets <see cref="Lang"/>;
/// the kit never knows about the host's settings object.
/// Interpolation uses .NET's <see cref="string.Format(string, object[])"/>; a key a pack misses
/// falls back to "en", then "vi", then the key itself, so a missing string is never an empty button.
/// </summary>
public sealed class Strings(IDictionary<string, IDictionary<string, string>>? tables)
{
    /// <summary>
    /// A null argument yields an empty table set, so every lookup falls through to the key itself.
    /// </summary>
    readonly IDictionary<string, IDictionary<string, string>> _tables =
        tables ?? new Dictionary<string, IDictionary<string, string>>();

    string _lang = "vi";

    /// <summary>Raised whenever <see cref="Lang"/> is set to a changed value.</summary>
    public event Action? Changed;

    /// <summary>The host's current language ("vi", "en", ...). Empty reverts to "vi".</summary>
    public string Lang
    {
        get => _lang;
        set
        {
            // Null and "" both map to "vi", so setting "" while Lang is already "vi" raises
            // nothing.
            var v = string.IsNullOrEmpty(value) ? "vi" : value;
            if (v == _lang)
            {
                return;
            }

            _lang = v;
            Changed?.Invoke();
        }
    }

    /// <summary>Whether the pack's own table has <paramref name="key"/> for that language.</summary>
    public bool Has(string lang, string key) => _tables.TryGetValue(lang, out var t) && t.ContainsKey(key);

    /// <summary>
    /// Resolve <paramref name="key"/> against <see cref="Lang"/>, then "en", then "vi".
    /// <paramref name="args"/> are passed to <see cref="string.Format(string, object[])"/>; on a
    /// malformed pattern the unformatted text is returned rather than throwing in a UI path.
    /// </summary>
    public string T(string key, params object[] args)
    {
        // With Lang "de", a key present only in "vi" is found on the third lookup. When Lang is
        // "en" or "vi", the chain simply repeats that lookup.
        var s = Lookup(_lang, key) ?? Lookup("en", key) ?? Lookup("vi", key) ?? key;
        if (args == null || args.Length == 0)
        {
            return s;
        }

        // A pattern such as "{1}" with only one argument throws FormatException, and the raw text
        // is returned instead.
        try
        {
            return string.Format(s, args);
        }
        catch (FormatException)
        {
            return s;
        }
    }

    string? Lookup(string lang, string key) =>
        _tables.TryGetValue(lang, out var t) && t.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Parse one JSON object of string→string into the dictionary shape the constructor takes.
    /// Non-string values are skipped rather than coerced.
    /// </summary>
    public static IDictionary<string, string> ParseTable(string json)
    {
        var t = new Dictionary<string, string>();
        // Parse throws on invalid JSON, while valid JSON that is not an object, such as an array,
        // yields an empty table.
        if (JToken.Parse(json) is JObject o)
        {
            foreach (var p in o.Properties())
            {
                // Number, boolean and null values are skipped.
                if (p.Value.Type == JTokenType.String)
                {
                    t[p.Name] = (string?)p.Value!;
                }
            }
        }
        return t;
    }
}
