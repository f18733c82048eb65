/*
 * Round-trips runs and settings through History's save and load, and checks that a history file
 * that isn't JSON loads as an empty list. xUnit builds a new instance for each test, so the
 * constructor clears the saved history before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class HistoryTests
    {
        public HistoryTests()
        {
            TestUi.ClearHistory();
        }

        static CpuResult Cpu(double score, int threads)
        {
            // Fractions, a negative value, nulls and a two-element array make the round trip check
            // each kind of field.
            return new CpuResult { Score = score, Raw = 812.37, Runs = new[] { 1192.5, 1180 }, Threads = threads, ClockMhz = 3920,
                PerfPct = 97.5, BaseMhz = null, DropPct = -1.2, ClockDropPct = 14.2, BackgroundPct = null, SpreadPct = 0.75 };
        }

        [Fact]
        public void SavedRunLoadsBackFieldByField()
        {
            var run = new RunRecord
            {
                When = new DateTime(2026, 3, 1, 9, 30, 15), AppVersion = "1.0", CpuName = "AMD Ryzen 5 5500U \"test\"", Stopped = true,
                Single = Cpu(1186.4, 1), Multi = Cpu(2540.1, 12),
                Mem = new MemResult { Score = 1012.3, ReadGBs = 21.05, CopyGBs = 9.4, LatencyNs = 92.1, Threads = 6 },
                Disk = new DiskResult { Score = 1502.7, Drive = "C:", KindKey = "nvme", KindText = "NVMe SSD", Model = "SK hynix BC711",
                    DiskBytes = 512110190592L, VolumeBytes = 510571000000L, FreeBytes = 61400000000L,
                    SeqReadMBs = 2100.5, SeqWriteMBs = 1650, RndReadIops = 10500, RndWriteIops = 26000 }
            };
            History.Save(new List<RunRecord> { run });

            var loaded = History.Load();

            Assert.Single(loaded);
            // Strict equivalence compares every member in both directions, so a dropped or extra
            // field fails.
            Assert.Equivalent(run, loaded[0], strict: true);
        }

        [Fact]
        public void HistoryThatIsNotJsonLoadsEmpty()
        {
            Directory.CreateDirectory(History.Folder);
            // Load reads history.json in History.Folder, so garbage written there must come back
            // as an empty list.
            File.WriteAllText(Path.Combine(History.Folder, "history.json"), "this is not JSON");

            Assert.Empty(History.Load());
        }

        [Fact]
        public void SettingsRoundTrip()
        {
            // The "odd" value holds quotes, a backslash, a non-ASCII letter, a newline and a tab,
            // all of which must survive the round trip.
            var settings = new Dictionary<string, string> { { "drive", "D:" }, { "profile", "gaming" }, { "odd", "a \"b\" \\ é\n\t" } };
            History.SaveSettings(settings);

            Assert.Equal(settings, History.LoadSettings());
        }
    }
}
