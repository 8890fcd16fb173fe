namespace HoldTheGate
{
    public sealed class Fighter
    {
        public int Id;
        public Side Side;
        public int Level;
        public string Owner;        // who summoned it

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
}
