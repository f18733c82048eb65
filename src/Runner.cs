/*
 * Runs the chosen tests in a fixed order on a worker thread through Run, while another thread
 * polls Snapshot for progress. All state shared between the two is guarded by one lock object. The
 * tests reach the runner only through BenchContext, whose members forward to the runner's internal
 * methods. Progress is weighted by each test's planned seconds plus a 1.5-second warm-up. Stop
 * only sets a flag that the warm-up loop, the test loop and the tests check. Unfinished tests then
 * end as Stopped and Run returns the RunRecord.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    /// <summary>
    /// A snapshot of runner state for display. States and Samples are fresh copies each time, so
    /// the reader can use them without the lock.
    /// </summary>
    internal sealed class LiveState
    {
        public TestKind? Current;
        public Dictionary<TestKind, TestState> States = new Dictionary<TestKind, TestState>();
        public string Status;
        public string Detail;
        /// <summary>
        /// Covers the warm-up and every test, from 0 to 1.
        /// </summary>
        public double Fraction;             // whole run
        public string ChartTitle;
        public double[] Samples = new double[0];
        /// <summary>
        /// A reader can compare this with the last value it drew and redraw only when it differs.
        /// </summary>
        public int ChartVersion;            // bumps when the chart changes
        public double SampleSec = 0.5;
        public string[] Now = new string[0];
        public CpuResult Single, Multi;
        public MemResult Mem;
        public DiskResult Disk;
        public string DiskNote;
        public double ElapsedSec;
        public double PlannedSec;
    }

    /// <summary>
    /// The narrow view the tests get. Every call forwards to the runner and takes its lock there.
    /// </summary>
    internal sealed class BenchContext
    {
        private readonly BenchRunner owner;
        public BenchContext(BenchRunner owner) { this.owner = owner; }
        public bool Stop { get { return owner.Stopping; } }
        public PerfSampler Sampler { get; set; }
        /// <summary>
        /// Run sets this from the probe's maximum MHz.
        /// </summary>
        public double BaseMhz { get; set; }
        public double? LastLive { get { return owner.LastLive; } }
        public void Report(string status, string detail, double localFraction) { owner.Report(status, detail, localFraction); }
        public void ResetLive(string title, double periodSec) { owner.ResetLive(title, periodSec); }
        public void AddLive(double v) { owner.AddLive(v); }
        public void SetNow(params string[] rows) { owner.SetNow(rows); }
        public void Keep(ulong v) { owner.Keep(v); }
    }

    // Runs one benchmark pass (single-core, multi-core, memory and/or storage) on a worker thread.
    internal sealed class BenchRunner : IBenchRunner
    {
        private readonly object gate = new object();
        private readonly List<TestKind> tests;
        private readonly SystemProbe probe;
        private readonly DriveEntry drive;
        /// <summary>
        /// Volatile so the worker and the tests see a Stop from another thread without taking the
        /// lock.
        /// </summary>
        private volatile bool stop;

        private readonly Dictionary<TestKind, TestState> states = new Dictionary<TestKind, TestState>();
        /// <summary>
        /// Planned seconds for each test, used as its share of overall progress.
        /// </summary>
        private readonly Dictionary<TestKind, double> weights = new Dictionary<TestKind, double>();
        private TestKind? current;
        /// <summary>
        /// Weight of finished work, including the warm-up's 1.5.
        /// </summary>
        private double doneWeight;
        private string status = "Getting ready…";
        private string detail = "";
        /// <summary>
        /// Progress inside the current test, from 0 to 1.
        /// </summary>
        private double localFraction;
        private string chartTitle = "";
        private readonly List<double> samples = new List<double>();
        private int chartVersion;
        private double? lastLive;
        private double samplePeriod = 0.5;
        private string[] now = new string[0];
        private ulong keep;     // results that get fed back into the tests, so the optimiser can't drop them

        private readonly RunRecord record = new RunRecord();
        private readonly Stopwatch clock = new Stopwatch();

        public BenchRunner(IEnumerable<TestKind> which, SystemProbe probe, DriveEntry drive)
        {
            // Duplicates are dropped, so each test runs and is weighted only once.
            tests = which.Distinct().OrderBy(t => (int)t).ToList();    // fixed order: single, multi, memory, storage
            this.probe = probe;
            this.drive = drive;
            foreach (TestKind t in tests) { states[t] = TestState.Pending; weights[t] = Planned(t); }
        }

        /// <summary>
        /// Any kind not listed gets the storage test's planned seconds.
        /// </summary>
        public static double Planned(TestKind t)
        {
            switch (t)
            {
                case TestKind.CpuSingle: return CpuBench.PlannedSeconds(false);
                case TestKind.CpuMulti: return CpuBench.PlannedSeconds(true);
                case TestKind.Memory: return MemBench.PlannedSeconds;
                default: return DiskBench.PlannedSeconds;
            }
        }

        /// <summary>
        /// The 1.5 is the warm-up span, the same value Snapshot and Run use. For tests planned at
        /// 60 seconds in total this gives 61.5.
        /// </summary>
        public static double PlannedTotal(IEnumerable<TestKind> which) { return 1.5 + which.Sum(t => Planned(t)); }

        public bool Stopping { get { return stop; } }
        public double? LastLive { get { lock (gate) return lastLive; } }
        public void Stop() { stop = true; }

        public LiveState Snapshot()
        {
            lock (gate)
            {
                var s = new LiveState();
                s.Current = current;
                s.States = new Dictionary<TestKind, TestState>(states);
                s.Status = status; s.Detail = detail;
                // With weights 20 and 30, once the first test is done (doneWeight 21.5) and the
                // second is halfway (15), the fraction is 36.5 / 51.5 ≈ 0.71.
                double total = weights.Values.Sum() + 1.5;
                double curW = current != null ? weights[current.Value] : 0;
                s.Fraction = Math.Max(0, Math.Min(1, (doneWeight + curW * localFraction) / total));
                s.ChartTitle = chartTitle; s.Samples = samples.ToArray(); s.ChartVersion = chartVersion; s.SampleSec = samplePeriod;
                s.Now = now;
                s.Single = record.Single; s.Multi = record.Multi; s.Mem = record.Mem; s.Disk = record.Disk; s.DiskNote = record.DiskNote;
                s.ElapsedSec = clock.Elapsed.TotalSeconds; s.PlannedSec = total;
                return s;
            }
        }

        // --- called from the worker thread by the tests ---------------------------------------------------------------

        internal void Report(string newStatus, string newDetail, double local)
        {
            // The local fraction is clamped to 0..1, so a test's overshoot can't push progress
            // past its weight.
            lock (gate) { status = newStatus; detail = newDetail; localFraction = Math.Max(0, Math.Min(1, local)); }
        }

        internal void ResetLive(string title, double periodSec)
        {
            // Clears the chart and the last value and bumps the version, so the reader draws an
            // empty chart under the new title.
            lock (gate) { chartTitle = title; samplePeriod = periodSec; samples.Clear(); lastLive = null; chartVersion++; }
        }

        internal void AddLive(double v)
        {
            lock (gate)
            {
                // NaN and infinite values are dropped without touching the chart or its version.
                if (double.IsNaN(v) || double.IsInfinity(v)) return;
                samples.Add(v);
                // Keeps the newest 120 samples by removing the oldest, which is 60 seconds at a
                // 0.5-second period.
                if (samples.Count > 120) samples.RemoveAt(0);
                lastLive = v;
                chartVersion++;
            }
        }

        internal void SetNow(string[] rows) { lock (gate) now = rows; }
        internal void Keep(ulong v) { lock (gate) keep ^= v; }   // xor so the optimiser can't fold it away

        // --- worker thread --------------------------------------------------------------------------------------------

        public RunRecord Run()
        {
            // Started before the warm-up so the elapsed time includes it.
            clock.Start();
            record.When = DateTime.Now;
            record.AppVersion = AppInfo.Version;
            record.CpuName = probe.Machine != null ? probe.Machine.CpuName : null;

            var ctx = new BenchContext(this);
            ctx.BaseMhz = probe.Machine != null ? probe.Machine.CpuMaxMhz : 0;     // 0 if unknown

            // The sampler lives for the whole run and is disposed when the loop ends or an
            // uncaught exception leaves it.
            using (var sampler = new PerfSampler())
            {
                ctx.Sampler = sampler;
                sampler.Start();
                ResetLive("Getting ready", 0.5);

                var warm = Stopwatch.StartNew();
                // The warm-up lasts at least 1.5 seconds and at most 10. It ends once the sampler
                // is ready and, where load is available, has a first reading. Stop ends it at
                // once.
                while (!stop)
                {
                    if (warm.Elapsed.TotalSeconds >= 10) break;
                    if (warm.Elapsed.TotalSeconds >= 1.5 && sampler.Ready && !(sampler.LoadAvailable && sampler.Last == null)) break;
                    Report("Getting ready", "Checking what else is using the processor…", 0);
                    // Warm-up progress grows toward 1.5, so at 0.75 seconds doneWeight is 0.75.
                    lock (gate) doneWeight = 1.5 * Math.Min(1, warm.Elapsed.TotalSeconds / 1.5);
                    Thread.Sleep(100);
                }
                // Set to the full 1.5 even after a timeout or stop, so the test weights add on top
                // of it.
                lock (gate) doneWeight = 1.5;

                foreach (TestKind kind in tests)
                {
                    if (stop) break;
                    // Per-test display state is reset first so the previous test's rows and
                    // progress don't show.
                    lock (gate) { current = kind; states[kind] = TestState.Running; localFraction = 0; now = new string[0]; }
                    TestState outcome = TestState.Done;
                    try
                    {
                        switch (kind)
                        {
                            // A null CPU or memory result is taken to mean the test was stopped.
                            case TestKind.CpuSingle: record.Single = CpuBench.Run(false, ctx); if (record.Single == null) outcome = TestState.Stopped; break;
                            case TestKind.CpuMulti: record.Multi = CpuBench.Run(true, ctx); if (record.Multi == null) outcome = TestState.Stopped; break;
                            // Zero cores is passed when the machine is unknown.
                            case TestKind.Memory: record.Mem = MemBench.Run(ctx, probe.Machine != null ? probe.Machine.CpuCores : 0, probe.RamBytes); if (record.Mem == null) outcome = TestState.Stopped; break;
                            default:
                                {
                                    string note;
                                    // Having no drive sets a note, which makes the outcome Failed
                                    // rather than Skipped.
                                    if (drive == null) { note = "No fixed drive was found to test."; record.Disk = null; }
                                    else record.Disk = DiskBench.Run(ctx, drive, out note);
                                    // A null storage result with a note is Failed, and one without
                                    // a note is Skipped.
                                    if (record.Disk == null) { record.DiskNote = note; outcome = note != null ? TestState.Failed : TestState.Skipped; }
                                    break;
                                }
                        }
                    }
                    catch (OutOfMemoryException) { outcome = TestState.Failed; if (kind == TestKind.Storage) record.DiskNote = "Not enough free memory for this test."; GC.Collect(); }
                    catch (InvalidOperationException ex) { KitProgram.LogError(ex); outcome = TestState.Failed; if (kind == TestKind.Storage) record.DiskNote = ex.Message; }
                    lock (gate)
                    {
                        // Once stop is set, any outcome other than Done shows as Stopped, so an
                        // interrupted test is not reported as failed.
                        states[kind] = stop && outcome != TestState.Done ? TestState.Stopped : outcome;
                        // The full weight is added even when a test ended early, so progress
                        // starts the next test at its planned point.
                        doneWeight += weights[kind]; localFraction = 0; current = null;
                    }
                }
            }
            // Tests never reached because of a stop are still Pending and become Stopped here.
            lock (gate) { foreach (TestKind kind in tests) if (states[kind] == TestState.Pending) states[kind] = TestState.Stopped; }
            record.Stopped = stop;
            // Passes the accumulated value out at the end so it counts as used.
            GC.KeepAlive(keep);
            return record;
        }
    }
}
