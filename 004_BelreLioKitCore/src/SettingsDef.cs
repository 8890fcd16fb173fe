/*
 * Describes each setting with a SettingDef and collects the defs in a SettingsSchema, which keeps
 * registration order, a key index and the group list. Add rejects a null or keyless def, a
 * duplicate key, and a Choice without options. It maps an empty group to "general", and groups are
 * listed in the order they first appear. Find looks a def up by key.
 */
using System;
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// One tunable thing, described once. Everything a settings UI needs is here — what kind of control it is, its bounds, its default, which group it belongs to,
    /// and the keys of the strings that name it.
    /// </summary>
    public sealed class SettingDef
    {
        public string Key;
        public SettingKind Kind;
        /// <summary>
        /// Holds a boxed value whose runtime type follows Kind: bool, int, double or string as
        /// KitSettings fills it.
        /// </summary>
        public object Default;

        /// <summary>Numeric and text bounds (Max is length for text). For <see cref="SettingKind.Choice"/> see <see cref="Choices"/>.</summary>
        public double Min, Max, Step;
        /// <summary>The options of a <see cref="SettingKind.Choice"/>, in display order.</summary>
        public string[] Choices;

        /// <summary>A coarse bucket for the Settings window tabs; an empty group becomes "general" when added.</summary>
        public string Group;
        /// <summary>Localization keys for the label and the help text, never display strings.</summary>
        public string LabelKey;
        public string HelpKey;

        /// <summary>Not shown in the Settings window, though still loaded/saved.</summary>
        public bool Hidden;

        /// <summary>This setting belongs to this machine's install rather than to the host's profile.</summary>
        public bool DeviceLocal;

        /// <summary>Applied while the game is running (true) or only at the next match/round (false).</summary>
        public bool LiveApply = true;
    }

    /// <summary>
    /// The settings catalogue for one build: every registered setting, by key and by group.
    /// Registered once at startup; saving and applying belong one layer down.
    /// </summary>
    public sealed class SettingsSchema
    {
        /// <summary>
        /// Keeps registration order for Defs, while _byKey serves Find.
        /// </summary>
        readonly List<SettingDef> _defs = new List<SettingDef>();
        readonly Dictionary<string, SettingDef> _byKey = new Dictionary<string, SettingDef>();
        readonly List<string> _groups = new List<string>();     // unique, in first-registration order

        public IReadOnlyList<SettingDef> Defs => _defs;
        public IEnumerable<string> Groups => _groups;

        public void Add(SettingDef d)
        {
            // All checks run before anything is stored, so a rejected def leaves the schema
            // unchanged.
            if (d == null || string.IsNullOrEmpty(d.Key)) throw new ArgumentException("setting needs a key");
            if (_byKey.ContainsKey(d.Key)) throw new ArgumentException("duplicate setting key: " + d.Key);
            if (d.Kind == SettingKind.Choice && (d.Choices == null || d.Choices.Length == 0))
                throw new ArgumentException("choice without choices: " + d.Key);
            _defs.Add(d); _byKey[d.Key] = d;
            string g = string.IsNullOrEmpty(d.Group) ? "general" : d.Group;
            // The group is written back onto the caller's def, so after Add it is never empty.
            d.Group = g;
            // E.g. registering general, gifts, general in turn gives the groups ["general",
            // "gifts"].
            if (!_groups.Contains(g)) _groups.Add(g);
        }

        /// <summary>Null for a key the schema does not know.</summary>
        public SettingDef Find(string key) => key != null && _byKey.TryGetValue(key, out SettingDef d) ? d : null;
    }
}
