/*
 * Replays a scripted benchmark at five times real speed, drawing every figure from the target
 * record instead of measuring anything. The constructor lays the selected tests end to end on a
 * virtual timeline. Run turns stopwatch time into virtual seconds until the timeline ends or Stop
 * is called. Snapshot can meanwhile render the state at the current virtual second, sharing virt
 * under gate. Fill rebuilds a running test's chart from a fixed seed, so repeated snapshots show
 * the same history growing.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {
    /// <summary>
    /// Scripted test used by the screenshot tool: time runs five times real speed and the readings are made up
    /// around the results of the target record, which is also what the finished run reports.
    /// </summary>
    internal sealed class DemoRunner : IBenchRunner {
        private const double Speed = 5.0;
        private readonly RunRecord target;
        /// <summary>
        /// A value of zero or below disables freezing; otherwise virtual time is held at this
        /// second.
        /// </summary>
        private readonly double freezeAt;
        private readonly List<TestKind> tests;
        private readonly Dictionary<TestKind, double> starts = new Dictionary<TestKind, double>();
        private readonly double total;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly object gate = new object();
        /// <summary>
        /// Written by Stop, possibly from another thread, and read without the lock.
        /// </summary>
        private volatile bool stop;
        private double virt;                                   // virtual (scripted) seconds elapsed

        public DemoRunner(IEnumerable<TestKind> which, RunRecord target, double freezeAt) {
            this.target = target; this.freezeAt = freezeAt;
            // Duplicates are dropped and kinds are sorted by enum value, so each test gets one
            // slot in a fixed order whatever order the caller used.
            tests = which.Distinct().OrderBy(t => (int)t).ToList();
            // The first test begins at 1.5 virtual seconds, and At keeps its "Getting ready"
            // defaults until then. For example, Memory followed by a 14 s test gives slots
            // 1.5–10.0 and 10.0–24.0, so total is 24.0.
            double s = 1.5;
            foreach (var t in tests) { starts[t] = s; s += Length(t); }
            total = s;
        }

        /// <summary>
        /// This second lies WarmupSec + 8.625 s into the multi-core slot only when the single-core
        /// test is also selected and scheduled just before it.
        /// </summary>
        public static double MultiFreezePoint { get { return 1.5 + CpuBench.PlannedSeconds(false) + CpuBench.WarmupSec + 8.625; } }

        /// <summary>
        /// Any kind other than the two CPU tests and Memory gets 14 virtual seconds.
        /// </summary>
        private static double Length(TestKind t) { return t == TestKind.CpuSingle ? CpuBench.PlannedSeconds(false) : t == TestKind.CpuMulti ? CpuBench.PlannedSeconds(true) : t == TestKind.Memory ? 8.5 : 14.0; }

        public bool Stopping { get { return stop; } }
        public bool Frozen { get { lock (gate) { return freezeAt > 0 && virt >= freezeAt; } } }
        public void Stop() { stop = true; }

        public RunRecord Run() {
            clock.Start();
            while (!stop) {
                Thread.Sleep(50);
                // Virtual time is clamped to freezeAt, so with a freeze point below total the loop
                // can only end through Stop.
                lock (gate) { virt = clock.Elapsed.TotalSeconds * Speed; if (freezeAt > 0 && virt > freezeAt) virt = freezeAt; if (virt >= total) break; }
            }
            var r = new RunRecord { When = DateTime.Now, AppVersion = AppInfo.Version, CpuName = target.CpuName };
            double v; lock (gate) v = virt;
            foreach (var t in tests) {
                // Only tests whose whole slot has elapsed copy their target results; an
                // interrupted or unstarted test leaves its field unset.
                if (v < starts[t] + Length(t)) continue;
                switch (t) { case TestKind.CpuSingle: r.Single = target.Single; break; case TestKind.CpuMulti: r.Multi = target.Multi; break; case TestKind.Memory: r.Mem = target.Mem; break; default: r.Disk = target.Disk; break; }
            }
            r.Stopped = stop;
            return r;
        }

        public LiveState Snapshot() { double v; lock (gate) v = virt; return At(v); }

        private LiveState At(double v) {
            // Fraction is capped at 1 because virt can pass total by up to one 50 ms tick times
            // Speed.
            var s = new LiveState { PlannedSec = total, ElapsedSec = v, Fraction = Math.Min(1, v / total), Status = "Getting ready", Detail = "Checking what else is using the processor…", ChartTitle = "Getting ready" };
            foreach (var t in tests) {
                double st = starts[t], len = Length(t);
                if (v >= st + len) { s.States[t] = TestState.Done; switch (t) { case TestKind.CpuSingle: s.Single = target.Single; break; case TestKind.CpuMulti: s.Multi = target.Multi; break; case TestKind.Memory: s.Mem = target.Mem; break; default: s.Disk = target.Disk; break; } }
                else if (v >= st) { s.States[t] = TestState.Running; s.Current = t; Fill(s, t, v - st, len); }
                else s.States[t] = TestState.Pending;
            }
            return s;
        }

        private void Fill(LiveState s, TestKind t, double u, double len) {
            // A fresh generator seeded per kind replays the same noise on every snapshot, so
            // earlier samples never change between polls.
            var rng = new XorShift(77 + (ulong)t);
            var samples = new List<double>();
            if (t == TestKind.CpuSingle || t == TestKind.CpuMulti) {
                bool multi = t == TestKind.CpuMulti; var m = multi ? target.Multi : target.Single; int planned = multi ? CpuBench.MultiRuns : CpuBench.SingleRuns;
                // One sample every 0.5 s of test time; at u = 3.2 that gives n = 6.
                int n = (int)(u / 0.5);
                for (int i = 1; i <= n; i++) {
                    double ts = i * 0.5;
                    // Multi-core drifts from 2570 at 1 s down to 2190 at the slot end. Single-core
                    // falls 1.2 per second, so ts = 10 gives 1178.
                    double cs = multi ? (2570 - Math.Max(0, Math.Min(1, (ts - 1) / (len - 1))) * 380) : (1190 - ts * 1.2);
                    // Noise spans ±1.1% for multi-core and ±0.5% for single-core, and the first
                    // sample is pulled a further 3% lower.
                    double noise = (rng.Next() % 1000 / 1000.0 - 0.5) * (multi ? 0.022 : 0.01);
                    if (i == 1) noise -= 0.03;
                    samples.Add(cs * (1 + noise));
                }
                // cur is -1 during warm-up; after that it is the index of the run in progress.
                int cur = u < CpuBench.WarmupSec ? -1 : (int)((u - CpuBench.WarmupSec) / CpuBench.RunSec);
                double pct = multi ? (172 - Math.Min(1, u / len) * 26) : 186.5;
                // For example, single-core's fixed 186.5% gives 3916.5 before F.Ghz formats it.
                // Multi-core slides from 172% to 146% over the slot.
                double clock = 2100 * pct / 100;
                string name = multi ? "CPU multi-core" : "CPU single-core";
                s.Status = name + " · " + (cur < 0 ? "warming up" : "run " + (cur + 1) + " of " + planned);
                s.Detail = (multi ? m.Threads + " threads" : "1 thread") + " · effective clock " + F.Ghz(clock) + " · about " + Math.Ceiling(len - u) + " s left";
                s.ChartTitle = name + " · live score";
                double lastScore = samples.Count > 0 ? samples[samples.Count - 1] : 0;
                var now = new List<string> { "Test", name, "Threads", m.Threads.ToString(), "Step", cur < 0 ? "Warm-up (not counted)" : "Run " + (cur + 1) + " of " + planned, "Score now", lastScore > 0 ? F.Score(lastScore) : "…" };
                // Takes only the runs already finished, so the median appears once the second run
                // starts.
                if (cur > 0) { now.Add("Median so far"); now.Add(F.Score(Stats.Median(m.Runs.Take(cur).ToList()))); }
                now.Add("Effective clock"); now.Add(F.Ghz(clock) + " (" + Math.Round(pct) + "% of base)");
                now.Add("Time left"); now.Add("about " + Math.Ceiling(len - u) + " s");
                s.Now = now.ToArray();
            } else if (t == TestKind.Memory) {
                var m = target.Mem;
                // Sub-steps switch at 2.6 s and 5.2 s; start must match these bounds, or samples
                // would be drawn from the wrong offset.
                string sub = u < 2.6 ? "read bandwidth" : u < 5.2 ? "copy bandwidth" : "latency";
                double start = sub == "read bandwidth" ? 0 : sub == "copy bandwidth" ? 2.6 : 5.2;
                double want = sub == "read bandwidth" ? m.ReadGBs : sub == "copy bandwidth" ? m.CopyGBs : m.LatencyNs;
                // Samples restart at each sub-step, every 0.25 s, within ±1.5% of that sub-step's
                // target.
                for (double ts = start + 0.25; ts <= u; ts += 0.25) samples.Add(want * (1 + (rng.Next() % 1000 / 1000.0 - 0.5) * 0.03));
                s.Status = "Memory · " + sub; s.Detail = m.Threads + " threads · " + (sub == "latency" ? "one random read at a time" : "256 MB test buffer");
                s.ChartTitle = "Memory · " + sub + (sub == "latency" ? " (ns)" : " (GB/s)");
                s.Now = new[] { "Test", "Memory " + sub, "Threads", sub == "latency" ? "1" : m.Threads.ToString(), "Now", sub == "latency" ? F.N1(want) + " ns" : F.GBs(want) };
            } else {
                var d = target.Disk;
                string[] subs = { "preparing 1 GB test file", "sequential write", "sequential read", "4K random read", "4K random write" };
                double[] subStarts = { 0, 1.5, 4.0, 6.5, 10.25 }; double[] want = { 1600, d.SeqWriteMBs, d.SeqReadMBs, d.RndReadIops, d.RndWriteIops };
                // Picks the last sub-step whose start has passed, so subStarts must stay ascending.
                // For example, u = 7 selects "4K random read".
                int cur = 0; for (int i = 0; i < subs.Length; i++) if (u >= subStarts[i]) cur = i;
                // Same 0.25 s spacing as memory, but noise is ±3%; the preparing step aims at a
                // fixed 1600.
                for (double ts = subStarts[cur] + 0.25; ts <= u; ts += 0.25) samples.Add(want[cur] * (1 + (rng.Next() % 1000 / 1000.0 - 0.5) * 0.06));
                // Indices 3 and 4 are the two 4K steps, which are shown as IOPS; the others are
                // shown as MB/s.
                bool iops = cur >= 3; string now = iops ? F.Iops(want[cur]) : F.MBs(want[cur]);
                s.Status = "Storage · " + subs[cur]; s.Detail = d.Drive + " · " + d.KindText + " · now " + now; s.ChartTitle = "Storage · " + subs[cur] + (iops ? " (IOPS)" : " (MB/s)");
                s.Now = new[] { "Test", subs[cur], "Drive", d.Drive + " · " + d.KindText, "Now", now, "Temporary file", "1 GB, deleted afterwards" };
            }
            // Must match the spacing used when the samples were generated above.
            s.Samples = samples.ToArray(); s.SampleSec = (t == TestKind.CpuSingle || t == TestKind.CpuMulti) ? 0.5 : 0.25;
            // Changes whenever the title or the sample count changes, so a new sub-step or an
            // added point yields a different value.
            s.ChartVersion = (s.ChartTitle.GetHashCode() & 0xFFFF) * 1000 + samples.Count;
        }
    }
}
