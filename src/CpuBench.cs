/*
 * Runs the CPU kernels on worker threads for a warm-up followed by a fixed number of timed runs,
 * and turns each run's units per second into a score through Scoring.CpuScore. A polling loop
 * sleeps until the next half-second live window or the next run boundary, whichever comes first.
 * On each pass it reads the workers' running total, pushes live scores and progress rows to the
 * context, and collects clock samples from the optional sampler. After the loop, the median score,
 * the spread, the slowdown between early and late runs and the clock figures are derived from
 * those per-run lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {
    // Runs the CPU kernels on one or all threads; the score is the number of units the
    // workers get through per second.
    //
    // The sink a finished unit could otherwise disappear into is kept by the instance that
    // did the work, and Run folds all of them into one value and hands it back, which leaves a single
    // externally observable sink for the whole run.
    internal static class CpuBench {
        // Both durations below are fixed, so the total time of a pass is known up front.
        public const double WarmupSec = 2.0, RunSec = 2.5;
        /// <summary>
        /// Single-core mode times five runs and multi-core mode six, so a pass lasts 2 + 2.5 × 5 =
        /// 14.5 s or 2 + 2.5 × 6 = 17 s.
        /// </summary>
        public const int SingleRuns = 5, MultiRuns = 6;

        // Total wall time one pass of this benchmark takes.
        public static double PlannedSeconds(bool multi) { return WarmupSec + RunSec * (multi ? MultiRuns : SingleRuns); }

        /// <summary>
        /// Returns null as soon as ctx.Stop is seen; otherwise it returns a filled CpuResult once
        /// every run has been scored.
        /// </summary>
        public static CpuResult Run(bool multi, BenchContext ctx) {
            // Math.Max keeps at least one worker even if ProcessorCount reports zero.
            int threads = multi ? Math.Max(1, Environment.ProcessorCount) : 1;
            int runs = multi ? MultiRuns : SingleRuns;
            double planned = PlannedSeconds(multi);
            string label = multi ? "CPU multi-core" : "CPU single-core";
            // BaseMhz becomes null unless positive, and background load is averaged over one run
            // length, or left null without a sampler.
            CpuResult result = new CpuResult { Threads = threads, BaseMhz = ctx.BaseMhz > 0 ? ctx.BaseMhz : null, BackgroundPct = ctx.Sampler == null ? null : ctx.Sampler.AverageLoad(RunSec) };
            ctx.ResetLive(label + " · live score", 0.5);
            ctx.Report(label, "Starting " + threads + (threads == 1 ? " thread…" : " threads…"), 0);
            // Each worker gets its own kernel instance, so a unit's state is never shared
            // with another worker.
            var kernels = new List<CpuKernels>();
            // Each worker's factory builds a kernel, runs one untimed unit on it and registers it
            // under this lock; the delegate it returns counts 1 per unit, and the final sink fold
            // takes the same lock.
            var kernelsGate = new object();
            var scores = new List<double>();
            // One list of clock percentages per completed timed run, in run order, paired index
            // for index with scores.
            List<List<double>> cycles = new List<List<double>>();
            // Multi-core work runs at normal priority; the single timed thread runs one step above.
            using (var workers = new Workers(threads, i => { var k = new CpuKernels(); k.Unit(); lock (kernelsGate) kernels.Add(k); return () => { k.Unit(); return 1L; }; }, multi ? ThreadPriority.Normal : ThreadPriority.AboveNormal)) {
                workers.Start();
                Stopwatch clock = Stopwatch.StartNew();
                const double interval = 0.5;
                double winStart = 0; long winBase = 0;
                // cur is -1 during warm-up and cycList is null then, so warm-up clock samples are
                // never kept; sampledSeq stops one sampler reading from being counted twice.
                double runStart = -1; long runBase = 0; int cur = -1, sampledSeq = -1; List<double> cycList = null; double runPerf = 0;
                while (true) {
                    workers.ThrowIfFailed();
                    if (ctx.Stop) return null;
                    double t = clock.Elapsed.TotalSeconds;
                    // next ends the live window and mark ends the current phase: cur = -1 gives
                    // 2.0 s, cur = 0 gives 4.5 s, cur = 1 gives 7.0 s.
                    double next = winStart + interval, mark = WarmupSec + (cur + 1) * RunSec;
                    double slice = Math.Min(next, mark) - t;
                    if (slice > 0.002) Thread.Sleep(Math.Max(1, (int)(slice * 1000)));
                    t = clock.Elapsed.TotalSeconds; long total = workers.Total;
                    PerfSampler.Sample last = ctx.Sampler == null ? null : ctx.Sampler.Last;
                    if (last != null && last.Seq != sampledSeq) { sampledSeq = last.Seq; if (last.PerfPct.HasValue) { runPerf = last.PerfPct.Value; if (cycList != null) cycList.Add(last.PerfPct.Value); } }
                    // The 1 ms tolerance lets a wake that comes slightly early still close the
                    // window instead of spinning.
                    if (t >= next - 0.001) {
                        // Units per second since the last window; the 0.001 floor avoids dividing
                        // by zero.
                        double rate = (total - winBase) / Math.Max(0.001, t - winStart);
                        ctx.AddLive(Scoring.CpuScore(rate, multi));
                        winStart = t; winBase = total;
                    }
                    // At the first crossing cur is -1, so warm-up ends unscored; each later
                    // crossing scores the run just finished, e.g. 5000 units between 4.5 s and 7.0
                    // s is 2000 units/s before scaling.
                    if (t >= mark - 0.001) {
                        if (cur >= 0) { double runRate = (total - runBase) / Math.Max(0.001, t - runStart); scores.Add(Scoring.CpuScore(runRate, multi)); cycles.Add(cycList ?? new List<double>()); }
                        cur++; runStart = t; runBase = total; cycList = new List<double>();
                        // After the last run is scored the loop exits, and leaving the using block
                        // disposes the workers.
                        if (cur >= runs) break;
                    }
                    string step = cur < 0 ? "warming up" : ("run " + (cur + 1) + " of " + runs);
                    double left = Math.Max(0, planned - t);
                    var detailLines = new List<string> { threads == 1 ? "1 thread" : threads + " threads" };
                    // Effective clock is base times the performance percentage, e.g. 2100 MHz at
                    // 150% gives 3150 MHz.
                    if (runPerf > 0 && ctx.BaseMhz > 0) detailLines.Add("effective clock " + F.Ghz(ctx.BaseMhz * runPerf / 100.0));
                    detailLines.Add("about " + Math.Ceiling(left) + " s left");
                    ctx.Report(label + " · " + step, string.Join(" · ", detailLines), Math.Min(1, t / planned));
                    var nowRows = new List<string> {
                        "Test", label, "Threads", threads.ToString(),
                        "Step", cur < 0 ? "Warm-up (not counted)" : ("Run " + (cur + 1) + " of " + runs),
                        "Score now", ctx.LastLive.HasValue ? F.Score(ctx.LastLive.Value) : "…" };
                    if (scores.Count > 0) { nowRows.Add("Median so far"); nowRows.Add(F.Score(Stats.Median(scores))); }
                    nowRows.Add("Effective clock");
                    nowRows.Add(runPerf > 0 && ctx.BaseMhz > 0 ? F.Ghz(ctx.BaseMhz * runPerf / 100.0) + " (" + Math.Round(runPerf) + "% of base)" : "not reported");
                    nowRows.Add("Time left"); nowRows.Add("about " + Math.Ceiling(left) + " s");
                    // SetNow takes a flat array of alternating labels and values.
                    ctx.SetNow(nowRows.ToArray());
                }
            }
            result.Runs = scores.ToArray();
            double med = Stats.Median(scores);
            result.Score = med;
            // Raw maps the median back to the reference scale, so a score of 1000 equals the
            // reference raw value.
            result.Raw = (med / 1000.0) * (multi ? Scoring.CpuMultiRefRaw : Scoring.CpuSingleRefRaw);
            // Spread is the range over the median, e.g. runs of 1180 to 1200 with median 1190 give
            // about 1.68%.
            result.SpreadPct = med > 0 ? ((scores.Max() - scores.Min()) / med) * 100.0 : 0;
            // Five or six runs compare two at each end, two or three runs compare one, and a
            // single run skips the drop figures.
            int endRuns = Math.Min(2, scores.Count / 2);
            if (endRuns > 0) {
                double early = scores.Take(endRuns).Average(), late = scores.Skip(scores.Count - endRuns).Average();
                result.DropPct = early > 0 ? ((early - late) / early) * 100.0 : 0;
                List<double> allPerf = cycles.SelectMany(p => p).ToList();
                if (allPerf.Count > 0) {
                    result.PerfPct = Stats.Median(allPerf);
                    if (ctx.BaseMhz > 0) result.ClockMhz = ctx.BaseMhz * result.PerfPct.Value / 100.0;
                    // The clock drop uses the same leading and trailing run counts as the score
                    // drop, but over sampler readings.
                    List<double> earlyPerf = cycles.Take(endRuns).SelectMany(p => p).ToList(), latePerf = cycles.Skip(cycles.Count - endRuns).SelectMany(p => p).ToList();
                    if (earlyPerf.Count > 0 && latePerf.Count > 0) {
                        double earlyMean = earlyPerf.Average(), lateMean = latePerf.Average();
                        result.ClockDropPct = earlyMean > 0 ? (earlyMean - lateMean) / earlyMean * 100.0 : null;
                    }
                }
            }
            ulong sink = 0;
            lock (kernelsGate) foreach (CpuKernels k in kernels) sink ^= k.Sink;
            ctx.Keep(sink);
            return result;
        }
    }
}
