/*
 * Xorshift generator with shifts 13, 17 and 5 over 32-bit state. A zero seed is replaced by a
 * nonzero constant, because zero state would produce zeros forever.
 */
namespace BelreLio.Kit.Core
{
    /// <summary>Seeded xorshift — the simulator uses one for reproducible batches.</summary>
    public sealed class Rng
    {
        private uint _x;

        public Rng(uint seed) { _x = seed == 0 ? 0x9E3779B9u : seed; }

        public uint Next()
        {
            uint x = _x;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            return _x = x;
        }

        /// <summary>0..1.</summary>
        public double NextDouble() => (Next() >> 8) * (1.0 / (1u << 24));

        /// <summary>min..max-1.</summary>
        public int Range(int min, int maxExcl)
        {
            if (maxExcl <= min) return min;
            // An empty or inverted range returns min, so Range(3, 3) is 3. Otherwise the result is
            // min plus the draw modulo the span.
            return min + (int)(Next() % (uint)(maxExcl - min));
        }
    }
}
