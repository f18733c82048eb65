using System;

namespace LanmeLio.Benchmark {
    // A tiny fast generator per worker, so the memory test measures the memory and not
    // System.Random behind one shared lock, or a fresh allocation in the hot loop.
    internal sealed class XorShift {
        ulong s;
        /// <summary>
        /// An all-zero xorshift state stays zero forever, so a zero seed is replaced.
        /// </summary>
        public XorShift(ulong seed) { s = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }
        public ulong Next() {
            s ^= s >> 12; s ^= s << 25; s ^= s >> 27;
            return s * 2685821657736338717UL;
        }
        /// <summary>
        /// max must be above zero; zero divides by zero.
        /// </summary>
        public int Below(int max) { return (int)(Next() % (ulong)max); }
        public long BelowLong(long max) { return (long)(Next() % (ulong)max); }
    }
}
