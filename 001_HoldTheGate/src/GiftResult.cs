/*
 * Tallies what a gift did across its count, one outcome at a time through Add.
 */
namespace HoldTheGate
{
    public sealed class GiftResult
    {
        public bool Queued;
        public Side Side;
        public int Level;
        public int Count;
        public int Summoned;
        public int Replaced;
        public int Empowered;
        public int Blessed;
        public int EmpoweredLevel;

        /// <summary>
        /// Reports the strongest outcome present, in the order summoned, replaced, empowered,
        /// blessed, so one summon outweighs any number of empowers.
        /// </summary>
        public GiftOutcome Main
        {
            get
            {
                if (Summoned > 0) return GiftOutcome.Summoned;
                if (Replaced > 0) return GiftOutcome.Replaced;
                if (Empowered > 0) return GiftOutcome.Empowered;
                if (Blessed > 0) return GiftOutcome.Blessed;
                return GiftOutcome.None;
            }
        }

        public int Fielded { get { return Summoned + Replaced; } }

        public void Add(GiftOutcome o)
        {
            // None and any unlisted value are ignored.
            switch (o)
            {
                case GiftOutcome.Summoned: Summoned++; break;
                case GiftOutcome.Replaced: Replaced++; break;
                case GiftOutcome.Empowered: Empowered++; break;
                case GiftOutcome.Blessed: Blessed++; break;
            }
        }
    }
}
