/*
 * Keeps one normalized value per schema definition, seeded from the defaults. Set, both resets,
 * LoadJson, LoadPreset and ImportJson all pass values through Normalize, so stored values are
 * clamped or validated, and Changed fires only for keys whose stored value actually differs.
 * ToJson and LoadJson round-trip every value together with the named presets. Presets and export
 * files hold only non-device-local settings, and loading a preset leaves device-local values
 * untouched. Unparsable JSON never throws from LoadJson or ImportJson: LoadJson resets missing or
 * bad keys to their defaults, while ImportJson skips them and keeps the current value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core
{
    public sealed class SettingsStore
    {
        /// <summary>
        /// Keyed by SettingDef.Key and holding normalized values (int for Int, double for Float,
        /// strings for the text-like kinds). The constructor fills every schema key, so the reset
        /// and serialization loops index it directly.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>Named snapshots of the portable settings (not connection).</summary>
        private readonly SortedDictionary<string, JObject> _presets = new SortedDictionary<string, JObject>(StringComparer.Ordinal);
        private readonly SettingsSchema _schema;

        public SettingsStore(SettingsSchema schema)
        {
            _schema = schema ?? throw new ArgumentNullException(nameof(schema));
            // A default that fails Normalize, such as a choice missing from its list or a
            // malformed colour, makes the constructor throw ArgumentException.
            foreach (SettingDef d in schema.Defs) _values[d.Key] = Normalize(d, d.Default);
        }

        public event Action<string> Changed;
        public SettingsSchema Schema => _schema;

        /// <summary>
        /// Returns a fresh list in ordinal sort order, so callers can't alter the stored presets
        /// through it.
        /// </summary>
        public IReadOnlyList<string> Presets => new List<string>(_presets.Keys);

        /// <summary>
        /// Converts the stored value with invariant culture. For example, an Int stored as 3 read
        /// as Get&lt;string&gt; gives "3". An unknown key throws ArgumentException.
        /// </summary>
        public T Get<T>(string key)
        {
            SettingDef d = _schema.Find(key) ?? throw new ArgumentException("unknown setting: " + key);
            // Only a fallback, because the constructor already stored a normalized default for
            // every schema key.
            if (!_values.TryGetValue(key, out object v)) v = Normalize(d, d.Default);
            return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Skips the schema lookup: an unknown key gives null instead of throwing.
        /// </summary>
        public object GetRaw(string key) => _values.TryGetValue(key, out object v) ? v : null;

        /// <summary>
        /// Normalizes before comparing. With Min 0 and Max 10 on an Int, Set("x", 12.7) stores 10,
        /// and a later Set of 11 stores 10 again without raising Changed. A bad choice or colour
        /// throws before anything is stored.
        /// </summary>
        public void Set(string key, object value)
        {
            SettingDef d = _schema.Find(key) ?? throw new ArgumentException("unknown setting: " + key);
            object nv = Normalize(d, value);
            if (_values.TryGetValue(key, out object old) && Equals(old, nv)) return;
            _values[key] = nv;
            Changed?.Invoke(key);
        }

        /// <summary>
        /// Raises Changed once for each key that actually moves back to its default.
        /// </summary>
        public void ResetToDefaults()
        {
            foreach (SettingDef d in _schema.Defs)
            {
                object def = Normalize(d, d.Default);
                if (!Equals(_values[d.Key], def)) { _values[d.Key] = def; Changed?.Invoke(d.Key); }
            }
        }

        /// <summary>Resets only the settings the user can see (hidden ones and the language keep their values).</summary>
        public void ResetVisibleToDefaults()
        {
            foreach (SettingDef d in _schema.Defs)
            {
                if (d.Hidden || d.Key == "lang") continue;
                object def = Normalize(d, d.Default);
                if (!Equals(_values[d.Key], def)) { _values[d.Key] = def; Changed?.Invoke(d.Key); }
            }
        }

        /// <summary>
        /// Compact form of the full state, device-local values included. Presets are deep-cloned so
        /// the output shares no tokens with the stored snapshots.
        /// </summary>
        public string ToJson()
        {
            var root = new JObject { ["version"] = 1, ["values"] = ValuesObject() };
            var presets = new JObject();
            foreach (KeyValuePair<string, JObject> p in _presets) presets[p.Key] = p.Value.DeepClone();
            root["presets"] = presets;
            return root.ToString(Formatting.None);
        }

        public void LoadJson(string json)
        {
            JObject root = null;
            // Empty or invalid text throws inside Parse and is caught, and JSON that isn't an
            // object becomes null through the cast. In both cases ApplyValues(null) returns every
            // setting to its default.
            try { root = JToken.Parse(json ?? "") as JObject; }
            catch (Exception) { /* tolerate corrupted file */ }
            // Cleared before applying, so a file with no presets section leaves no presets at all.
            _presets.Clear();
            ApplyValues(root?["values"] as JObject);
            if (root?["presets"] is JObject presets)
            {
                foreach (JProperty p in presets.Properties())
                    if (p.Value is JObject po && !string.IsNullOrWhiteSpace(p.Name)) _presets[p.Name] = po;
            }
        }

        public void SavePreset(string name)
        {
            // The name is trimmed, so " Night " and "Night" refer to the same preset, and saving
            // over an existing name replaces it.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("preset name");
            _presets[name.Trim()] = ValuesObject(portableOnly: true); // device-local settings are never saved
        }

        public bool LoadPreset(string name)
        {
            // Looks up the name exactly as given, with ordinal comparison. Keys missing from the
            // snapshot fall back to their defaults through ApplyValues.
            if (name == null || !_presets.TryGetValue(name, out JObject snap)) return false;
            ApplyValues(snap, keepDeviceLocal: true); // device-local settings aren't portable — keep the current ones
            return true;
        }

        /// <summary>
        /// The portable (non-DeviceLocal) values as a standalone file — presets and
        /// device-local settings are left out, so importing elsewhere never changes
        /// that device's own connection.
        /// </summary>
        public string ExportJson() => new JObject
        {
            ["version"] = 1,
            ["values"] = ValuesObject(portableOnly: true),
        }.ToString(Formatting.Indented);

        /// <summary>Applies keys present in the file that exist in the schema and aren't
        /// device-local; returns how many were applied. Malformed files throw nothing.</summary>
        public int ImportJson(string json)
        {
            JObject root = null;
            try { root = JToken.Parse(json ?? "") as JObject; }
            catch (Exception) { /* not JSON */ }
            if (root == null) return 0;
            // A top-level "values" object is used when present; otherwise the root itself is read
            // as the values, so {"volume":3} also imports.
            JObject vals = root["values"] as JObject ?? root; // tolerate a bare values object
            int applied = 0;
            foreach (JProperty p in vals.Properties())
            {
                SettingDef d = _schema.Find(p.Name);
                if (d == null || d.DeviceLocal) continue;
                JToken t = p.Value;
                object v;
                switch (d.Kind)
                {
                    // Only the JSON token type is checked here. Range limits are left to Normalize
                    // inside Set, so an Int with Max 10 imported as 14 is stored as 10 and still
                    // counted. A float token for an Int setting is rounded there.
                    case SettingKind.Bool: if (t.Type != JTokenType.Boolean) continue; v = (bool)t; break;
                    case SettingKind.Int:
                    case SettingKind.Float: if (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) continue; v = (double)t; break;
                    default: if (t.Type != JTokenType.String) continue; v = (string)t; break;
                }
                // A key counts as applied even when Set leaves the value unchanged. Only an
                // ArgumentException, such as an unknown choice, skips a key, and the remaining
                // keys still import.
                try { Set(d.Key, v); applied++; }
                catch (ArgumentException) { /* invalid choice or colour — skip, keep others */ }
            }
            return applied;
        }

        public void DeletePreset(string name)
        {
            if (name != null) _presets.Remove(name);
        }

        /// <param name="portableOnly">When true skips device-local settings — the shape
        /// presets and export files use.</param>
        private JObject ValuesObject(bool portableOnly = false)
        {
            var o = new JObject();
            foreach (SettingDef d in _schema.Defs)
                if (!portableOnly || !d.DeviceLocal) o[d.Key] = JToken.FromObject(_values[d.Key]);
            return o;
        }

        /// <summary>Applies a JSON values object (from the saved file or a preset). Keys missing, of the
        /// wrong type or out of range fall back to the default. <paramref name="keepDeviceLocal"/> leaves
        /// DeviceLocal settings untouched.</summary>
        private void ApplyValues(JObject vals, bool keepDeviceLocal = false)
        {
            foreach (SettingDef d in _schema.Defs)
            {
                if (keepDeviceLocal && d.DeviceLocal) continue;
                // Starts from the default, so a key that is absent or rejected resets the setting
                // instead of keeping its current value.
                object v = Normalize(d, d.Default);
                JToken t = vals?[d.Key];
                if (t != null && TryFromToken(d, t, out object cooked)) v = cooked;
                if (!Equals(_values[d.Key], v)) { _values[d.Key] = v; Changed?.Invoke(d.Key); }
            }
        }

        /// <summary>
        /// Stricter than ImportJson: an Int must be an integer token inside [Min, Max] (equal bounds
        /// set no limit, as in Normalize). With Min 0 and Max 10, a saved 12 is rejected here and the
        /// default is used, not the clamped 10.
        /// </summary>
        private static bool TryFromToken(SettingDef d, JToken t, out object v)
        {
            v = null;
            try
            {
                switch (d.Kind)
                {
                    case SettingKind.Bool: if (t.Type != JTokenType.Boolean) return false; v = (bool)t; return true;
                    case SettingKind.Int:
                        if (t.Type != JTokenType.Integer) return false;
                        long l = (long)t;
                        if (d.Max > d.Min && (l < d.Min || l > d.Max)) return false;
                        v = (int)l; return true;
                    case SettingKind.Float:
                        if (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) return false;
                        double f = (double)t;
                        // NaN is rejected explicitly, because comparisons with NaN are always
                        // false and it would otherwise pass the range test.
                        if (double.IsNaN(f) || (d.Max > d.Min && (f < d.Min || f > d.Max))) return false;
                        v = f; return true;
                    default: // Choice / Text / Color
                        if (t.Type != JTokenType.String) return false;
                        // An unknown choice or bad colour makes Normalize throw ArgumentException,
                        // which the catch turns into false.
                        v = Normalize(d, (string)t); return true;
                }
            }
            catch (ArgumentException) { return false; } // unknown choice or bad colour
        }

        /// <summary>
        /// Coerces a raw value to its kind's stored form. Bool uses Convert.ToBoolean, so "true"
        /// strings work. Choice must match an entry in Choices exactly and case-sensitively. Colour
        /// is trimmed and upper-cased, so " #a1b2c3" becomes "#A1B2C3". Text and Key are cut to Max
        /// characters when Max is positive.
        /// </summary>
        private static object Normalize(SettingDef d, object value)
        {
            switch (d.Kind)
            {
                case SettingKind.Bool:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case SettingKind.Int:
                    double n = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // Clamping applies only when Max > Min, so a definition with equal bounds
                    // accepts any number. Math.Round rounds halves to even: 2.5 becomes 2 and 3.5
                    // becomes 4.
                    if (d.Max > d.Min) n = Math.Max(d.Min, Math.Min(d.Max, n));
                    return (int)Math.Round(n);
                case SettingKind.Float:
                    double f = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    // NaN defeats clamping: Math.Max(0.2, NaN) is NaN. Fall back to the default.
                    if (double.IsNaN(f)) f = Convert.ToDouble(d.Default, CultureInfo.InvariantCulture);
                    if (d.Max > d.Min) f = Math.Max(d.Min, Math.Min(d.Max, f));
                    return f;
                case SettingKind.Choice:
                {
                    string s = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (Array.IndexOf(d.Choices, s) < 0) throw new ArgumentException(d.Key + ": '" + s + "' is not a choice");
                    return s;
                }
                case SettingKind.Color:
                {
                    string hex = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim().ToUpperInvariant();
                    if (hex.Length != 7 || hex[0] != '#') throw new ArgumentException(d.Key + ": colour must be #RRGGBB");
                    for (int i = 1; i < 7; i++)
                        if (!Uri.IsHexDigit(hex[i])) throw new ArgumentException(d.Key + ": colour must be #RRGGBB");
                    return hex;
                }
                default:
                    string txt = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                    if (d.Max > 0 && txt.Length > d.Max) txt = txt.Substring(0, (int)d.Max);
                    return txt;
            }
        }
    }
}
