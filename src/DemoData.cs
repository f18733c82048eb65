/*
 * Builds fixed sample data: a probe of one laptop and two run records. The derived fields are
 * computed through the same Scoring and Stats helpers that real runs use, so they stay consistent
 * with each record's run list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {
    /// <summary>
    /// The showroom: a plausible finished run and an almost-as-good one from a couple of months
    /// earlier. Every number is invented.
    /// </summary>
    internal static class DemoData {
        /// <summary>
        /// Fills in the machine, one RAM module in a two-slot board, and a single system drive.
        /// </summary>
        public static SystemProbe Probe() {
            MachineInfo m = new MachineInfo();
            m.Manufacturer = "Acer"; m.Model = "Aspire A515-45"; m.Family = "Aspire 5"; m.ProductVersion = "V1.12";
            m.CpuName = "AMD Ryzen 5 5500U with Radeon Graphics"; m.CpuCores = 6; m.CpuThreads = 12; m.CpuMaxMhz = 2100;
            // 8 GiB, that is 8 × 1024³ bytes.
            m.TotalRamBytes = 8L * 1024 * 1024 * 1024;
            m.IsLaptop = true; m.HasBattery = true;
            m.OsName = "Microsoft Windows 11 Home"; m.OsVersion = "10.0.22631"; m.OsBuild = 22631; m.OsDisplayVersion = "23H2"; m.Is64BitOs = true;
            SystemProbe p = new SystemProbe();
            p.Machine = m;
            p.Ram.Add(new RamModule { Bytes = 8L * 1024 * 1024 * 1024, Speed = 3200, Configured = 3200, SmbiosType = 26, FormFactor = 12, Locator = "DIMM 0", Bank = "P0 CHANNEL A" });
            p.RamSlots = 2;
            p.GpuName = "AMD Radeon(TM) Graphics"; p.ScreenInches = 15.6;
            // The volume size and free space match the fixed figures the Disk helper writes.
            p.Drives.Add(new DriveEntry { Letter = "C:", Root = "C:\\", Total = 510571000000L, Free = 61400000000L, IsSystem = true, KindKey = "nvme", KindText = "NVMe SSD", Model = "SK hynix BC711", DiskBytes = 512110190592L });
            return p;
        }

        public static RunRecord Current() {
            RunRecord r = new RunRecord();
            r.When = new DateTime(2026, 11, 24, 19, 42, 0);
            r.AppVersion = AppInfo.Version;
            r.CpuName = "AMD Ryzen 5 5500U with Radeon Graphics";
            // Arguments are per-run scores, thread count, clock in MHz, one more value and
            // background load; the median of these five is 1180.
            r.Single = Cpu(new double[] { 1192, 1186, 1180, 1176, 1171 }, 1, 3920, 3890, 3);
            // With six runs the median is the mean of the middle two, (2390 + 2310) / 2 = 2350.
            r.Multi = Cpu(new double[] { 2540, 2490, 2390, 2310, 2240, 2200 }, 12, 3260, 0, 3);
            // Set directly because the Cpu helper does not compute a clock drop.
            r.Multi.ClockDropPct = 14.2;
            r.Mem = new MemResult { ReadGBs = 21.0, CopyGBs = 9.4, LatencyNs = 92, Threads = 6 };
            r.Mem.Score = Scoring.MemScore(r.Mem.ReadGBs, r.Mem.LatencyNs);
            r.Disk = Disk("C:", "nvme", "NVMe SSD", "SK hynix BC711", 2100, 1650, 10500, 26000);
            return r;
        }

        public static RunRecord Older() {
            RunRecord r = new RunRecord();
            r.When = new DateTime(2026, 9, 14, 18, 5, 0);
            r.AppVersion = AppInfo.Version;
            r.CpuName = "AMD Ryzen 5 5500U with Radeon Graphics";
            r.Single = Cpu(new double[] { 1170, 1168, 1165, 1161, 1158 }, 1, 3900, 0, 2);
            r.Multi = Cpu(new double[] { 2490, 2420, 2330, 2240, 2180, 2150 }, 12, 3210, 0, 4);
            r.Multi.ClockDropPct = 15;
            r.Mem = new MemResult { ReadGBs = 20.6, CopyGBs = 9.2, LatencyNs = 94, Threads = 6 };
            r.Mem.Score = Scoring.MemScore(r.Mem.ReadGBs, r.Mem.LatencyNs);
            r.Disk = Disk("C:", "sata", "SATA SSD", "M.2 SATA SSD 256GB", 545, 468, 8800, 19500);
            // Disk always fills in a 512 GB disk, so the older run overrides the disk and volume
            // sizes for its 256 GB drive.
            r.Disk.DiskBytes = 256060514304L;
            r.Disk.VolumeBytes = 254521000000L;
            return r;
        }

        /// <summary>
        /// The older record comes first, then the current one.
        /// </summary>
        public static List<RunRecord> History() { return new List<RunRecord> { Older(), Current() }; }

        /// <summary>
        /// The base clock is fixed at 2100 MHz, so PerfPct is clock / 2100 × 100, e.g. 3920 gives
        /// about 186.7%. DropPct compares the means of the first two and last two runs: (1192 +
        /// 1186) / 2 = 1189 against 1173.5, about 1.30%. This needs at least two runs and a nonzero
        /// early mean.
        /// </summary>
        private static CpuResult Cpu(double[] runs, int threads, double clock, double unused, double bg) {
            CpuResult c = new CpuResult();
            c.Runs = runs; c.Threads = threads; c.Score = Stats.Median(runs);
            c.Raw = (c.Score / 1000.0) * (threads > 1 ? Scoring.CpuMultiRefRaw : Scoring.CpuSingleRefRaw);
            c.BaseMhz = 2100; c.ClockMhz = clock; c.PerfPct = clock / 2100.0 * 100.0;
            c.BackgroundPct = bg;
            double early = runs.Take(2).Average(); double late = runs.Skip(runs.Length - 2).Average();
            c.DropPct = (early - late) / early * 100.0;
            // For the current single-core runs this is (1192 − 1171) / 1180 × 100, about 1.78%.
            c.SpreadPct = (runs.Max() - runs.Min()) / c.Score * 100.0;
            return c;
        }

        /// <summary>
        /// Disk, volume and free sizes are fixed here, and the score is derived from the four speed
        /// figures through Scoring.DiskScore.
        /// </summary>
        private static DiskResult Disk(string letter, string kind, string kindText, string model, double sr, double sw, double rr, double rw) {
            return new DiskResult { Drive = letter, KindKey = kind, KindText = kindText, Model = model, DiskBytes = 512110190592L, VolumeBytes = 510571000000L, FreeBytes = 61400000000L,
                SeqReadMBs = sr, SeqWriteMBs = sw, RndReadIops = rr, RndWriteIops = rw, Score = Scoring.DiskScore(sr, sw, rr, rw) };
        }
    }
}
