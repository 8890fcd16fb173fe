/*
 * Checks the server URL and registers the settings every kit game shares. IsAllowedServer accepts
 * only an https URL on one fixed domain or its subdomains, or a local host in dev mode. It
 * rebuilds an accepted URL as scheme, host and any non-default port, and SafeServer falls back to
 * the default when a URL is rejected. Register adds each common setting to a SettingsSchema
 * through small typed helpers that fill in localization keys. The schema rejects duplicate keys,
 * so registering twice into one schema throws.
 */
using System;

namespace BelreLio.Kit.Core
{
    public static class KitSettings
    {
        public const string DefaultServer = "https://belrelio.example";

        /// <summary>
        /// The only allowed server domain (https, the domain or its subdomains); in dev, localhost is allowed too.
        /// </summary>
        private const string ServerDomain = "belrelio.example";

        public static bool IsAllowedServer(string value, bool dev, out string normalized)
        {
            // The default is set first, so every false return still leaves a usable value in
            // normalized.
            normalized = DefaultServer;
            // Blank, relative or unparsable values are rejected.
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri u))
                return false;
            // URLs carrying user info before the host are rejected.
            if (!string.IsNullOrEmpty(u.UserInfo)) return false;
            string host = (u.Host ?? "").ToLowerInvariant();
            bool localDev = dev && (host == "localhost" || host == "127.0.0.1")
                && (u.Scheme == "http" || u.Scheme == "https");
            // The leading dot means a real subdomain matches, but a host that merely ends with the
            // domain's text without a dot before it does not.
            bool official = u.Scheme == "https"
                && (host == ServerDomain || host.EndsWith("." + ServerDomain, StringComparison.Ordinal));
            if (!localDev && !official) return false;
            // Path, query, fragment and trailing slash are dropped, and the port is kept only when
            // non-default, e.g. 8443 gives ":8443" while 443 on https adds nothing.
            normalized = u.Scheme + "://" + host + (u.IsDefaultPort ? "" : ":" + u.Port);
            return true;
        }

        public static string SafeServer(string value, bool dev)
            => IsAllowedServer(value, dev, out string s) ? s : DefaultServer;

        /// <summary>
        /// The settings every kit game uses — registered once so a setting's meaning can never split across games.
        /// <c>group</c> is a layout hint the UI may bucket by; it carries no meaning of its own.
        /// </summary>
        public static void Register(SettingsSchema s)
        {
            // The language default "en" is in Languages, but Add does not check that a default is
            // among its choices.
            Choice(s, "general", "lang", "en", Languages);
            // Rounds and round length pass live false, so they take effect at the next match or
            // round. Other Int calls default to live, and the remaining helpers keep SettingDef's
            // LiveApply of true.
            Int(s, "general", "rounds", 3, 1, 9, false);
            Int(s, "general", "roundSeconds", 180, 30, 1800, false);
            Choice(s, "general", "difficulty", "normal", new[] { "easy", "normal", "hard", "extreme" });
            Text(s, "general", "title", "", 40);

            Bool(s, "gifts", "giftListVisible", true);
            Choice(s, "gifts", "giftListPosition", "right", new[] { "left", "right", "bottom" });
            Bool(s, "gifts", "showGifterToast", true);
            Float(s, "gifts", "giftPower", 1.0, 0.25, 4.0, 0.25);
            Float(s, "gifts", "lastSecondsBoost", 2.0, 1.0, 5.0, 0.5);
            Int(s, "gifts", "lastSecondsWindow", 10, 0, 60);

            // Join words per team, comma-separated.
            Int(s, "teams", "teamCount", 2, 1, 4, false);
            // Each default is a comma-separated keyword list, and the 60-character limit covers
            // the whole list.
            Text(s, "teams", "joinKeywords1", "1,đỏ,red", 60);
            Text(s, "teams", "joinKeywords2", "2,xanh,blue", 60);
            Text(s, "teams", "joinKeywords3", "3,vàng,yellow", 60);
            Text(s, "teams", "joinKeywords4", "4,tím,purple", 60);
            Bool(s, "teams", "lockTeams", true);
            Float(s, "teams", "likePower", 1.0, 0.0, 4.0, 0.25);

            Int(s, "audio", "volMaster", 80, 0, 100);
            Int(s, "audio", "volMusic", 50, 0, 100);
            Int(s, "audio", "volSfx", 80, 0, 100);
            Int(s, "audio", "volVoice", 80, 0, 100);

            Choice(s, "display", "style", "default", new[] { "default" });
            Choice(s, "display", "map", "default", new[] { "default" });
            Choice(s, "display", "quality", "auto", new[] { "auto", "low", "med", "high", "ultra" });
            Choice(s, "display", "resolution", "1920x1080", new[] { "1280x720", "1920x1080", "2560x1440", "1080x1920" });
            Int(s, "display", "fpsCap", 60, 30, 144);
            Choice(s, "display", "chromaKey", "none", new[] { "none", "green", "transparent" });
            Float(s, "display", "hudScale", 1.0, 0.5, 2.0, 0.1);
            Bool(s, "display", "screenShake", true);
            Bool(s, "display", "showEventToasts", true);
            // Each widget gets three keys, e.g. "hud.status.visible", "hud.status.x" and
            // "hud.status.y". x and y default to -1, the bottom of their range.
            foreach (string w in HudWidgets)
            {
                Bool(s, "display", "hud." + w + ".visible", true);
                Float(s, "display", "hud." + w + ".x", -1, -1, 1, 0.01);
                Float(s, "display", "hud." + w + ".y", -1, -1, 1, 0.01);
            }

            // Registers key.testTier1 to key.testTier7, bound to Digit1 to Digit7.
            for (int i = 1; i <= 7; i++) Key(s, "key.testTier" + i, "Digit" + i);
            Key(s, "key.settings", "F1");
            Key(s, "key.reset", "F5");
            Key(s, "key.pause", "F2");
            // This goes into the same schema, so any key it registers must differ from these or
            // Add throws.
            KeyBindings.RegisterSetting(s);

            // The server URL is device-local and hidden.
            Add(s, new SettingDef { Key = "server", Group = "connection", Kind = SettingKind.Text, Default = DefaultServer, Max = 200, Hidden = true, DeviceLocal = true });
            Bool(s, "connection", "useVirtualViewers", false);
            Int(s, "connection", "virtualAudience", 40, 1, 500);
        }

        /// <summary>
        /// E.g. "roundSeconds" gives the label key "set.roundSeconds" and the help key
        /// "set.roundSeconds.help".
        /// </summary>
        static string L(string key) => "set." + key;

        // These helpers keep `Add(s, new SettingDef{...})` sites short; Add fills the label and help keys.
        static void Add(SettingsSchema s, SettingDef d)
        {
            // Any label or help key set on the def beforehand is overwritten.
            d.LabelKey = L(d.Key); d.HelpKey = L(d.Key) + ".help";
            s.Add(d);
        }

        /// <summary>
        /// Default is boxed as the kind's own type: bool here, int from Int, double from Float, and
        /// string from Choice, Text and Key.
        /// </summary>
        static void Bool(SettingsSchema s, string g, string k, bool def)
            => Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Bool, Default = def });

        /// <summary>
        /// <paramref name="live"/>: applied while running (default) or only at the next match/round.
        /// </summary>
        static void Int(SettingsSchema s, string g, string k, int def, int min, int max, bool live = true)
            => Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Int, Default = def, Min = min, Max = max, Step = 1, LiveApply = live });

        /// <summary>
        /// Float sets no LiveApply, so every float setting stays live.
        /// </summary>
        static void Float(SettingsSchema s, string g, string k, double def, double min, double max, double step)
            => Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Float, Default = def, Min = min, Max = max, Step = step });

        static void Choice(SettingsSchema s, string g, string k, string def, string[] c)
            => Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Choice, Default = def, Choices = c });

        /// <summary>
        /// For text, Max is the length limit, and Min and Step stay 0.
        /// </summary>
        static void Text(SettingsSchema s, string g, string k, string def, int max)
            => Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Text, Default = def, Max = max });

        /// <summary>
        /// Every hotkey lands in the "hotkeys" group with a key-name default.
        /// </summary>
        static void Key(SettingsSchema s, string k, string def)
            => Add(s, new SettingDef { Key = k, Group = "hotkeys", Kind = SettingKind.Key, Default = def });

        public static readonly string[] Languages = { "vi", "en", "id", "th", "pt", "es" };
        /// <summary>
        /// Drives the per-widget loop in Register; adding a name adds its three settings.
        /// </summary>
        public static readonly string[] HudWidgets = { "status", "leaderboard", "giftList", "toasts", "vote" };
    }
}
