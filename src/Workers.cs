using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {
    // A fixed set of busy-loop threads, each adding into its own counter. The counters
    // can be read while the workers run.
    internal sealed class Workers : IDisposable {
        /// <summary>
        /// 16 longs is 128 bytes. Worker i adds only at counters[i * Stride], so each counter has
        /// exactly one writer.
        /// </summary>
        const int Stride = 16; // one counter per 128-byte stride, so adds never share a cache line

        readonly long[] counters;
        readonly Thread[] threads;
        readonly CountdownEvent ready;
        readonly ManualResetEvent go = new ManualResetEvent(false);
        readonly Func<int, Func<long>> factory;
        volatile bool quit;
        Exception error;
        bool started;

        public Workers(int count, Func<int, Func<long>> stepFactory, ThreadPriority priority) {
            factory = stepFactory;
            // One spare stride pads the last counter too. With 4 workers that is 80 longs, with
            // counters at 0, 16, 32 and 48.
            counters = new long[(count + 1) * Stride];
            threads = new Thread[count];
            ready = new CountdownEvent(count);
            for (int i = 0; i < count; i++) {
                int index = i;
                // A 1 MiB stack (1 << 20).
                var t = new Thread(() => Body(index), 1 << 20);
                // Background threads never keep the process alive.
                t.IsBackground = true;
                t.Priority = priority;
                t.Name = "bench-" + i;
                threads[i] = t;
            }
        }

        public int Count { get { return threads.Length; } }

        void Body(int i) {
            Func<long> step = null;
            try {
                // Build whatever the worker works on before the clock starts, so
                // allocating it is not charged to the benchmark.
                step = factory(i);
            } catch (Exception ex) {
                // Written without a lock. If several workers fail, only the last write is kept.
                error = ex;
            } finally {
                // Signalled in finally so Start's wait returns even when the factory throws;
                // otherwise Start would block forever.
                ready.Signal();
            }
            if (step == null) return;                       // building failed; Start reports why
            // No worker counts until every factory has finished, so all begin together.
            go.WaitOne();
            try {
                while (!quit) {
                    long delta = step();
                    // Interlocked pairs with the Interlocked.Read in Total, so a running read
                    // never sees a torn 64-bit value.
                    Interlocked.Add(ref counters[i * Stride], delta);
                }
            } catch (Exception ex) {
                error = ex;
                // One failing worker makes the rest stop too.
                quit = true;
            }
        }

        public void Start() {
            foreach (var t in threads) t.Start();
            started = true;
            // Waits for every factory, including the ones that failed.
            ready.Wait();
            // On failure go is never set. Blocked workers wait until Dispose releases them, then
            // see quit and exit without a step.
            ThrowIfFailed();                                // say why a start did not work
            go.Set();
        }

        // Checked after Start, and again before the counters are worth reporting.
        public void ThrowIfFailed() {
            Exception ex = error;
            if (ex == null) return;
            // The original exception is kept as the inner one; only the message becomes readable.
            if (ex is OutOfMemoryException)
                throw new OutOfMemoryException("Not enough free memory for this test.", ex);
            throw new InvalidOperationException("A test thread failed: " + ex.Message, ex);
        }

        public long Total {
            get {
                long total = 0;
                // Each counter is read atomically, but the sum is not one instant across all of
                // them.
                for (int i = 0; i < threads.Length; i++) total += Interlocked.Read(ref counters[i * Stride]);
                return total;
            }
        }

        // Tell the workers to quit, release any still waiting to start, then wait for them.
        public void Dispose() {
            // quit is set before go, so workers released here exit without running a step.
            quit = true;
            go.Set();
            // Unstarted threads cannot be joined, hence the check. Each join waits at most 10 s.
            if (started) foreach (var t in threads) t.Join(10000);
            go.Dispose();
            ready.Dispose();
        }
    }

    // A sample of processor performance and CPU load, taken once a second on its own
    // thread. The work counters and the wall clock only give an average; what this adds
    // is where in the run the clock fell back, and by how much. The source is the Windows
    // processor-performance counter, with total CPU load from the same category where the
    // machine has it. The counters can be absent — a trimmed or virtualised build, a
    // locked-down counter service — so every use checks.
    internal sealed class PerfSampler : IDisposable {
        internal sealed class Sample {
            public int Seq;
            public DateTime At;
            public double? PerfPct;   // % of base clock, each core weighted by its load
            public double TotalPct;   // all processor load, 0..100
            public double OtherPct;   // load not from this process
        }

        Thread thread;
        volatile bool stop;
        readonly ManualResetEvent wake = new ManualResetEvent(false);
        readonly object gate = new object();
        readonly List<Sample> recent = new List<Sample>();
        Sample last;
        volatile bool perfAvailable;
        volatile bool loadAvailable;
        volatile bool ready;

        public bool PerfAvailable { get { return perfAvailable; } }
        public bool LoadAvailable { get { return loadAvailable; } }
        public bool Ready { get { return ready; } }

        public void Start() {
            thread = new Thread(Loop);
            thread.IsBackground = true;
            // Above the system's own noise, so a sample does not have to wait and leave
            // a hole in the picture of the run.
            thread.Priority = ThreadPriority.AboveNormal;
            thread.Name = "perf-sampler";
            thread.Start();
        }

        public Sample Last { get { lock (gate) return last; } }

        // Mean load from other processes over the last `seconds`, or null when nothing was
        // sampled there or the load counter is not there.
        public double? AverageLoad(double seconds) {
            List<Sample> take;
            lock (gate) {
                // The window counts back from now. Samples from a 0-second window are only those
                // at or after this moment.
                DateTime from = DateTime.UtcNow.AddSeconds(-seconds);
                take = recent.Where(x => x.At >= from).ToList();
                // With no load counter, OtherPct is not a real reading, so null rather than an
                // average of it.
                if (take.Count == 0 || !loadAvailable) return null;
                return take.Average(x => x.OtherPct);
            }
        }

        // Opens a counter read-only.
        static PerformanceCounter Make(string category, string counter, string instance) {
            return new PerformanceCounter(category, counter, instance, readOnly: true);
        }

        void Loop() {
            PerformanceCounter[] perfs = new PerformanceCounter[0];
            PerformanceCounter[] utils = new PerformanceCounter[0];
            PerformanceCounter total = null, totalPerf = null;
            try {
                try {
                    var category = new PerformanceCounterCategory("Processor Information");
                    // Drops every _Total instance. Sorting by name keeps perfs[i] and utils[i] on
                    // the same core.
                    string[] cores = category.GetInstanceNames().Where(n => n.IndexOf("_Total", StringComparison.OrdinalIgnoreCase) < 0).OrderBy(n => n).ToArray();
                    total = Make("Processor Information", "% Processor Time", "_Total");
                    totalPerf = Make("Processor Information", "% Processor Performance", "_Total");
                    perfs = cores.Select(n => Make("Processor Information", "% Processor Performance", n)).ToArray();
                    utils = cores.Select(n => Make("Processor Information", "% Processor Time", n)).ToArray();
                    // Prime: the first read of any counter is always blank, and the later
                    // reads are deltas from this — so the first sample must have a past.
                    total.NextValue();
                    totalPerf.NextValue();
                    foreach (var c in perfs) c.NextValue();
                    foreach (var c in utils) c.NextValue();
                    // Both flags are set only after every counter was opened and primed.
                    perfAvailable = true;
                    loadAvailable = true;
                }
                catch (Exception ex) {
                    // Only counter errors fall back. Anything else reaches the outer catch, which
                    // logs it and ends the sampler.
                    if (!IsCounterError(ex)) throw;
                    // Virtualised or trimmed Windows: no per-core processor-performance
                    // counter. Load alone is still worth keeping.
                    perfAvailable = false;
                    foreach (var c in perfs.Concat(utils)) c.Dispose();
                    if (total != null) total.Dispose();
                    if (totalPerf != null) totalPerf.Dispose();
                    perfs = new PerformanceCounter[0];
                    utils = new PerformanceCounter[0];
                    totalPerf = null;
                    try {
                        // The older "Processor" category gives load alone.
                        total = Make("Processor", "% Processor Time", "_Total");
                        total.NextValue();
                        loadAvailable = true;
                    } catch (Exception ex2) {
                        if (!IsCounterError(ex2)) throw;
                        total = null;
                    }
                }
                // Set once setup is settled either way. finally sets it again so waiters are
                // released even when setup throws.
                ready = true;

                int seq = 0;
                // Averaging every core's percentage would let a core that sat the whole run
                // out drag the figure down in proportion; weighting by its load avoids that.
                Process self = Process.GetCurrentProcess();
                // Baseline for this process's CPU time, so the first sample takes a one-interval
                // delta.
                TimeSpan lastCpu = self.TotalProcessorTime;
                DateTime lastAt = DateTime.UtcNow;
                while (!stop) {
                    // A one-second sleep that Dispose can cut short through wake.
                    wake.WaitOne(1000);
                    if (stop) break;
                    var s = new Sample { Seq = ++seq, At = DateTime.UtcNow };
                    try {
                        if (total != null) s.TotalPct = Math.Max(0f, Math.Min(100f, total.NextValue()));
                        // Without Refresh, Process keeps returning cached times.
                        self.Refresh();
                        TimeSpan cpu = self.TotalProcessorTime;
                        double dt = (s.At - lastAt).TotalSeconds;
                        // Process CPU over wall time times logical processors. 4 s of CPU in 1 s
                        // on 8 processors is 50.
                        double ours = dt > 0 ? (cpu - lastCpu).TotalSeconds / (dt * Environment.ProcessorCount) * 100.0 : 0;
                        lastCpu = cpu; lastAt = s.At;
                        // Floored at 0 because the two readings come from different sources at
                        // slightly different moments.
                        s.OtherPct = Math.Max(0, s.TotalPct - ours);
                        if (perfs.Length > 0) {
                            double busy = 0, weighted = 0;
                            for (int i = 0; i < perfs.Length; i++) {
                                double p = perfs[i].NextValue();
                                double u = utils[i].NextValue();
                                busy += u;
                                weighted += p * u;
                            }
                            // Below ~5 points of total load the per-core weighting is
                            // dividing by nothing but noise; the total counter says the
                            // same, steadier.
                            double totalPerfPct = totalPerf != null ? totalPerf.NextValue() : 0;
                            // Load-weighted mean: a core at 90 under 100 load plus an idle core at
                            // 120 gives 9000 / 100 = 90. Without a usable total reading it is
                            // null.
                            s.PerfPct = busy > 5 ? weighted / busy : (totalPerfPct > 0 ? totalPerfPct : null);
                            // At or below 1, or above 400, is a bad interval rather than
                            // a reading worth drawing.
                            if (s.PerfPct.HasValue && (s.PerfPct.Value <= 1 || s.PerfPct.Value > 400)) s.PerfPct = null;
                        }
                    }
                    catch (Exception ex) {
                        if (!IsCounterError(ex)) throw;
                        s.PerfPct = null;
                    }
                    lock (gate) {
                        last = s;
                        recent.Add(s);
                        // At one sample a second, 600 is about ten minutes. Dropping 100 at a time
                        // trims once per hundred samples, not every one.
                        if (recent.Count > 600) recent.RemoveRange(0, 100);
                    }
                }
            }
            catch (Exception ex) { KitProgram.LogError(ex); perfAvailable = false; }
            finally {
                ready = true;
                foreach (var c in perfs.Concat(utils)) c.Dispose();
                if (total != null) total.Dispose();
                if (totalPerf != null) totalPerf.Dispose();
            }
        }

        // What a PerformanceCounter throws when the counter is not there or cannot be read.
        static bool IsCounterError(Exception ex) {
            return ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception ||
                   ex is UnauthorizedAccessException || ex is PlatformNotSupportedException ||
                   ex is FormatException || ex is ArgumentException ||
                   ex is System.IO.IOException;
        }

        public void Dispose() {
            stop = true;
            wake.Set();
            // Waits at most 3 s; the thread is background either way.
            if (thread != null) thread.Join(3000);
        }
    }
}
