/*
 * Describes each side's level-based skill. Shape, kind name, cooldown and radius multiplier come
 * from per-level tables, and a few levels carry extra effects. Roster reads Cooldowns for its
 * default stats.
 */
namespace HoldTheGate
{
    public sealed class SkillDef
    {
        public Side Side;
        public int Level;
        public SkillShape Shape;
        public string Kind;
        public double StunSeconds;
        public double DotSeconds;
        public double Knockback;
        public double Cooldown;
        public double DamageFactor = 1.0;
        public double RadiusMul = 1.0;
    }

    public static class Skills
    {
        private static readonly SkillShape[] Shapes =
        {
            SkillShape.Single, SkillShape.Circle, SkillShape.Line, SkillShape.Circle,
            SkillShape.Cone, SkillShape.HalfField, SkillShape.Global,
        };
        private static readonly string[] OlympusKinds =
            { "spear", "volley", "charge", "firering", "quake", "tsunami", "storm" };
        private static readonly string[] HadesKinds =
            { "slash", "hexfire", "swoop", "petrify", "gore", "venom", "underworld" };
        public static readonly double[] Cooldowns =
            { 6, 8, 10, 14, 18, 24, 30 };
        public static readonly double[] RadiusMuls =
            { 1.0, 1.0, 1.1, 1.2, 1.35, 1.5, 1.7 };

        public static SkillDef Of(Side s, int level)
        {
            // Levels are clamped to 1..7 before indexing, so Of(Hades, 9) yields the level 7
            // definition with cooldown 30 and radius multiplier 1.7.
            int l = level < 1 ? 1 : level > Roster.Levels ? Roster.Levels : level;
            bool h = s == Side.Hades;
            // Only Hades level 4 stuns, and its damage is scaled by PetrifyDamageFactor. Only
            // Hades level 6 has a damage-over-time duration. Level 5 knocks back on both sides.
            return new SkillDef
            {
                Side = s,
                Level = l,
                Shape = Shapes[l - 1],
                Kind = (h ? HadesKinds : OlympusKinds)[l - 1],
                StunSeconds = (h && l == 4) ? 2.5 : 0,
                DotSeconds = (h && l == 6) ? 4 : 0,
                Knockback = (l == 5) ? 4 : 0,
                DamageFactor = (h && l == 4) ? PetrifyDamageFactor : 1.0,
                Cooldown = Cooldowns[l - 1],
                RadiusMul = RadiusMuls[l - 1],
            };
        }

        public const double PetrifyDamageFactor = 0.35;
    }
}
