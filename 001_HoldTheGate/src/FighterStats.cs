namespace HoldTheGate
{
    public sealed class FighterStats
    {
        public double Hp, Armor, Shield, ShieldRegen;
        public double Attack, AttackInterval, Range;
        /// <summary>Movement speed (units per second).</summary>
        public double Speed;
        public double SkillPower, SkillRadius, SkillCooldown;
        /// <summary>
        /// Shallow copy. Every field is a double, so the copy is independent.
        /// </summary>
        public FighterStats Clone() => (FighterStats)MemberwiseClone();
    }
}
