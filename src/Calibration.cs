/*
 * Runs the benchmark suites without a window and appends a plain-text report to a file. Run can
 * first time the score kernels one by one, then probes the hardware, picks the tests and drive
 * from the arguments, runs BenchRunner synchronously on the calling thread and writes each test's
 * scores, runs and clocks. An exception is written into the report instead of being thrown, and
 * the report is then appended in both cases.
 */
namespace LanmeLio.Benchmark;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LanmeLio.Kit;

/// <summary>
/// Headless calibration. Runs the same suites the window uses, without a message loop, and reports
/// scores + per-run clocks to a file. <c>--kernels</c> also times the score kernels in isolation.
/// </summary>
internal static class Calibration
{
    /// <summary>
    /// Arguments are --kernels, --tests as a comma list, --drive and --stop-after in seconds. Run
    /// returns 0 whether or not an error occurred.
    /// </summary>
    public static int Run(string[] args, string outPath)
    {
        var sb = new StringBuilder();
        var C = CultureInfo.InvariantCulture;
        try
        {
            if (KitProgram.HasFlag(args, "--kernels"))
            {
                var k = new CpuKernels();
                // Fifty Unit calls run before timing starts, as a warm-up.
                for (int i = 0; i < 50; i++) k.Unit();
                sb.AppendLine("kernel timings (single thread, microseconds per call):");
                sb.AppendLine("  hash     " + Time(() => k.Hash()).ToString("0.0", C));
                sb.AppendLine("  float    " + Time(() => k.FloatMath()).ToString("0.0", C));
                sb.AppendLine("  sort     " + Time(() => k.Sort()).ToString("0.0", C));
                sb.AppendLine("  lz       " + Time(() => k.Compress()).ToString("0.0", C));
                // Unit returns nothing, so the lambda returns 0 to fit Func<object>.
                sb.AppendLine("  unit     " + Time(() => { k.Unit(); return 0; }).ToString("0.0", C));
            }

            var probe = SystemProbe.Collect();
            // Storage runs only when it is named. Unknown names are ignored, and a repeated name
            // is added twice.
            string testsArg = KitProgram.Option(args, "--tests") ?? "single,multi,memory";
            var kinds = new List<TestKind>();
            foreach (var t in testsArg.Split(','))
                switch (t.Trim().ToLowerInvariant())
                {
                    case "single": kinds.Add(TestKind.CpuSingle); break;
                    case "multi": kinds.Add(TestKind.CpuMulti); break;
                    case "memory": kinds.Add(TestKind.Memory); break;
                    case "storage": kinds.Add(TestKind.Storage); break;
                }
            string? driveArg = KitProgram.Option(args, "--drive");
            // A trailing backslash is trimmed, so "D:\" is looked up as "D:". Without --drive the
            // system drive is used.
            var drive = driveArg is not null ? probe.Find(driveArg.TrimEnd('\\')) : probe.SystemDrive;
            sb.AppendLine("cpu: " + probe.Machine.CpuName + " " + probe.Machine.CpuCores + "C/" + probe.Machine.CpuThreads + "T base " + probe.Machine.CpuMaxMhz);
            sb.AppendLine("ram: " + Fmt.Memory(probe.RamBytes) + " " + probe.RamType + "-" + probe.RamRunningSpeed + " modules " + probe.Ram.Count + " single-channel " + probe.SingleChannel);
            foreach (var dk in probe.Drives) sb.AppendLine("drive: " + dk.MenuText + " model " + dk.Model);

            var runner = new BenchRunner(kinds, probe, drive);
            string? stopArg = KitProgram.Option(args, "--stop-after");
            // An unparsable value means no timer is started. The background thread does not keep
            // the process alive, and it calls Stop while Run is still blocking this thread.
            if (stopArg is not null && double.TryParse(stopArg, NumberStyles.Float, C, out double stopSec))
                new Thread(delegate () { Thread.Sleep((int)(stopSec * 1000)); runner.Stop(); }) { IsBackground = true }.Start();
            var started = Stopwatch.StartNew();
            var r = runner.Run();
            sb.AppendLine("elapsed: " + started.Elapsed.TotalSeconds.ToString("0.0", C) + " s");
            // Sections for tests that were not run are null and are left out of the report.
            if (r.Single is not null) sb.AppendLine("single: score " + r.Single.Score.ToString("0", C) + " raw " + r.Single.Raw.ToString("0.0", C)
                + " runs " + string.Join(" ", r.Single.Runs.Select(x => x.ToString("0", C))) + " clock " + r.Single.ClockMhz
                + " perf " + r.Single.PerfPct + " bg " + r.Single.BackgroundPct + " drop " + r.Single.DropPct.ToString("0.0", C));
            if (r.Multi is not null) sb.AppendLine("multi: score " + r.Multi.Score.ToString("0", C) + " raw " + r.Multi.Raw.ToString("0.0", C)
                + " runs " + string.Join(" ", r.Multi.Runs.Select(x => x.ToString("0", C))) + " clock " + r.Multi.ClockMhz
                + " perf " + r.Multi.PerfPct + " bg " + r.Multi.BackgroundPct + " drop " + r.Multi.DropPct.ToString("0.0", C)
                + " clockdrop " + r.Multi.ClockDropPct);
            if (r.Mem is not null) sb.AppendLine("memory: score " + r.Mem.Score.ToString("0", C) + " read " + r.Mem.ReadGBs.ToString("0.00", C) + " copy "
                + r.Mem.CopyGBs.ToString("0.00", C) + " latency " + r.Mem.LatencyNs.ToString("0.0", C) + " threads " + r.Mem.Threads);
            if (r.Disk is not null) sb.AppendLine("storage " + r.Disk.Drive + ": score " + r.Disk.Score.ToString("0", C)
                + " seqR " + r.Disk.SeqReadMBs.ToString("0", C) + " seqW " + r.Disk.SeqWriteMBs.ToString("0", C)
                + " rndR " + r.Disk.RndReadIops.ToString("0", C) + " rndW " + r.Disk.RndWriteIops.ToString("0", C));
            // The drive note is written on its own and doesn't depend on whether storage results
            // exist.
            if (r.DiskNote is not null) sb.AppendLine("storage note: " + r.DiskNote);
        }
        catch (Exception ex)
        {
            // The exception text goes into the report, so lines collected before the failure are
            // still written.
            sb.AppendLine("ERROR " + ex);
        }
        // Append, with a trailing newline.
        File.AppendAllText(outPath, sb.ToString() + Environment.NewLine);
        return 0;
    }

    /// <summary>Single-thread, single-run rate of a kernel in microseconds per call.</summary>
    static double Time(Func<object> f)
    {
        int n = 0;
        var w = Stopwatch.StartNew();
        object? sink = null;
        // The condition is true on the first check, so n is at least 1 and the division below is
        // never by zero. Keeping the last result referenced keeps the calls' output in use.
        while (w.ElapsedMilliseconds < 1500) { sink = f(); n++; }
        GC.KeepAlive(sink);
        // The result is total time divided by the number of calls. For example, 1500 ms over
        // 30,000 calls gives 50 microseconds per call.
        return w.Elapsed.TotalMilliseconds * 1000.0 / n;
    }
}
