/*
 * A plain mutable settings object; each new instance starts with these defaults, which callers may
 * overwrite.
 */
namespace HoldTheGate
{
    public sealed class ArenaConfig
    {
        public double HalfX = 40.0;
        public double HalfZ = 26.0;
        public double CitadelHp = 20000.0;
        public int UnitCapPerSide = 120;
    }
}
