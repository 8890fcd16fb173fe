/*
 * Plain data shared by the arena: citadels, fighters and their stat blocks.
 */
namespace HoldTheGate
{
    public sealed class Citadel
    {
        public Side Side;
        public double X, Z;
        public double Hp, MaxHp;
        public double ShieldHp;     // a share's reward, temporary
        public double ShieldLeft;
        /// <summary>
        /// Returns 0 when MaxHp is not positive, so an unset citadel never divides by zero.
        /// </summary>
        public double Ratio => MaxHp > 0 ? Hp / MaxHp : 0;
    }
}
