/*
 * Registers the game's options with the settings schema and reshapes rows the schema already
 * holds. Register first adds the game rows through small typed helpers, then hides, regroups or
 * retunes existing rows it finds by key. Every helper goes through Add, so each row's label and
 * help keys come from its own key. On gives other code a quick boolean switch.
 */
using BelreLio.Kit;
using BelreLio.Kit.Core;
using UnityEngine;

namespace HoldTheGate
{
    public sealed class HtgSettings : MonoBehaviour, IGameSettingsProvider
    {
        /// <summary>
        /// 28 equals the rows Register adds itself: 25 in the match, viewers, display and camera
        /// groups plus the three hidden carriers.
        /// </summary>
        public const int Count = 28;
        public const string ShowNameplates = "show.nameplates";
        public const string ShowBolts = "show.bolts";
        public const string GiftsKey = "gifts.map";
        public const string RosterKey = "roster.stats";
        public const string GuideKey = "guide.seen";

        /// <summary>
        /// Returns true when the host, its settings or its schema are missing, and also for keys
        /// not in the schema, so an unknown switch reads as on. Only a registered key reads its
        /// stored bool.
        /// </summary>
        public static bool On(string key)
        {
            KitHost h = KitHost.I;
            if (h == null || h.Settings == null || h.Schema == null) return true;
            SettingDef d = h.Schema.Find(key);
            return d == null || h.Settings.Get<bool>(key);
        }

        public void Register(SettingsSchema s)
        {
            //match
            Choice(s, "match", "mode", "siege", false, "siege", "troy");
            Choice(s, "match", "bestOf", "3", false, "1", "3", "5");
            Bool(s, "match", "zeusWrath", true, false);
            Bool(s, "match", "autoSpawn", true, false);
            Int(s, "match", "autoSpawnSeconds", 20, 5, 120, false);
            Int(s, "match", "autoSpawnLevel", 1, 1, 3, false);
            // Int arguments are default, min, max, live flag and step: citadelHp defaults to 20000
            // within 5000 to 100000, in steps of 1000, without live apply.
            Int(s, "match", "citadelHp", 20000, 5000, 100000, false, 1000);
            Int(s, "match", "idlePauseMinutes", 10, 1, 60, true);
            //viewers
            Int(s, "viewers", "commentCooldown", 10, 1, 60, true);
            Int(s, "viewers", "commentDamage", 120, 0, 1000, true, 10);
            // Float takes its step before the live flag, unlike Int: boltRadius runs 1 to 8 in
            // steps of 0.5 with live apply on.
            Float(s, "viewers", "boltRadius", 3d, 1d, 8d, 0.5, true);
            Int(s, "viewers", "likesPerFavor", 300, 50, 5000, true, 50);
            Int(s, "viewers", "favorBuffPercent", 20, 5, 100, true, 5);
            Int(s, "viewers", "favorSeconds", 15, 5, 60, true);
            Int(s, "viewers", "followLevel", 2, 1, 4, true);
            Int(s, "viewers", "shareHealPercent", 5, 0, 30, true);
            Int(s, "viewers", "shareShieldSeconds", 10, 0, 30, true);
            //display
            Int(s, "display", "maxUnits", 120, 40, 300, false, 10);
            Choice(s, "display", "nameTags", "all", true, "all", "gifts", "off");
            Bool(s, "display", "damageNumbers", true);
            Bool(s, "display", ShowNameplates, true);
            Bool(s, "display", ShowBolts, true);
            //camera
            Choice(s, "camera", "cameraStart", "overview", true, "overview", "follow", "orbit");
            Int(s, "camera", "orbitSeconds", 40, 15, 120, true, 5);
            Float(s, "camera", "mouseSensitivity", 1d, 0.3d, 3d, 0.1d);
            //hidden carriers: data kept in settings
            Hide(s, new SettingDef { Key = GiftsKey, Group = "gifts", Kind = SettingKind.Text, Default = "", Max = 0d });
            Hide(s, new SettingDef { Key = RosterKey, Group = "gifts", Kind = SettingKind.Text, Default = "", Max = 0d, LiveApply = false });
            Hide(s, new SettingDef { Key = GuideKey, Group = "general", Kind = SettingKind.Bool, Default = false });
            //retuned kit defaults
            SettingDef round = s.Find("roundSeconds");
            if (round != null) { round.Default = 180; round.Min = 90; round.Max = 600; round.Step = 10; round.Group = "match"; }
            SettingDef teams = s.Find("teamCount");
            // teamCount defaults to 2 and is hidden from the panel.
            if (teams != null) { teams.Default = 2; teams.Hidden = true; }
            // The first two join keywords get defaults of 1 and 2 and are hidden further down, so
            // they carry these values without a visible row.
            SettingDef kw1 = s.Find("joinKeywords1");
            if (kw1 != null) kw1.Default = "1";
            SettingDef kw2 = s.Find("joinKeywords2");
            if (kw2 != null) kw2.Default = "2";
            //removed kit features and unused kit displays hidden from the panel
            foreach (string hide in new[] { "joinKeywords3", "joinKeywords4", "difficulty" })
            {
                SettingDef d = s.Find(hide);
                if (d != null) d.Hidden = true;
            }
            //style and map have single choices now
            SettingDef style = s.Find("style");
            // Replacing Choices leaves a single allowed value, which is also made the default.
            if (style != null) { style.Choices = new[] { "greek" }; style.Default = "greek"; }
            SettingDef map = s.Find("map");
            if (map != null) { map.Choices = new[] { "colosseum" }; map.Default = "colosseum"; }
            // For both HUD panels, the visible row defaults to off and is hidden with its x and y
            // rows, for example hud.leaderboard.x.
            foreach (string panel in new[] { "leaderboard", "giftList" })
            {
                SettingDef vis = s.Find("hud." + panel + ".visible");
                if (vis != null) { vis.Default = false; vis.Hidden = true; }
                foreach (string xy in new[] { "x", "y" })
                {
                    SettingDef d = s.Find("hud." + panel + "." + xy);
                    if (d != null) d.Hidden = true;
                }
            }
            //hidden kit features: unused settings left in the schema
            foreach (string h in new[] { "giftPower", "lastSecondsBoost", "lastSecondsWindow", "lockTeams", "likePower", "joinKeywords1", "joinKeywords2" })
            {
                SettingDef d = s.Find(h);
                if (d != null) d.Hidden = true;
            }
            // Runs over the whole schema, the game rows added above included, hiding every key
            // that starts with "key." by ordinal comparison.
            foreach (SettingDef d in s.Defs) if (d.Key.StartsWith("key.", System.StringComparison.Ordinal)) d.Hidden = true;
            SettingDef gl = s.Find("giftListPosition");
            if (gl != null) gl.Hidden = true;
        }

        /// <summary>
        /// Every row gets its label and help keys from its own key.
        /// </summary>
        private static void Add(SettingsSchema s, SettingDef d)
        {
            // For example boltRadius gets set.boltRadius and set.boltRadius.help.
            d.LabelKey = "set." + d.Key;
            d.HelpKey = "set." + d.Key + ".help";
            s.Add(d);
        }

        private static void Hide(SettingsSchema s, SettingDef d)
        {
            d.Hidden = true;
            Add(s, d);
        }

        private static void Bool(SettingsSchema s, string g, string k, bool def, bool live = true)
        {
            Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Bool, Default = def, LiveApply = live });
        }

        private static void Int(SettingsSchema s, string g, string k, int def, int min, int max, bool live = true, int step = 1)
        {
            Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Int, Default = def, Min = min, Max = max, Step = step, LiveApply = live });
        }

        private static void Float(SettingsSchema s, string g, string k, double def, double min, double max, double step, bool live = true)
        {
            Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Float, Default = def, Min = min, Max = max, Step = step, LiveApply = live });
        }

        private static void Choice(SettingsSchema s, string g, string k, string def, bool live, params string[] c)
        {
            Add(s, new SettingDef { Key = k, Group = g, Kind = SettingKind.Choice, Default = def, Choices = c, LiveApply = live });
        }

        //floor for the idle pause minutes
        public const int MinIdleMinutes = 1;
    }
}
