/*
 * Swaps a side for its opponent; None and any other value map to None.
 */
namespace HoldTheGate
{
    public static class SideExt
    {
        public static Side Other(this Side s)
        {
            switch (s)
            {
                case Side.Olympus: return Side.Hades;
                case Side.Hades: return Side.Olympus;
                default: return Side.None;
            }
        }
    }
}
