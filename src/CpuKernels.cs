using System;

namespace LanmeLio.Benchmark {
    // The fixed workloads that define the single- and multi-core scores. Every user runs the exact same method bodies
    // over the same seeded input, so the work per unit is identical from run to run and machine to machine.
    //
    // Nothing reads a clock. Each unit folds its result into the instance, so the optimizer cannot drop the work, and
    // each instance is used by one worker thread only, so nothing is shared or guarded while the clock runs.
    internal sealed class CpuKernels {
        /// <summary>
        /// Each unit runs Hash once, FloatMath 3 times, Sort once and Compress once, so changing
        /// any of these counts changes what a unit is worth and makes scores incomparable with
        /// earlier runs.
        /// </summary>
        public const int HashPasses = 150;
        public const int FloatRepeat = 3;
        public const int SortRepeat = 1;
        public const int LzRepeat = 1;

        private ulong sink;

        public CpuKernels() {
            // The fixed seed makes hashData, sortSrc and text identical on every run and every
            // machine.
            XorShift rng = new XorShift(2685821657736338717UL);
            for (int i = 0; i < hashData.Length; i++) hashData[i] = rng.Next();
            // Shifting right by 33 keeps the top 31 bits, so every value is non-negative and fits
            // an int.
            for (int i = 0; i < sortSrc.Length; i++) sortSrc[i] = (int)(rng.Next() >> 33);
            string[] words = { "the", "laptop", "battery", "memory", "storage", "processor", "fast", "slow", "upgrade", "speed", "score", "drive", "cache", "thread", "core", "clock", "data", "file", "test", "result", "and", "of", "a", "to" };
            int pos = 0;
            while (pos < text.Length) {
                string w = words[rng.Below(words.Length)];
                for (int j = 0; j < w.Length && pos < text.Length; j++) text[pos++] = (byte)w[j];
                if (pos < text.Length) text[pos++] = (byte)(rng.Below(9) == 0 ? '\n' : ' ');
                // The pos + 4 check keeps the four-digit burst inside the buffer.
                if (rng.Below(23) == 0 && pos + 4 < text.Length) {
                    for (int j = 0; j < 4; j++) text[pos++] = (byte)('0' + rng.Below(10));
                }
            }
            ResetBodies();
        }

        // Everything the units of this instance have produced, folded together.
        public ulong Sink { get { return sink; } }

        // One unit of work: every kernel, each run its fixed number of times.
        public void Unit() {
            ulong hash = Hash();
            double fp = 0;
            for (int r = 0; r < FloatRepeat; r++) fp += FloatMath();
            int sorted = 0;
            for (int r = 0; r < SortRepeat; r++) sorted += Sort();
            int packed = 0;
            for (int r = 0; r < LzRepeat; r++) packed += Compress();
            // Folding every kernel's result into sink keeps each call observable, so none of the
            // work can be dropped as dead code.
            sink += hash ^ (ulong)(long)(fp * 1000.0) ^ (ulong)sorted ^ (ulong)packed;
        }

        // Two independent multiply-rotate lanes over a fixed buffer, interleaved into one stream,
        // so the multiply chain is not purely latency bound.
        public ulong Hash() {
            ulong[] d = hashData;
            const ulong k1 = 11400714785074694791UL, k2 = 14029467366897019727UL, k3 = 1609587929392839161UL;
            ulong la = 11400714819323198485UL, lb = 14029467366897019727UL;
            for (int pass = 0; pass < HashPasses; pass++) {
                // Reads d[i] and d[i + 1] per step, so hashData must keep an even length.
                for (int i = 0; i < d.Length; i += 2) {
                    ulong x = d[i] * k2 + la;
                    x = (x << 31) | (x >> 33);
                    la = (la ^ x * k1) * k1 + k3;
                    ulong y = d[i + 1] * k2 + lb;
                    y = (y << 29) | (y >> 35);
                    // Adding the pass number makes each pass mix differently instead of repeating
                    // the same state.
                    lb = (lb ^ y * k1) * k3 + (ulong)pass;
                    la = (la << 27) | (la >> 37);
                }
            }
            return la ^ (lb >> 7);
        }

        private readonly ulong[] hashData = new ulong[512];
        private double[] px = new double[24], py = new double[24], pz = new double[24];
        private double[] vx = new double[24], vy = new double[24], vz = new double[24];

        private void ResetBodies() {
            for (int i = 0; i < px.Length; i++) {
                double a = i * 0.7;
                px[i] = Math.Cos(a) * (1.0 + i * 0.1); py[i] = Math.Sin(a) * (1.0 + i * 0.1); pz[i] = (i % 5) * 0.2 - 0.4;
                vx[i] = -py[i] * 0.05; vy[i] = px[i] * 0.05; vz[i] = 0;
            }
        }

        // Escape times over a pixel grid, then a few steps of a small n-body simulation that always
        // starts from the same positions, so the floating point work is fixed.
        public double FloatMath() {
            double acc = 0;
            const int rows = 18, cols = 26, maxIter = 80;
            for (int y = 0; y < rows; y++) {
                double ci = -1.15 + y * 0.13;
                for (int x = 0; x < cols; x++) {
                    double cr = -2.05 + x * 0.105;
                    double zr = 0, zi = 0;
                    int it = 0;
                    // Iterates until |z| reaches 2 or 80 iterations, and the count becomes the
                    // pixel's contribution. The grid spans real parts -2.05 to 0.575 and imaginary
                    // parts -1.15 to 1.06.
                    while (it < maxIter && zr * zr + zi * zi < 4) {
                        double t = zr * zr - zi * zi + cr;
                        zi = 2 * zr * zi + ci;
                        zr = t;
                        it++;
                    }
                    acc += it;
                }
            }

            // Restarting from the same positions on every call keeps the result independent of how
            // many units ran before.
            ResetBodies();
            int n = px.Length;
            const double dt = 0.001;
            for (int step = 0; step < 3; step++) {
                for (int i = 0; i < n; i++) {
                    double ax = 0, ay = 0, az = 0;
                    for (int j = 0; j < n; j++) {
                        if (j == i) continue;
                        double dx = px[j] - px[i], dy = py[j] - py[i], dz = pz[j] - pz[i];
                        // The 0.01 term keeps r2 above zero, so two coinciding bodies never divide
                        // by zero.
                        double r2 = dx * dx + dy * dy + dz * dz + 0.01;
                        double inv = 1.0 / (r2 * Math.Sqrt(r2));
                        ax += dx * inv; ay += dy * inv; az += dz * inv;
                    }
                    vx[i] += ax * dt; vy[i] += ay * dt; vz[i] += az * dt;
                }
                for (int i = 0; i < n; i++) { px[i] += vx[i] * 0.01; py[i] += vy[i] * 0.01; pz[i] += vz[i] * 0.01; }
            }
            for (int i = 0; i < n; i++) acc += px[i] + py[i] * 0.5 + pz[i] * 0.25;
            return acc;
        }

        private readonly int[] sortSrc = new int[3000], sortBuf = new int[3000];

        // A fixed set of three thousand values, copied out and sorted on each unit, so the work per unit
        // is identical run after run.
        public int Sort() {
            // Array.Sort works in place, so the buffer is refilled each time. Sorting
            // already-sorted data would change the work per unit.
            Array.Copy(sortSrc, sortBuf, sortSrc.Length);
            Array.Sort(sortBuf);
            // Reading two positions makes the return value depend on the sort having run.
            return sortBuf[sortBuf.Length / 2] ^ sortBuf[17];
        }
        private readonly byte[] text = new byte[16384];
        private readonly int[] head = new int[4096], prev = new int[16384];

        // A simple LZ77 style scan over a fixed text corpus. A hash over the next three bytes
        // picks a chain, and each position checks the few most recent candidates, keeps the
        // longest match, then counts it as a copy or falls back to a literal.
        public int Compress() {
            byte[] s = text;
            int n = s.Length;
            int[] head = this.head, prev = this.prev;
            // Only head needs clearing. Every chain starts at a head entry set during this call,
            // and prev of each such position is written when it is inserted, so stale prev values
            // are never reached.
            for (int i = 0; i < head.Length; i++) head[i] = -1;
            int pos = 0; int outLen = 0; int literals = 0; int inserted = 0;
            // Stopping three short of the end keeps s[pos + 2] in range for the hash.
            while (pos < n - 3) {
                // The mask to 4095 matches the 4096 entries of head.
                int h = ((s[pos] << 7) ^ (s[pos + 1] << 4) ^ s[pos + 2]) & 4095;
                int cand = head[h]; int bestLen = 0; int bestPos = 0;
                int steps = 0;
                // At most six candidates per position bound the work when a chain is long.
                while (cand >= 0 && steps < 6) {
                    int l = 0;
                    while (pos + l < n && l < 48 && s[cand + l] == s[pos + l]) l++;
                    if (l > bestLen) { bestLen = l; bestPos = pos - cand; }
                    cand = prev[cand]; steps++;
                }
                prev[pos] = head[h]; head[h] = pos; inserted++;
                if (bestLen >= 4) {
                    // The copy cost is the length plus the low three bits of the distance. A
                    // 10-byte match 13 back adds 10 + 5 = 15.
                    outLen += bestLen + (bestPos & 7);
                    int end = pos + bestLen; pos++;
                    while (pos < end && pos < n - 3) {
                        // Inside a match, only every fourth position is added to the chains.
                        if ((pos & 3) == 0) { int h2 = ((s[pos] << 7) ^ (s[pos + 1] << 4) ^ s[pos + 2]) & 4095; prev[pos] = head[h2]; head[h2] = pos; }
                        pos++;
                    }
                } else { literals++; pos++; }
            }
            return outLen * 3 + literals + inserted;
        }
    }
}
