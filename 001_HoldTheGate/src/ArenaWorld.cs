/*
 * Plain data shared by the arena: citadels, fighters and their stat blocks.
 */
using System;
using BelreLio.Kit.Core;

namespace HoldTheGate
{
    public sealed class Citadel
    {
        public Side Side;
        public double X, Z;
        public double Hp, MaxHp;
        public double ShieldHp;     // シェアのご褒美。一時的
        public double ShieldLeft;
        /// <summary>
        /// Returns 0 when MaxHp is not positive, so an unset citadel never divides by zero.
        /// </summary>
        public double Ratio => MaxHp > 0 ? Hp / MaxHp : 0;
    }

    public sealed class Fighter
    {
        public int Id;
        public Side Side;
        public int Level;
        public string Owner;        // 呼んだ人

        public double X, Z, Hp, Shield, Stun;
        public bool Alive = true;
        /// <summary>
        /// Damage multiplier raised by ArenaGame boosts and capped there at 3.
        /// </summary>
        public double DpsMul = 1;
        public FighterStats Stats;
        /// <summary>
        /// Grows with level, from 0.75 at level 1 to 1.65 at level 7.
        /// </summary>
        public double Radius => 0.6 + 0.15 * Level;

        public int TargetId { get; internal set; } = -1;
        public double DotLeft, DotPerSec;
        public double SkillReadyAt { get; internal set; }

        internal int SkillCasts;
        internal double SinceHit = 99;
        internal double Cooldown;
        internal double GoalX, GoalZ, GoalRange, GoalContact;
        internal bool HasGoal, Engaged;
    }

    public sealed class FighterStats
    {
        public double Hp, Armor, Shield, ShieldRegen;
        public double Attack, AttackInterval, Range;
        /// <summary>移動速度（単位/秒）。</summary>
        public double Speed;
        public double SkillPower, SkillRadius, SkillCooldown;
        /// <summary>
        /// Shallow copy. Every field is a double, so the copy is independent.
        /// </summary>
        public FighterStats Clone() => (FighterStats)MemberwiseClone();
    }
}
