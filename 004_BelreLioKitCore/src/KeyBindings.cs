/*
 * Stores rebindable keyboard shortcuts. Each action registers an id, a label key and a default
 * key, and only bindings that differ from the default are saved, as one JSON object under
 * keys.bindings. Every key string goes through Normalize, which lower-cases it, orders modifiers
 * as ctrl, alt, shift and rejects anything VkOf cannot map to a Windows virtual-key code, so
 * stored, compared and looked-up keys share one form. Save writes the overrides and Load rebuilds
 * them from the store, including after a change made elsewhere. AcceptBackground is a separate
 * pure rule for the background mode.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelreLio.Kit.Core;

/// <summary>
/// A keyboard shortcut's identity and behaviour are the kit's; its <i>key</i> is the streamer's.
/// The key sits in a setting and rebinds without a rebuild. Modifier chords are bindable and routable.
///
/// The store holds one JSON object, action id → key, so an added shortcut needs no schema change.
/// </summary>
public sealed class KeyBindings
{
    public const string SettingKey = "keys.bindings";

    /// <summary>The modifiers <see cref="Normalize"/> understands. Shift is accepted and
    /// bindable, but <see cref="VkOf"/> only resolves it as part of a longer chain, so a lone
    /// "shift" never arrives as a key code.</summary>
    public const int Shift = 1, Ctrl = 2, Alt = 4;

    /// <summary>An action registers a default key; an override in the store replaces it, and
    /// resetting removes the override rather than writing the default back.</summary>
    public sealed class Action { public string Id; public string LabelKey; public string Default; }

    /// <summary>
    /// Register the schema rows for <see cref="SettingKey"/> and <see cref="BackgroundKey"/>.
    /// Call before the store is read — a key that has no row has no default.
    /// Hidden: the Hotkeys tab draws the controls itself, and a second editor would fight it.
    /// </summary>
    public static void RegisterSetting(SettingsSchema s)
    {
        // Both rows are hidden from the generic settings editor. The bindings row defaults to an
        // empty JSON object, meaning no overrides.
        s.Add(new SettingDef {
            Key = SettingKey, Group = "hotkeys", Kind = SettingKind.Text, Default = "{}",
            LabelKey = "set.keys.bindings", HelpKey = "set.keys.bindings.help", Hidden = true });
        s.Add(new SettingDef {
            Key = BackgroundKey, Group = "hotkeys", Kind = SettingKind.Choice,
            Default = BackgroundTools, Choices = BackgroundModes,
            LabelKey = "set.keys.background", HelpKey = "set.keys.background.help", Hidden = true });
    }

    /// <summary>
    /// The background mode: "tools", "all" or "off". See <see cref="AcceptBackground"/>.
    /// </summary>
    public const string BackgroundKey = "keys.background", BackgroundTools = "tools", BackgroundAll = "all", BackgroundOff = "off";

    public static readonly string[] BackgroundModes = [BackgroundTools, BackgroundAll, BackgroundOff];

    /// <summary>
    /// The gate itself, kept pure so the host and its tests can never disagree: "all" accepts
    /// every event, "off" none, and any other mode only events flagged <paramref name="injected"/>.
    /// </summary>
    public static bool AcceptBackground(string mode, bool injected) =>
        mode == BackgroundAll || (mode != BackgroundOff && injected);

    readonly SettingsStore _store;
    readonly List<Action> _actions = new();
    readonly Dictionary<string, string> _override = new();
    bool _loading; // our own write re-raises the store's Changed; that one is ignored

    public KeyBindings(SettingsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Load runs before the store handler is attached, so the initial read raises no Changed.
        Load();
        // Saved elsewhere (the settings page) / loaded later: pick it up.
        _store.Changed += k => { if (k == SettingKey && !_loading) { Load(); Changed?.Invoke(); } };
    }

    /// <summary>Fires after any store or register change, so a panel refreshes its rows.</summary>
    public event System.Action? Changed;

    /// <summary>The declared actions, in registration order. Do not mutate.</summary>
    public IReadOnlyList<Action> Actions => _actions;

    /// <summary>
    /// Declare a shortcut. Validates <paramref name="defaultKey"/>. Re-registering an id updates it
    /// in place without changing the stored order.
    /// </summary>
    public void Register(string actionId, string labelKey, string defaultKey)
    {
        if (string.IsNullOrEmpty(actionId))
        {
            throw new ArgumentException("action id");
        }
        // Normalizing the default lets Bind and KeyOf compare like with like: a default of
        // "Ctrl+A" is kept as "ctrl+a".
        var def = Normalize(defaultKey); // throws on a key that can't ride a setting
        // Ids stay unique because a second Register for the same id updates the existing row.
        var a = _actions.Find(x => x.Id == actionId);
        if (a == null)
        {
            _actions.Add(new Action { Id = actionId, LabelKey = labelKey, Default = def });
        }
        else
        {
            a.LabelKey = labelKey;
            a.Default = def;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Bind a key, or clear the shortcut with <c>""</c>. Storing the default clears any
    /// override, so every pack keeps its own shipped defaults. Invalid keys throw.
    /// </summary>
    public void Bind(string actionId, string key)
    {
        var a = _actions.Find(x => x.Id == actionId) ?? throw new ArgumentException("unknown action: " + actionId);
        var k = Normalize(key);
        // Binding "ctrl+a" to an action whose default is "ctrl+a" removes the override, so a later
        // change of default applies. Binding "" differs from any non-empty default, so it is
        // stored as an override and leaves the action with no shortcut.
        if (k == a.Default)
        {
            _override.Remove(actionId);
        }
        else
        {
            _override[actionId] = k;
        }
        Save();
    }

    public void ResetAll()
    {
        _override.Clear();
        Save();
    }

    /// <summary>The effective key for an action — override if there is one, else its default.</summary>
    public string KeyOf(string actionId) =>
        _override.TryGetValue(actionId ?? "", out var k) ? k : (_actions.Find(x => x.Id == actionId)?.Default ?? "");

    /// <summary>Action ids bound to a key, in registration order. "" or an invalid key yields none.</summary>
    public IReadOnlyList<string> ActionsFor(string key)
    {
        var r = new List<string>();
        string k;
        // A key that cannot be parsed yields an empty list instead of an exception, so callers can
        // pass unchecked text.
        try { k = Normalize(key); }
        catch (ArgumentException) { return r; }
        if (k.Length == 0)
        {
            return r;
        }

        foreach (var a in _actions)
        {
            // Only registered actions are walked, so an override stored for an unregistered id
            // never matches here.
            if (KeyOf(a.Id) == k)
            {
                r.Add(a.Id);
            }
        }
        return r;
    }

    /// <summary>
    /// Pairs of actions whose effective keys collide, in registration order. "" is the empty
    /// shortcut, not a claim on one.
    /// </summary>
    public IReadOnlyList<(string, string)> Conflicts()
    {
        var r = new List<(string, string)>();
        for (var i = 0; i < _actions.Count; i++)
        {
            for (var j = i + 1; j < _actions.Count; j++)
            {
                var ki = KeyOf(_actions[i].Id);
                // Every pair is compared, so three actions on one key give three pairs: (a, b),
                // (a, c) and (b, c).
                if (ki.Length > 0 && ki == KeyOf(_actions[j].Id))
                {
                    r.Add((_actions[i].Id, _actions[j].Id));
                }
            }
        }
        return r;
    }

    /// <summary>True when this action's key collides with another action's.</summary>
    public bool InConflict(string actionId)
    {
        foreach (var (a, b) in Conflicts())
        {
            if (a == actionId || b == actionId)
            {
                return true;
            }
        }
        return false;
    }

    void Save()
    {
        var o = new JObject();
        foreach (var kv in _override)
        {
            o[kv.Key] = kv.Value;
        }

        // While the flag is set, the store's Changed callback skips Load, since the overrides
        // already match what was written. The finally block clears the flag even if Set throws.
        _loading = true;
        try { _store.Set(SettingKey, o.ToString(Formatting.None)); }
        finally { _loading = false; }
        // Changed is raised here directly, once per save.
        Changed?.Invoke();
    }

    void Load()
    {
        // The overrides are cleared first, so a missing or malformed setting leaves only the
        // defaults.
        _override.Clear();
        JObject? o = null;
        try { o = JToken.Parse(_store.Get<string>(SettingKey)) as JObject; } catch (Exception) { /* missing row / bad json */ }
        if (o == null)
        {
            return;
        }

        foreach (var p in o.Properties())
        {
            // Non-string values are skipped.
            if (p.Value.Type != JTokenType.String)
            {
                continue;
            }
            var k = (string?)p.Value;
            // Overrides are not checked against registered actions, so an id registered later
            // still picks up its saved key.
            try { _override[p.Name] = Normalize(k); }
            catch (ArgumentException) { /* a key that no longer parses — drop it, back to the default */ }
        }
    }

    /// <summary>Named keys and their Windows virtual-key codes.</summary>
    static readonly System.Collections.Generic.Dictionary<string, int> Named = new()
    {
        ["space"] = 32, ["enter"] = 13, ["tab"] = 9, ["backspace"] = 8,
        ["insert"] = 45, ["delete"] = 46, ["home"] = 36, ["end"] = 35,
        ["pageup"] = 33, ["pagedown"] = 34,
        ["leftarrow"] = 37, ["uparrow"] = 38, ["rightarrow"] = 39, ["downarrow"] = 40,
    };

    /// <summary>
    /// Lower-cased and trimmed, modifiers in a fixed order; "" is the empty key (an action bound
    /// to nothing). Anything else must resolve to a key code, or this throws — a key that cannot be
    /// matched against must not be accepted. A modifier with no base key ("ctrl+") throws too.
    /// </summary>
    public static string Normalize(string? key)
    {
        // TryParse accepts blank input as the empty key with no base, which is returned as "".
        if (!TryParse(key, out var mods, out var b))
        {
            throw new ArgumentException("not a key: " + key);
        }

        if (b.Length == 0)
        {
            return "";
        }

        // The fixed modifier order turns both "Shift+Ctrl+F5" and "ctrl+shift+f5" into
        // "ctrl+shift+f5".
        return ((mods & Ctrl) != 0 ? "ctrl+" : "") + ((mods & Alt) != 0 ? "alt+" : "") + ((mods & Shift) != 0 ? "shift+" : "") + b;
    }

    /// <summary>
    /// Split "ctrl+7" into its modifier flags and base. A false return means the string cannot be
    /// a key at all: anything VkOf understands rides.
    /// </summary>
    public static bool TryParse(string? key, out int mods, out string baseKey)
    {
        mods = 0;
        baseKey = "";
        var k = (key ?? "").Trim().ToLowerInvariant();
        if (k.Length == 0)
        {
            return true; // the empty key, to clear
        }

        // Every part but the last must be a modifier, and the last must map to a key code. "ctrl+"
        // splits into "ctrl" and "", and "" fails VkOf; a lone "shift" is the last part, so it is
        // tested as a base key and rejected. A repeated modifier such as "ctrl+ctrl+a" sets the
        // same flag twice.
        var parts = k.Split('+');
        for (var i = 0; i < parts.Length; i++)
        {
            // Trimming each part lets "ctrl + a" parse the same as "ctrl+a".
            var p = parts[i].Trim();
            var last = i == parts.Length - 1;
            if (!last)
            {
                if (p == "shift")
                {
                    mods |= Shift;
                }
                else if (p == "ctrl")
                {
                    mods |= Ctrl;
                }
                else if (p == "alt")
                {
                    mods |= Alt;
                }
                else
                {
                    return false; // an unknown modifier is an unknown key
                }

                continue;
            }
            if (VkOf(p) == 0)
            {
                return false;
            }

            baseKey = p;
        }
        return true;
    }

    /// <summary>
    /// Map a normalized key name to a Windows virtual-key code (the value of WM_KEYDOWN's wParam
    /// and <c>KBDLLHOOKSTRUCT.vkCode</c>), or 0 when the name is not reachable here. Letters and
    /// digits are single characters; F1-F12, numpad digits and the named keys cover what a streamer
    /// would bind, and the punctuation set is absent — a punctuation key's code varies by keyboard
    /// layout, so none is offered as editable.
    /// </summary>
    public static int VkOf(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }

        if (name!.Length == 1)
        {
            var c = name[0];
            if (c >= 'a' && c <= 'z')
            {
                // 0x41 is the code for A, so "c" gives 0x43. Digits likewise start at 0x30.
                return 0x41 + (c - 'a');
            }

            if (c >= '0' && c <= '9')
            {
                return 0x30 + (c - '0');
            }

            return 0;
        }

        // The round-trip test rejects spellings that int.TryParse accepts, such as "f01" or "f 1".
        // "f12" gives 0x7B.
        if (name[0] == 'f' && int.TryParse(name.Substring(1), out var f) && f >= 1 && f <= 12 && name == "f" + f)
        {
            return 0x70 + (f - 1);
        }

        // "numpad5" gives 0x65, and longer names such as "numpad10" fail the length test.
        if (name.StartsWith("numpad") && name.Length == 7 && name[6] >= '0' && name[6] <= '9')
        {
            return 0x60 + (name[6] - '0');
        }

        if (Named.TryGetValue(name, out var v))
        {
            return v;
        }

        return 0;
    }
}
