using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    // Scores are relative: the reference machine — an Intel Core i5-8250U 4-core laptop (2017) with dual-channel DDR4-2400 and a SATA SSD —
    // scores 1000 in every test, and double means twice as fast (an estimated reference).
    // CPU: the reference's raw one- and four-core scores act as 1000 each.
    // Memory: a blend of read bandwidth and idle access latency — sqrt(read / reference read * reference latency / latency) * 1000.
    // Storage: a weighted geometric mean of the sequential and random reference ratios (0.3/0.2/0.3/0.2).
    internal static class Scoring
    {
        public const string ReferenceText = "1000 = this app's reference: an Intel Core i5-8250U laptop (2017) with dual-channel DDR4-2400 memory and a SATA SSD (estimated)";
        public const string ReferenceShort = "1000 = Core i5-8250U laptop with a SATA SSD (estimated)";

        /// <summary>
        /// Raw scores equal to these give 1000. For example, a single-core raw 2900 scores 2900 /
        /// 1450 * 1000 = 2000.
        /// </summary>
        public const double CpuSingleRefRaw = 1450, CpuMultiRefRaw = 6300;
        public const double MemReadRef = 24.0, MemLatencyRef = 100.0;
        public const double SeqReadRef = 530, SeqWriteRef = 470, RndReadRef = 9000, RndWriteRef = 20000;

        public static double CpuScore(double raw, bool multi) { return raw / (multi ? CpuMultiRefRaw : CpuSingleRefRaw) * 1000; }
        public static double MemScore(double readGBs, double latencyNs)
        {
            // A missing or zero measurement scores 0, which Overall and Ring treat as not
            // measured.
            if (readGBs <= 0 || latencyNs <= 0) return 0;
            // Bandwidth and latency weigh equally. Read 48 GB/s at 100 ns and read 24 GB/s at 50
            // ns both give 1000 * sqrt(2) ≈ 1414.
            return 1000 * Math.Sqrt(readGBs / MemReadRef * (MemLatencyRef / latencyNs));
        }
        public static double DiskScore(double seqRead, double seqWrite, double rndRead, double rndWrite)
        {
            // Floors keep the logarithm finite when a rate is zero. Weights sum to 1, so doubling
            // all four rates doubles the score, and the SATA SSD class scores exactly 1000.
            double a = Math.Max(0.001, seqRead / SeqReadRef), b = Math.Max(0.001, seqWrite / SeqWriteRef);
            double c = Math.Max(0.0001, rndRead / RndReadRef), d = Math.Max(0.0001, rndWrite / RndWriteRef);
            return 1000 * Math.Exp(0.3 * Math.Log(a) + 0.2 * Math.Log(b) + 0.3 * Math.Log(c) + 0.2 * Math.Log(d));
        }

        public static IList<TestKind> All
        {
            get { return new[] { TestKind.CpuSingle, TestKind.CpuMulti, TestKind.Memory, TestKind.Storage }; }
        }

        // The comparison lists: a few machines at plausible speeds (estimated, the same reference), weakest first.
        // CPU: A is the single-core score, B the multi-core score. Memory: A is the read bandwidth in GB/s, B the latency in ns.
        // Storage: A/B are the sequential read/write MB/s, C/D the random read/write IOPS.
        public static readonly RefClass[] CpuClasses = new RefClass[]
        {
            new RefClass("Older office laptop", "Old office", "an older office laptop", "2-core Core i5-6200U / 7200U class (2016)", 820, 560, 0, 0),
            new RefClass("Reference laptop", "i5-8250U", "the reference laptop", "Core i5-8250U, 4 cores (2017)", 1000, 1000, 0, 0),
            new RefClass("Modern thin laptop", "Thin laptop", "a modern thin laptop", "Core i5-1335U / Ryzen 5 7530U class (2023)", 1700, 2500, 0, 0),
            new RefClass("Gaming laptop", "Gaming", "a gaming laptop", "Core i7-12700H / Ryzen 7 6800H class", 1850, 4600, 0, 0),
            new RefClass("Desktop", "Desktop", "a current desktop PC", "Core i5-13600K / Ryzen 7 7700 class", 2150, 6800, 0, 0)
        };
        public static readonly RefClass[] MemClasses = new RefClass[]
        {
            new RefClass("Older office laptop", "Old office", "an older office laptop", "single-channel DDR3L-1600", 9.5, 115, 0, 0),
            new RefClass("Reference laptop", "i5-8250U", "the reference laptop", "dual-channel DDR4-2400", 24, 100, 0, 0),
            new RefClass("Modern thin laptop", "Thin laptop", "a modern thin laptop", "LPDDR5 / LPDDR4X", 45, 125, 0, 0),
            new RefClass("Gaming laptop", "Gaming", "a gaming laptop", "dual-channel DDR5-4800", 50, 110, 0, 0),
            new RefClass("Desktop", "Desktop", "a current desktop PC", "dual-channel DDR5-6000", 62, 85, 0, 0)
        };
        public static readonly RefClass[] DiskClasses = new RefClass[]
        {
            new RefClass("Hard drive (HDD)", "HDD", "a hard drive", "2.5\" / 3.5\" HDD", 130, 120, 160, 150),
            new RefClass("SATA SSD", "SATA SSD", "a SATA SSD", "2.5\" or M.2 SATA SSD", 530, 470, 9000, 20000),
            new RefClass("NVMe SSD (PCIe 3.0)", "NVMe Gen3", "an NVMe PCIe 3.0 SSD", "typical PCIe 3.0 x4 NVMe", 3000, 2500, 12500, 30000),
            new RefClass("NVMe SSD (PCIe 4.0)", "NVMe Gen4", "an NVMe PCIe 4.0 SSD", "typical PCIe 4.0 x4 NVMe", 6000, 4800, 17000, 45000)
        };

        // A comparison machine's score in the given test.
        public static double ClassScore(TestKind kind, RefClass c)
        {
            switch (kind)
            {
                case TestKind.CpuSingle: return c.A;
                case TestKind.CpuMulti: return c.B;
                case TestKind.Memory: return MemScore(c.A, c.B);
                default: return DiskScore(c.A, c.B, c.C, c.D);
            }
        }
        public static RefClass[] ClassesFor(TestKind kind)
        {
            switch (kind) { case TestKind.CpuSingle: case TestKind.CpuMulti: return CpuClasses; case TestKind.Memory: return MemClasses; default: return DiskClasses; }
        }

        // The weighted geometric mean (single-core 30%, multi-core 30%, memory 15%, storage 25%) over whichever tests done.
        public static double? Overall(CpuResult single, CpuResult multi, MemResult mem, DiskResult disk)
        {
            double sum = 0, w = 0;
            // Scores of 0 or below are skipped and the remaining weights renormalised. For
            // example, single 1000 and multi 4000 alone give exp((0.3 ln 1000 + 0.3 ln 4000) /
            // 0.6) = 2000.
            Action<double, double> add = delegate(double score, double weight) { if (score <= 0) return; sum += weight * Math.Log(score); w += weight; };
            if (single != null) add(single.Score, 0.30);
            if (multi != null) add(multi.Score, 0.30);
            if (mem != null) add(mem.Score, 0.15);
            if (disk != null) add(disk.Score, 0.25);
            // Null when no test produced a positive score.
            if (w <= 0) return null;
            return Math.Exp(sum / w);
        }
        public static double? Overall(ResultSet s) { return Overall(s.Single, s.Multi, s.Mem, s.Disk); }

        // The side ring's fill in percent on a log scale: 0 when nothing has been measured, at least 2, and full at a score of 5000 and above.
        public static double Ring(double score) { if (score <= 0) return 0; double f = Math.Log(score / 200) / Math.Log(100 / 4.0); return Math.Max(0.02, Math.Min(1, f)) * 100; }

        // The verdict under a score, with thresholds for the reference = 1000; no test kind means the overall score.
        public static string Verdict(TestKind? kind, double score, out Tone tone)
        {
            double[] thr;
            if (kind == null) thr = new[] { 550.0, 850, 1400, 2300 };
            else switch (kind.Value) { case TestKind.CpuSingle: thr = new[] { 700.0, 900, 1300, 1800 }; break; case TestKind.CpuMulti: thr = new[] { 600.0, 900, 1800, 3500 }; break; case TestKind.Memory: thr = new[] { 550.0, 850, 1200, 1700 }; break; default: thr = new[] { 300.0, 700, 1500, 3500 }; break; }
            // Thresholds rise, and a score equal to one falls into the higher band. Good and Fast
            // share the same tone.
            if (score < thr[0]) { tone = Tone.Bad; return "Very slow"; }
            if (score < thr[1]) { tone = Tone.Warn; return "Slow"; }
            if (score < thr[2]) { tone = Tone.Info; return "Okay"; }
            if (score < thr[3]) { tone = Tone.Good; return "Good"; }
            tone = Tone.Good; return "Fast";
        }

        // Where a score sits between the comparison machines, by how far it is from each on a log scale; null when there's nothing to compare.
        public static string Compare(TestKind kind, double score)
        {
            // Classes are sorted by their computed score, so the edge and between checks don't
            // depend on list order.
            RefClass[] cls = ClassesFor(kind).OrderBy(c => ClassScore(kind, c)).ToArray();
            if (score <= 0 || cls.Length == 0) return null;
            RefClass best = null; double bestD = double.MaxValue;
            foreach (RefClass c in cls) { double d = Math.Abs(Math.Log(score / ClassScore(kind, c))); if (d < bestD) { bestD = d; best = c; } }
            // Within 12% either way counts as a match. For example, 1100 against the reference
            // 1000 gives ln 1.1 < ln 1.12, so "About as fast as the reference laptop".
            if (best != null && bestD < Math.Log(1.12)) return "About as fast as " + best.WithArticle;
            if (score < ClassScore(kind, cls[0])) return "Slower than " + cls[0].WithArticle;
            if (score > ClassScore(kind, cls[cls.Length - 1])) return "Faster than " + cls[cls.Length - 1].WithArticle;
            for (int i = 0; i + 1 < cls.Length; i++)
                if (score >= ClassScore(kind, cls[i]) && score <= ClassScore(kind, cls[i + 1]))
                    return "Between " + cls[i].WithArticle + " and " + cls[i + 1].WithArticle;
            return null;
        }

        public static string KindTitle(TestKind k)
        {
            switch (k) { case TestKind.CpuSingle: return "CPU single-core"; case TestKind.CpuMulti: return "CPU multi-core"; case TestKind.Memory: return "Memory"; default: return "Storage"; }
        }
        public static string DiskClassText(string speedClass)
        {
            // Any unrecognised key, including null, gives the PCIe 4.0+ text.
            switch (speedClass) { case "hdd": return "hard-drive speed"; case "sata": return "SATA SSD speed"; case "nvme3": return "NVMe PCIe 3.0 speed"; default: return "NVMe PCIe 4.0+ speed"; }
        }
    }

    // A comparison machine: its A/B/C/D raw values (see the comparison lists).
    internal sealed class RefClass
    {
        public RefClass(string name, string shortName, string withArticle, string example, double a, double b, double c, double d)
        { Name = name; Short = shortName; WithArticle = withArticle; Example = example; A = a; B = b; C = c; D = d; }
        public string Name { get; private set; }
        public string Short { get; private set; }
        public string WithArticle { get; private set; }
        public string Example { get; private set; }
        public double A { get; private set; }
        public double B { get; private set; }
        public double C { get; private set; }
        public double D { get; private set; }
    }
}
