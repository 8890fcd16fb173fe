/*
 * Stores per-level fighter stats for each side, seven levels each, seeded from a fixed table and
 * from the cooldowns in Skills. Set and CopyFrom store clones of what they are given. The roster
 * round-trips through JSON and falls back to the default table on any malformed input.
 */
using System;
using Newtonsoft.Json;

namespace HoldTheGate
{
    public sealed class Roster
    {
        public const int Levels = 7;

        private readonly FighterStats[] _olympus = new FighterStats[Levels];
        private readonly FighterStats[] _hades = new FighterStats[Levels];

        //            hp      armor shield shReg atk   atkInt  range speed skPow skRad
        private static readonly double[][] Table =
        {
            new double[]{  240,    0,    0,    0,  20,  1.0,   2.5, 4.5,   40,  0 },
            new double[]{  470, 0.05,    0,    0,  32,  1.0,   2.5, 4.5,   60,  4 },
            new double[]{  800, 0.10,   60,    4,  52,  1.1,   3.0, 4.275, 100, 5 },
            new double[]{ 1500, 0.15,  150,    8,  85,  1.1,   3.0, 4.05,  240, 6 },
            new double[]{ 3200, 0.20,  380,   18, 170,  1.2,   3.5, 3.75,  300, 7 },
            new double[]{ 5600, 0.25,  800,   35, 230,  1.2,   4.0, 3.375, 420, 8 },
            new double[]{ 8000, 0.30, 1200,   50, 260,  1.3,   4.5, 2.850, 650,10 },
        };

        /// <summary>
        /// Clamps out-of-range levels instead of throwing: level 0 maps to index 0 and level 9 to
        /// index 6.
        /// </summary>
        private static int Idx(int level) { return Math.Max(1, Math.Min(Levels, level)) - 1; }

        /// <summary>
        /// Returns the stored instance itself, so changes made to it alter the roster.
        /// </summary>
        public FighterStats Get(Side s, int level)
        {
            return (s == Side.Hades ? _hades : _olympus)[Idx(level)];
        }

        /// <summary>
        /// With linked set, each side receives its own clone of the same stats at that level.
        /// </summary>
        public void Set(Side s, int level, FighterStats st, bool linked)
        {
            int i = Idx(level);
            (s == Side.Hades ? _hades : _olympus)[i] = st.Clone();
            if (linked) (s == Side.Hades ? _olympus : _hades)[i] = st.Clone();
        }

        /// <summary>
        /// Clones every entry from the source; a null source changes nothing.
        /// </summary>
        public void CopyFrom(Roster o)
        {
            if (o == null) return;
            for (int i = 0; i < Levels; i++)
            {
                _olympus[i] = o._olympus[i].Clone();
                _hades[i] = o._hades[i].Clone();
            }
        }

        public static Roster Default()
        {
            var r = new Roster();
            for (int i = 0; i < Levels; i++)
            {
                double[] t = Table[i];
                var st = new FighterStats
                {
                    Hp = t[0], Armor = t[1], Shield = t[2], ShieldRegen = t[3],
                    Attack = t[4], AttackInterval = t[5], Range = t[6], Speed = t[7],
                    SkillPower = t[8], SkillRadius = t[9], SkillCooldown = Skills.Cooldowns[i],
                };
                // Olympus keeps the built object and Hades gets a clone, so the two sides start
                // with separate instances.
                r._olympus[i] = st;
                r._hades[i] = st.Clone();
            }
            return r;
        }

        private sealed class Dto
        {
            public FighterStats[] Olympus;
            public FighterStats[] Hades;
        }

        public string ToJson()
        {
            // Serialized as two arrays of seven entries each, which is the shape FromJson
            // requires.
            return JsonConvert.SerializeObject(new Dto { Olympus = _olympus, Hades = _hades });
        }

        public static Roster FromJson(string json)
        {
            try
            {
                var d = JsonConvert.DeserializeObject<Dto>(json ?? "");
                // Anything other than two complete seven-entry arrays rejects the whole input,
                // instead of mixing defaults with parsed rows.
                if (d == null || d.Olympus == null || d.Hades == null || d.Olympus.Length != Levels || d.Hades.Length != Levels)
                    return Default();
                foreach (var st in d.Olympus) if (st == null) return Default();
                foreach (var st in d.Hades) if (st == null) return Default();
                var r = new Roster();
                for (int i = 0; i < Levels; i++)
                {
                    r._olympus[i] = d.Olympus[i];
                    r._hades[i] = d.Hades[i];
                    // A missing or non-positive cooldown is filled from Skills.Cooldowns for that
                    // level.
                    if (r._olympus[i].SkillCooldown <= 0) r._olympus[i].SkillCooldown = Skills.Cooldowns[i];
                    if (r._hades[i].SkillCooldown <= 0) r._hades[i].SkillCooldown = Skills.Cooldowns[i];
                }
                return r;
            }
            catch (Exception) { return Default(); }
        }
    }
}
