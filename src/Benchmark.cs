/*
 * Benchmarks memory, defines the saved CPU, memory and storage results and their JSON form, merges
 * saved runs into the latest figure per component, formats numbers for display, and starts the
 * program. MemBench.Run sizes one buffer per thread and starts the workers. It calls Measure once
 * for reads, flips the shared mode flag, and calls Measure again for copies. It then frees those
 * buffers and times a dependent pointer chase through a fresh buffer of the same total size.
 * RunRecord objects round-trip through ToJson and FromJson, and ResultSet.From picks the newest
 * non-null result for each component across them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace LanmeLio.Benchmark
{
    internal static class MemBench
    {
        /// <summary>
        /// Each worker step walks one block and reports 8 × BlockLongs bytes. Buffers are sized in
        /// whole pairs of blocks, so the read position wraps exactly at the end and each copy half
        /// holds whole blocks.
        /// </summary>
        private const int BlockLongs = 131072;                   // 1 MB

        /// <summary>Seconds at the start of each pass that are discarded from the average.</summary>
        private const double Warm = 0.4;

        /// <summary>Length of a reporting window whose rates are averaged.</summary>
        private const double Window = 0.45;

        private const int Windows = 5;       // windows per test, median taken

        /// <summary>
        /// Only used to turn elapsed time into a progress fraction, so overrunning it just leaves
        /// the bar held at 0.99.
        /// </summary>
        public static double PlannedSeconds { get { return 9.5; } }

        /// <summary>
        /// A 32-bit process gets 64 MB and a machine known to have under 3 GB gets 128 MB. Anything
        /// else, including an unknown size of 0, gets 256 MB.
        /// </summary>
        private static long BufferBytes(long totalRam)
        {
            if (IntPtr.Size == 4) return 64L << 20;
            if (totalRam > 0 && totalRam < (3L << 30)) return 128L << 20;
            return 256L << 20;
        }

        public static MemResult Run(BenchContext ctx, int physicalCores, long totalRam)
        {
            // Prefers the physical core count and falls back to logical processors, clamped to
            // 2..16 and then to the logical count. For example, 6 physical and 12 logical gives 6,
            // while a single logical CPU ends at 1.
            int threads = Math.Max(2, Math.Min(16, physicalCores > 0 ? physicalCores : Environment.ProcessorCount));
            threads = Math.Min(threads, Math.Max(1, Environment.ProcessorCount));
            long total = BufferBytes(totalRam);
            // Longs per thread, rounded down to a multiple of two blocks with a floor of two. For
            // example, 256 MB over 8 threads is 4,194,304 longs (32 MB) each, which is exactly 16
            // block pairs.
            int perThread = (int)Math.Max(2L * BlockLongs, ((total / 8) / threads / (2L * BlockLongs)) * (2L * BlockLongs));

            var res = new MemResult { Threads = threads };

            var clock = Stopwatch.StartNew();
            Func<double> local = () => Math.Min(0.99, clock.Elapsed.TotalSeconds / PlannedSeconds);

            // A one-element array lets the worker closures and this method share one mutable int
            // that can be passed by ref to Volatile.
            var mode = new[] { 0 };           // 0 = read pass, 1 = copy pass
            // Each thread adds its read sums only into its own slot, 16 longs apart, which gives
            // the read loop an observable result.
            var sinks = new long[(threads + 1) * 16];            // 128-byte slots -> no false sharing

            ctx.ResetLive("Memory · read bandwidth (GB/s)", 0.25);
            ctx.Report("Memory · preparing", "Allocating " + (total >> 20) + " MB test buffer", 0.0);

            // The factory receives the thread index i, allocates that thread's buffer, and returns
            // a step delegate that handles one 1 MB block per call.
            using (var w = new Workers(threads, i =>
            {
                var a = new long[perThread];
                // Writing every 512th long touches each 4 KB page once, so pages are committed
                // before timing starts.
                for (int k = 0; k < a.Length; k += 512) a[k] = k;
                // In the copy pass the first half of the buffer is the source and the second half
                // is the target.
                int pos = 0, half = perThread / 2, copyPos = 0;
                return () =>
                {
                    // Mode is re-read on every step, so a switch takes effect at the next block
                    // boundary.
                    if (Volatile.Read(ref mode[0]) == 0)
                    {
                        long a0 = 0, a1 = 0, a2 = 0, a3 = 0;
                        int end = pos + BlockLongs;
                        // Four independent accumulators break the add dependency chain. Since pos
                        // is always a multiple of BlockLongs, k + 3 stays inside the array.
                        for (int k = pos; k < end; k += 4)
                        {
                            a0 += a[k]; a1 += a[k + 1]; a2 += a[k + 2]; a3 += a[k + 3];
                        }
                        sinks[i * 16] += a0 + a1 + a2 + a3;
                        // Because the length is a whole number of blocks, end equals a.Length
                        // exactly at the wrap.
                        pos = end >= a.Length ? 0 : end;
                    }
                    else
                    {
                        // BlockCopy takes byte offsets, hence the factors of 8.
                        Buffer.BlockCopy(a, copyPos * 8, a, (half + copyPos) * 8, BlockLongs * 8);
                        copyPos += BlockLongs;
                        // Restarts when the next block would cross into the second half. With the
                        // minimum two blocks, half is one block and every copy reuses block 0.
                        if (copyPos + BlockLongs > half) copyPos = 0;
                    }
                    return BlockLongs * 8L;
                };
            }, ThreadPriority.Normal))
            {
                w.Start();
                var read = Measure(w, ctx, "Memory · read bandwidth", threads, local);
                if (read == null) return null;

                // The workers keep running across the switch. The warm-up window of the second
                // Measure absorbs the blocks that were still read rather than copied.
                Volatile.Write(ref mode[0], 1);
                ctx.ResetLive("Memory · copy bandwidth (GB/s)", 0.25);
                var copy = Measure(w, ctx, "Memory · copy bandwidth", threads, local);
                if (copy == null) return null;

                res.ReadGBs = Stats.Median(read);
                res.CopyGBs = Stats.Median(copy);
            }

            // Once the workers are disposed, collecting here frees their buffers before Latency
            // allocates about as much again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            ctx.ResetLive("Memory · latency (ns)", 0.25);
            ctx.Report("Memory · latency", "Building a random path through " + (total >> 20) + " MB", local());
            res.LatencyNs = Latency(ctx, total, local, res);
            // Latency returns 0 only when stopped, which ends the run without a result.
            if (res.LatencyNs <= 0) return null;

            GC.Collect();

            res.Score = Scoring.MemScore(res.ReadGBs, res.LatencyNs);
            return res;
        }

        /// <summary>
        /// Runs two schedules on one clock: a live rate every 0.25 s, and sample windows whose
        /// first edge at Warm closes the warm-up without recording. Returns Windows rates in GB/s,
        /// or null if stopped. Worker failures are checked each loop so they surface here.
        /// </summary>
        private static List<double> Measure(Workers w, BenchContext ctx, string title, int threads, Func<double> local)
        {
            var clock = Stopwatch.StartNew();
            long baseTotal = w.Total;
            double baseTime = 0;
            var samples = new List<double>();

            bool warming = true;
            double nextEdge = Warm;

            double nextSpeed = 0;
            long speedBase = baseTotal;

            while (samples.Count < Windows)
            {
                w.ThrowIfFailed();
                if (ctx.Stop) return null;

                double due = nextSpeed + 0.25;
                // Sleeps until the nearer of the two deadlines and skips sleeps under 2 ms.
                double wait = Math.Min(nextEdge, due) - clock.Elapsed.TotalSeconds;
                if (wait > 0.002) Thread.Sleep(Math.Max(1, (int)(wait * 1000)));

                double now = clock.Elapsed.TotalSeconds;
                long total = w.Total;

                // The 1 ms tolerance keeps a slightly early wake-up from postponing the update by
                // a whole loop.
                if (now >= due - 0.001)
                {
                    // Bytes per second over the last interval, in units of 1e9. The 0.001 floor
                    // prevents division by zero.
                    ctx.AddLive((total - speedBase) / Math.Max(0.001, now - nextSpeed) / 1e9);
                    nextSpeed = now;
                    speedBase = total;
                }

                if (now >= nextEdge - 0.001)
                {
                    // Each window rate is bytes since the previous edge over the elapsed time. For
                    // example, the edge near 0.85 s divides the bytes moved since 0.4 s by about
                    // 0.45 s.
                    if (!warming) samples.Add((total - baseTotal) / Math.Max(0.001, now - baseTime) / 1e9);
                    // The first edge only resets the baseline, so the next Windows edges each add
                    // one sample, at about 0.45 s apart.
                    warming = false;
                    baseTotal = total;
                    baseTime = now;
                    nextEdge = now + Window;
                }

                ctx.Report(title + (warming ? " · warming up" : " · pass " + (samples.Count + 1) + " of " + Windows),
                    threads + " threads" + (samples.Count > 0 ? " · " + F.GBs(Stats.Median(samples)) : ""), local());

                var rows = new List<string> { "Test", title.Replace("Memory · ", "Memory "), "Threads", threads.ToString(),
                    "Now", ctx.LastLive.HasValue ? F.GBs(ctx.LastLive.Value) : "…" };
                if (samples.Count > 0)
                {
                    rows.Add("Median so far");
                    rows.Add(F.GBs(Stats.Median(samples)));
                }
                ctx.SetNow(rows.ToArray());
            }

            return samples;
        }

        private static double Latency(BenchContext ctx, long bytes, Func<double> local, MemResult res)
        {
            // One read point per 64-byte line. For example, 256 MB gives 4,194,304 points, and the
            // int buffer below is again 256 MB.
            int n = (int)(bytes / 64);
            var buf = new int[n * 16];               // 16 ints (64 bytes) between read points
            var perm = new int[n];
            for (int i = 0; i < n; i++) perm[i] = i;

            var rng = new XorShift(0x5DEECE66DUL);
            for (int i = n - 1; i > 0; i--)           // shuffle -> random path through all elements
            {
                int j = rng.Below(i);
                int t = perm[i]; perm[i] = perm[j]; perm[j] = t;
                // Stop is polled only when i is a multiple of 2^20 to keep the shuffle loop cheap.
                if ((i & 0xFFFFF) == 0 && ctx.Stop) return 0;
            }
            // Each point stores the buffer index of the next point, so p = buf[p] follows the
            // shuffled order, and every load depends on the previous one.
            for (int i = 0; i < n; i++) buf[i * 16] = perm[i] * 16;
            if (ctx.Stop) return 0;

            int p = 0;
            for (int i = 0; i < 1000000; i++) p = buf[p];   // warm the TLB

            var samples = new List<double>();
            for (int pass = 0; pass < 3; pass++)
            {
                var clk = Stopwatch.StartNew();
                long done = 0;
                double nextSpeed = 0;
                long speedBase = 0;
                while (clk.Elapsed.TotalSeconds < 1.0)
                {
                    // Reads run in batches of 250,000 between clock checks, so timing overhead
                    // stays small against the reads.
                    for (int j = 0; j < 250000; j++) p = buf[p];
                    done += 250000;

                    double t = clk.Elapsed.TotalSeconds;
                    if (t - nextSpeed >= 0.25)
                    {
                        // Nanoseconds per read over the last interval. For example, 0.25 s for
                        // 2,500,000 reads gives 100 ns.
                        ctx.AddLive((t - nextSpeed) * 1e9 / Math.Max(1, done - speedBase));
                        nextSpeed = t;
                        speedBase = done;
                        ctx.Report("Memory · latency · pass " + (pass + 1) + " of 3", "One random read at a time, " + (bytes >> 20) + " MB buffer", local());
                        ctx.SetNow("Test", "Memory latency", "Read bandwidth", F.GBs(res.ReadGBs),
                            "Copy bandwidth", F.GBs(res.CopyGBs),
                            "Latency now", ctx.LastLive.HasValue ? F.N1(ctx.LastLive.Value) + " ns" : "…");
                    }

                    if (ctx.Stop) return 0;
                }
                // Each pass averages over about one second of reads, and the median of the three
                // passes is returned.
                samples.Add(clk.Elapsed.TotalSeconds * 1e9 / done);
            }

            // Handing the final pointer to the context gives the chase a used result.
            ctx.Keep((ulong)p);
            return Stats.Median(samples);
        }
    }

    /// <summary>
    /// One CPU test outcome. The nullable fields may be unknown and are then written as JSON null.
    /// </summary>
    internal sealed class CpuResult
    {
        public double Score;
        public double Raw;
        public double[] Runs = new double[0];
        public int Threads;
        public double? ClockMhz;
        public double? PerfPct;
        public double? BaseMhz;
        public double DropPct;
        public double? ClockDropPct;
        public double? BackgroundPct;
        public double SpreadPct;

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                { "score", Math.Round(Score, 1) },
                { "raw", Math.Round(Raw, 2) },
                { "runs", Runs.Select(r => Math.Round(r, 1)).ToArray() },
                { "threads", Threads },
                { "clockMhz", Round(ClockMhz, 0) },
                { "perfPct", Round(PerfPct, 1) },
                { "baseMhz", Round(BaseMhz, 0) },
                { "dropPct", Math.Round(DropPct, 1) },
                { "clockDropPct", Round(ClockDropPct, 1) },
                { "backgroundPct", Round(BackgroundPct, 1) },
                { "spreadPct", Math.Round(SpreadPct, 2) }
            };
        }

        /// <summary>
        /// Null, NaN and infinity all become null, so no non-finite number reaches the JSON writer.
        /// </summary>
        internal static object Round(double? v, int digits)
        {
            if (v == null || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) return null;
            return Math.Round(v.Value, digits);
        }

        public static CpuResult FromJson(object o)
        {
            var j = o as IDictionary<string, object>;
            // A missing score rejects the object. Other absent numbers default to 0, Threads
            // defaults to 1, and the nullable fields stay null.
            if (j == null || Json.Num(j, "score") == null) return null;
            var r = new CpuResult();
            r.Score = Json.Num(j, "score") ?? 0;
            r.Raw = Json.Num(j, "raw") ?? 0;
            // Array items are converted with the invariant culture, so a stored number does not
            // depend on the machine's locale.
            r.Runs = Json.Arr(j, "runs").Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture)).ToArray();
            r.Threads = (int)(Json.Num(j, "threads") ?? 1);
            r.ClockMhz = Json.Num(j, "clockMhz");
            r.PerfPct = Json.Num(j, "perfPct");
            r.BaseMhz = Json.Num(j, "baseMhz");
            r.DropPct = Json.Num(j, "dropPct") ?? 0;
            r.ClockDropPct = Json.Num(j, "clockDropPct");
            r.BackgroundPct = Json.Num(j, "backgroundPct");
            r.SpreadPct = Json.Num(j, "spreadPct") ?? 0;
            return r;
        }
    }

    internal sealed class MemResult
    {
        public double ReadGBs;
        public double CopyGBs;
        public double LatencyNs;
        public double Score;
        public int Threads;

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                { "score", Math.Round(Score, 1) },
                { "readGBs", Math.Round(ReadGBs, 2) },
                { "copyGBs", Math.Round(CopyGBs, 2) },
                { "latencyNs", Math.Round(LatencyNs, 1) },
                { "threads", Threads }
            };
        }

        public static MemResult FromJson(object o)
        {
            var j = o as IDictionary<string, object>;
            // Same rule as CpuResult: without a score there is no result, and other missing fields
            // become 0, or 1 for Threads.
            if (j == null || Json.Num(j, "score") == null) return null;
            var r = new MemResult();
            r.Score = Json.Num(j, "score") ?? 0;
            r.ReadGBs = Json.Num(j, "readGBs") ?? 0;
            r.CopyGBs = Json.Num(j, "copyGBs") ?? 0;
            r.LatencyNs = Json.Num(j, "latencyNs") ?? 0;
            r.Threads = (int)(Json.Num(j, "threads") ?? 1);
            return r;
        }
    }

    internal sealed class DiskResult
    {
        public string Drive;
        public string KindKey;
        public string KindText;
        public string Model;
        public long DiskBytes;
        public long VolumeBytes;
        public long FreeBytes;
        public double SeqReadMBs;
        public double SeqWriteMBs;
        public double RndReadIops;
        public double RndWriteIops;
        public double Score;

        public JsonObject ToJson()
        {
            return new JsonObject
            {
                { "score", Math.Round(Score, 1) },
                { "drive", Drive },
                { "kind", KindKey },
                { "kindText", KindText },
                { "model", Model },
                { "diskBytes", DiskBytes },
                { "volumeBytes", VolumeBytes },
                { "freeBytes", FreeBytes },
                { "seqReadMBs", Math.Round(SeqReadMBs, 1) },
                { "seqWriteMBs", Math.Round(SeqWriteMBs, 1) },
                { "rndReadIops", Math.Round(RndReadIops, 0) },
                { "rndWriteIops", Math.Round(RndWriteIops, 0) }
            };
        }

        public static DiskResult FromJson(object o)
        {
            var j = o as IDictionary<string, object>;
            // Absent text fields stay null except kind, which falls back to "unknown".
            if (j == null || Json.Num(j, "score") == null) return null;
            var r = new DiskResult();
            r.Score = Json.Num(j, "score") ?? 0;
            r.Drive = Json.Str(j, "drive");
            r.KindKey = Json.Str(j, "kind") ?? "unknown";
            r.KindText = Json.Str(j, "kindText");
            r.Model = Json.Str(j, "model");
            r.DiskBytes = (long)(Json.Num(j, "diskBytes") ?? 0);
            r.VolumeBytes = (long)(Json.Num(j, "volumeBytes") ?? 0);
            r.FreeBytes = (long)(Json.Num(j, "freeBytes") ?? 0);
            r.SeqReadMBs = Json.Num(j, "seqReadMBs") ?? 0;
            r.SeqWriteMBs = Json.Num(j, "seqWriteMBs") ?? 0;
            r.RndReadIops = Json.Num(j, "rndReadIops") ?? 0;
            r.RndWriteIops = Json.Num(j, "rndWriteIops") ?? 0;
            return r;
        }

        /// <summary>"nvme3", "nvme4", "sata" or "hdd" — the score‑scale tier this drive belongs to.</summary>
        public string SpeedClass
        {
            get
            {
                // The first test needs both low sequential reads and low IOPS. For example, 250
                // MB/s with 5,000 IOPS falls through to "sata", while 250 MB/s with 1,000 IOPS is
                // "hdd".
                if (SeqReadMBs < 300 && RndReadIops < 1500) return "hdd";
                if (SeqReadMBs < 800) return "sata";
                if (SeqReadMBs < 4200) return "nvme3";
                return "nvme4";
            }
        }
    }

    internal sealed class RunRecord
    {
        public DateTime When;
        public string AppVersion;
        public string CpuName;
        public bool Stopped;

        public CpuResult Single;
        public CpuResult Multi;
        public MemResult Mem;
        public DiskResult Disk;
        public string DiskNote;

        /// <summary>
        /// A record with no component results is the case FromJson refuses to return.
        /// </summary>
        public bool IsEmpty { get { return Single == null && Multi == null && Mem == null && Disk == null; } }
        public bool HasAll { get { return Single != null && Multi != null && Mem != null && Disk != null; } }

        public double? Overall
        {
            // The overall score exists only when all four components are present.
            get { return HasAll ? Scoring.Overall(Single, Multi, Mem, Disk) : null; }
        }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            // Written without a time zone at second precision. FromJson parses exactly this format
            // and drops records that fail it.
            o.Add("when", When.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            o.Add("app", AppVersion);
            o.Add("cpu", CpuName);
            o.Add("stopped", Stopped);
            if (Single != null) o.Add("cpuSingle", Single.ToJson());
            if (Multi != null) o.Add("cpuMulti", Multi.ToJson());
            if (Mem != null) o.Add("memory", Mem.ToJson());
            if (Disk != null) o.Add("storage", Disk.ToJson());
            if (!string.IsNullOrEmpty(DiskNote)) o.Add("storageNote", DiskNote);
            return o;
        }

        public static RunRecord FromJson(object o)
        {
            var j = o as IDictionary<string, object>;
            if (j == null) return null;
            DateTime when;
            if (!DateTime.TryParseExact(Json.Str(j, "when") ?? "", "yyyy-MM-dd'T'HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out when)) return null;
            // Json.Bool is given the record's stopped flag, and the component objects are parsed
            // separately below.
            var r = new RunRecord { When = when, AppVersion = Json.Str(j, "app"), CpuName = Json.Str(j, "cpu"), Stopped = Json.Bool(j, "stopped") };
            object v;
            if (j.TryGetValue("cpuSingle", out v)) r.Single = CpuResult.FromJson(v);
            if (j.TryGetValue("cpuMulti", out v)) r.Multi = CpuResult.FromJson(v);
            if (j.TryGetValue("memory", out v)) r.Mem = MemResult.FromJson(v);
            if (j.TryGetValue("storage", out v)) r.Disk = DiskResult.FromJson(v);
            r.DiskNote = Json.Str(j, "storageNote");
            // Component objects that lack a score come back null. If none remains, the whole
            // record is discarded.
            return r.IsEmpty ? null : r;
        }
    }

    /// <summary>Latest result for every component, across all saved runs.</summary>
    internal sealed class ResultSet
    {
        public CpuResult Single;
        public CpuResult Multi;
        public MemResult Mem;
        public DiskResult Disk;
        public DateTime SingleWhen, MultiWhen, MemWhen, DiskWhen;
        public string DiskNote;

        public bool IsEmpty { get { return Single == null && Multi == null && Mem == null && Disk == null; } }
        public bool HasAll { get { return Single != null && Multi != null && Mem != null && Disk != null; } }

        /// <summary>
        /// Absent components count as DateTime.MinValue, which is also the result for an empty set.
        /// </summary>
        public DateTime Newest
        {
            get
            {
                var all = new[] { Single != null ? SingleWhen : DateTime.MinValue, Multi != null ? MultiWhen : DateTime.MinValue,
                                  Mem != null ? MemWhen : DateTime.MinValue, Disk != null ? DiskWhen : DateTime.MinValue };
                return all.Max();
            }
        }

        /// <summary>
        /// Only present components are collected, so an absent one's MinValue cannot be taken as
        /// the oldest date.
        /// </summary>
        public DateTime Oldest
        {
            get
            {
                var list = new List<DateTime>();
                if (Single != null) list.Add(SingleWhen);
                if (Multi != null) list.Add(MultiWhen);
                if (Mem != null) list.Add(MemWhen);
                if (Disk != null) list.Add(DiskWhen);
                return list.Count == 0 ? DateTime.MinValue : list.Min();
            }
        }

        public static ResultSet From(IEnumerable<RunRecord> history)
        {
            var s = new ResultSet();
            // Walking newest first means the first non-null value seen for each component is its
            // latest, and it is never overwritten.
            foreach (var r in history.OrderByDescending(x => x.When))
            {
                if (s.Single == null && r.Single != null) { s.Single = r.Single; s.SingleWhen = r.When; }
                if (s.Multi == null && r.Multi != null) { s.Multi = r.Multi; s.MultiWhen = r.When; }
                if (s.Mem == null && r.Mem != null) { s.Mem = r.Mem; s.MemWhen = r.When; }
                // Finding a disk result at any age clears a note taken from a newer run. DiskNote
                // is therefore non-null only when no run has a disk result, and it is then the
                // newest note.
                if (s.Disk == null && r.Disk != null) { s.Disk = r.Disk; s.DiskWhen = r.When; s.DiskNote = null; }
                if (s.Disk == null && s.DiskNote == null && !string.IsNullOrEmpty(r.DiskNote)) s.DiskNote = r.DiskNote;
            }
            return s;
        }
    }

    /// <summary>
    /// All formats use the invariant culture, so output does not vary with the user's locale.
    /// </summary>
    internal static class F
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public static string Score(double v) { return Math.Round(v).ToString("#,0", C); }
        public static string N0(double v) { return Math.Round(v).ToString("#,0", C); }
        public static string N1(double v) { return v.ToString("0.0", C); }
        /// <summary>
        /// Values of 100 and above drop the decimal. For example, 12.34 becomes "12.3 GB/s" and
        /// 123.4 becomes "123 GB/s".
        /// </summary>
        public static string GBs(double v) { return (v >= 100 ? v.ToString("0", C) : v.ToString("0.0", C)) + " GB/s"; }
        public static string MBs(double v) { return (v >= 100 ? Math.Round(v).ToString("#,0", C) : v.ToString("0.0", C)) + " MB/s"; }
        public static string Iops(double v) { return Math.Round(v).ToString("#,0", C) + " IOPS"; }
        /// <summary>
        /// For example, 250,000 gives "250K", 1,500 gives "1.5K" and 999 gives "999".
        /// </summary>
        public static string Kilo(double v) { return v >= 100000 ? (v / 1000).ToString("0", C) + "K" : v >= 1000 ? (v / 1000).ToString("0.0", C) + "K" : Math.Round(v).ToString("0", C); }
        public static string Ghz(double mhz) { return (mhz / 1000.0).ToString("0.00", C) + " GHz"; }
        /// <summary>
        /// Rounds before choosing the sign, so 0.4 shows as "±0%" and −3.4 as "−3%" with a true
        /// minus sign.
        /// </summary>
        public static string Change(double pct) { var r = Math.Round(pct); return r == 0 ? "±0%" : (r > 0 ? "+" : "−") + Math.Abs(r).ToString("0", C) + "%"; }
        public static string Date(DateTime d) { return d.ToString("d MMM yyyy", C); }
        public static string DateTimeShort(DateTime d) { return d.ToString("d MMM yyyy, HH:mm", C); }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Benchmark", "benchmark", "1.0");
            // Threads created later also default to the invariant culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            // Raising the priority is best effort, and a ThreadStateException leaves it unchanged.
            try { Thread.CurrentThread.Priority = ThreadPriority.AboveNormal; } catch (ThreadStateException) { }

            string cal = KitProgram.Option(args, "--calibrate");
            // When a --calibrate value is given, calibration runs instead of the window, and its
            // return value becomes the exit code.
            if (cal != null) return Calibration.Run(args, cal);

            // The three flags are read from the arguments and passed to the window in this order:
            // --demo, --running, --run.
            return KitProgram.Run(args, a => new MainWindow(KitProgram.HasFlag(a, "--demo"),
                    KitProgram.HasFlag(a, "--running"), KitProgram.HasFlag(a, "--run")));
        }
    }
}
