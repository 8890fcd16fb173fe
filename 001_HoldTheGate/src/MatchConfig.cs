/*
 * Holds every match and arena setting with its default, and builds a config from a loosely typed
 * dictionary of settings. Each key is converted with invariant culture and clamped to a fixed
 * range. A key that is absent, null or unconvertible keeps its default. CopyFrom copies values
 * onto an existing instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace HoldTheGate
{
    public sealed class MatchConfig
    {
        public MatchMode Mode = MatchMode.Siege;
        public int BestOf = 3;
        public double RoundSeconds = 180;
        public double CountdownSeconds = 5;
        public double IntermissionSeconds = 12;
        public bool ZeusWrath = true;
        public double WrathSeconds = 60;            // last N seconds
        public double WrathStrikeEvery = 2.5;
        public double WrathStrikeDamage = 400;
        public bool AutoSpawn = true;
        public double AutoSpawnSeconds = 20;
        public int AutoSpawnLevel = 1;

        /// <summary>
        /// Nested arena settings; CopyFrom writes four of their fields into this instance instead
        /// of replacing it.
        /// </summary>
        public ArenaConfig Arena = new ArenaConfig();

        public void CopyFrom(MatchConfig o)
        {
            // A null source leaves every value unchanged.
            if (o == null) return;
            Mode = o.Mode; BestOf = o.BestOf; RoundSeconds = o.RoundSeconds;
            CountdownSeconds = o.CountdownSeconds; IntermissionSeconds = o.IntermissionSeconds;
            ZeusWrath = o.ZeusWrath; WrathSeconds = o.WrathSeconds;
            WrathStrikeEvery = o.WrathStrikeEvery; WrathStrikeDamage = o.WrathStrikeDamage;
            AutoSpawn = o.AutoSpawn; AutoSpawnSeconds = o.AutoSpawnSeconds; AutoSpawnLevel = o.AutoSpawnLevel;
            Arena.HalfX = o.Arena.HalfX; Arena.HalfZ = o.Arena.HalfZ;
            Arena.CitadelHp = o.Arena.CitadelHp; Arena.UnitCapPerSide = o.Arena.UnitCapPerSide;
        }

        public static MatchConfig From(IReadOnlyDictionary<string, object> s)
        {
            var c = new MatchConfig();
            if (s == null) return c;
            // Only the exact lowercase text troy selects Troy; any other value, including another
            // letter case, gives Siege.
            c.Mode = Str(s, "mode", "siege") == "troy" ? MatchMode.Troy : MatchMode.Siege;
            // Clamped to 1..9, and fractional input is rounded to even, so 2.5 becomes 2.
            c.BestOf = Int(s, "bestOf", c.BestOf, 1, 9);
            c.RoundSeconds = Num(s, "roundSeconds", c.RoundSeconds, 20, 900);
            c.CountdownSeconds = Num(s, "countdownSeconds", c.CountdownSeconds, 0, 60);
            c.IntermissionSeconds = Num(s, "intermissionSeconds", c.IntermissionSeconds, 0, 120);
            c.ZeusWrath = Bool(s, "zeusWrath", c.ZeusWrath);
            c.WrathSeconds = Num(s, "wrathSeconds", c.WrathSeconds, 5, 300);
            c.WrathStrikeEvery = Num(s, "wrathStrikeEvery", c.WrathStrikeEvery, 0.5, 30);
            c.WrathStrikeDamage = Num(s, "wrathStrikeDamage", c.WrathStrikeDamage, 0, 5000);
            c.AutoSpawn = Bool(s, "autoSpawn", c.AutoSpawn);
            c.AutoSpawnSeconds = Num(s, "autoSpawnSeconds", c.AutoSpawnSeconds, 2, 120);
            c.AutoSpawnLevel = Int(s, "autoSpawnLevel", c.AutoSpawnLevel, 1, Roster.Levels);
            // These two keys differ from the field names: citadelHp and maxUnits.
            c.Arena.CitadelHp = Num(s, "citadelHp", c.Arena.CitadelHp, 1000, 200000);
            c.Arena.UnitCapPerSide = Int(s, "maxUnits", c.Arena.UnitCapPerSide, 10, 400);
            return c;
        }

        /// <summary>
        /// A key that is present with a null value counts as missing.
        /// </summary>
        private static bool Has(IReadOnlyDictionary<string, object> s, string k, out object v)
        { return s.TryGetValue(k, out v) && v != null; }
        private static string Str(IReadOnlyDictionary<string, object> s, string k, string d)
        { object v; return Has(s, k, out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : d; }
        private static bool Bool(IReadOnlyDictionary<string, object> s, string k, bool d)
        { try { object v; return Has(s, k, out v) ? Convert.ToBoolean(v, CultureInfo.InvariantCulture) : d; } catch (Exception) { return d; } }
        private static double Num(IReadOnlyDictionary<string, object> s, string k, double d, double min, double max)
        { try { object v; return Has(s, k, out v) ? Math.Max(min, Math.Min(max, Convert.ToDouble(v, CultureInfo.InvariantCulture))) : d; } catch (Exception) { return d; } }
        private static int Int(IReadOnlyDictionary<string, object> s, string k, int d, int min, int max)
        { return (int)Math.Round(Num(s, k, d, min, max)); }
    }
}
