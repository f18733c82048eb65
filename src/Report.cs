/*
 * Builds the plain-text summary of one result set as lines in a StringBuilder. A header comes
 * first, then a machine block and a blank line, then the overall score and one line or block for
 * each test that has a result. It ends with the reference text and the site link. Every test is
 * optional, so any section whose result is null is left out.
 */
using System;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    // The copyable summary of the results.
    internal static class Report
    {
        public static string Text(ResultSet s, SystemProbe p, bool demo)
        {
            var b = new StringBuilder();
            // The demo flag labels the header so sample numbers can't pass for real ones. The time
            // shown is the newest result in the set.
            b.AppendLine(AppInfo.ProductName + " " + AppInfo.Version + " — results"
                + (demo ? " (DEMO DATA)" : "") + ", " + F.DateTimeShort(s.Newest));

            // With no probe or no machine information the hardware block is skipped, and the
            // report still builds from the scores alone.
            if (p != null && p.Machine != null)
            {
                var m = p.Machine;
                b.AppendLine("PC: " + m.DisplayName + (m.IsLaptop ? " (laptop)" : ""));
                b.AppendLine("Processor: " + (m.CpuName ?? "unknown") + " · " + m.CpuCores + " cores / " + m.CpuThreads + " threads");
                string mem = Fmt.Memory(p.RamBytes);
                // The type is added only when known, and the running speed only when positive, so
                // type "DDR4" at 2400 gives "DDR4-2400" and an unknown speed gives just "DDR4".
                if (p.RamType != null) mem += " " + p.RamType + (p.RamRunningSpeed > 0 ? "-" + p.RamRunningSpeed : "");
                if (p.Ram.Count > 0) mem += " · " + p.Ram.Count + (p.Ram.Count == 1 ? " module" : " modules");
                // SingleChannel is nullable, so only an explicit true adds the note. False and
                // unknown both add nothing.
                if (p.SingleChannel == true) mem += " · single channel";
                b.AppendLine("Memory: " + mem);
                if (m.OsName != null) b.AppendLine("Windows: " + m.OsName + (m.OsDisplayVersion != null ? " " + m.OsDisplayVersion : ""));
            }
            b.AppendLine();

            // Overall is null when no test has a positive score, and then the overall line is
            // omitted.
            double? over = Scoring.Overall(s);
            if (over != null)
            {
                Tone tone;
                // A null kind selects the overall thresholds. The tone is not used here, and
                // "partial" marks a set that lacks some tests.
                b.AppendLine("Overall score: " + F.Score(over.Value) + " (" + Scoring.Verdict(null, over.Value, out tone)
                    + (s.HasAll ? "" : ", partial") + ")");
            }
            if (s.Single != null)
            {
                b.Append("CPU single-core: " + F.Score(s.Single.Score));
                if (s.Single.ClockMhz != null) b.Append(" · effective clock " + F.Ghz(s.Single.ClockMhz.Value));
                b.AppendLine(" · median of " + s.Single.Runs.Length + " runs");
            }
            if (s.Multi != null)
            {
                b.Append("CPU multi-core: " + F.Score(s.Multi.Score) + " · " + s.Multi.Threads + " threads");
                if (s.Multi.ClockMhz != null) b.Append(" · effective clock " + F.Ghz(s.Multi.ClockMhz.Value));
                // DropPct is negated so a clock drop prints as a negative change.
                b.AppendLine(" · speed change during the test " + F.Change(-s.Multi.DropPct));
            }
            if (s.Mem != null)
            {
                b.AppendLine("Memory: " + F.Score(s.Mem.Score) + " · read " + F.GBs(s.Mem.ReadGBs) + " · copy " + F.GBs(s.Mem.CopyGBs)
                    + " · latency " + F.N1(s.Mem.LatencyNs) + " ns");
            }
            if (s.Disk != null)
            {
                DiskResult d = s.Disk;
                b.AppendLine("Storage " + d.Drive + " (" + (d.KindText ?? "drive") + (d.Model != null ? ", " + d.Model : "") + "): "
                    + F.Score(d.Score));
                // The block size and queue depth are fixed text and are not read from the result.
                b.AppendLine("  sequential read " + F.MBs(d.SeqReadMBs) + " · write " + F.MBs(d.SeqWriteMBs) + " (1 MB blocks, 8 queued)");
                b.AppendLine("  4K random read " + F.Iops(d.RndReadIops) + " · write " + F.Iops(d.RndWriteIops) + " (queue depth 1)");
            }
            else if (!string.IsNullOrEmpty(s.DiskNote))
            {
                // The note appears only when there is no storage result and the note is non-empty.
                b.AppendLine("Storage: not tested — " + s.DiskNote);
            }

            b.AppendLine();
            b.AppendLine(Scoring.ReferenceText + ".");
            b.AppendLine(AppInfo.SiteUrl("/apps/benchmark"));
            return b.ToString();
        }
    }
}
