/*
 * End-to-end tests of MainWindow on the real machine rather than demo data. Each test opens the
 * window, waits for its cards, clicks through TestUi, then reads private fields, the saved history
 * and the settings to check the outcome. The constructor wipes History.Folder, and xUnit makes a
 * new instance for each test, so History.Load sees only what that test wrote with History.Save.
 * Several tests run real benchmarks, so some waits allow up to five minutes. Fields are read by
 * names such as "runner", "tests" and "notice", which ties these tests to MainWindow's private
 * members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.Benchmark.Tests.TestUi;

namespace LanmeLio.Benchmark.Tests
{
    // The window on this PC, as the program opens it: each test starts from an empty History.Folder.
    public class ThisPcTests
    {
        /// <summary>
        /// Private ScoreCard field names, one per test kind, so a check can cover every score at
        /// once.
        /// </summary>
        static readonly string[] ScoreCards = { "scSingle", "scMulti", "scMem", "scDisk" };

        public ThisPcTests()
        {
            ClearHistory();
        }

        /// <summary>
        /// Builds a saved run on the given day with only CPU results: each score is also its single
        /// entry in Runs, with 1 and 2 threads; memory and storage stay unset.
        /// </summary>
        static RunRecord Run(int day, double single, double multi)
        {
            return new RunRecord { When = new DateTime(2026, 11, day, 10, 0, 0),
                Single = new CpuResult { Score = single, Runs = new[] { single }, Threads = 1 },
                Multi = new CpuResult { Score = multi, Runs = new[] { multi }, Threads = 2 } };
        }

        static MainWindow Open(bool autoRun = false)
        {
            var w = new MainWindow(demo: false, running: false, autoRun: autoRun);
            w.Show();
            // The window counts as ready once the tests card has a parent, that is once it has
            // been placed on the page; the wait is up to 30 s.
            Assert.True(TestUi.PumpUntil(() => Field<TestsCard>(w, "tests").Parent != null, 30000));
            return w;
        }

        static void WaitForRun(MainWindow w)
        {
            // The runner field returns to null when a run ends, finished or stopped; five minutes
            // allows a full real run.
            Assert.True(TestUi.PumpUntil(() => Field<IBenchRunner>(w, "runner") == null, 300000));
        }

        static string Verdict(MainWindow w, string card)
        {
            return Field<string>(Field<ScoreCard>(w, card), "verdict");
        }

        static double Score(MainWindow w, string card)
        {
            // Scores are shown with thousands separators, so "1,234" must parse as 1234 whatever
            // the machine's culture.
            return double.Parse(Field<string>(Field<ScoreCard>(w, card), "value"), NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }

        static List<Item> Items(ItemsCard card)
        {
            return Field<List<Item>>(card, "items");
        }

        [Fact]
        public void Opening_reads_this_pc_and_shows_its_drive_and_four_untested_scores()
        {
            // The machine is probed here as well, so the expected drive letter comes from the same
            // probe the window uses.
            DriveEntry system = SystemProbe.Collect().SystemDrive;
            using (MainWindow w = Open())
            {
                TestRow storage = Field<TestsCard>(w, "tests").Row(TestKind.Storage);
                // The storage row's Extra button names the system drive followed by ▾, and its
                // detail starts with the letter and " · ".
                Assert.Equal("Drive " + system.Letter + " ▾", storage.Extra.Text);
                Assert.StartsWith(system.Letter + " · ", storage.Detail);
                Assert.All(ScoreCards, c => Assert.Equal("Not tested", Verdict(w, c)));
                Assert.All(ScoreCards, c => Assert.NotNull(Field<ScoreCard>(w, c).Parent));
                Assert.DoesNotContain("Getting ready", w.Header.Subtitle);
            }
        }

        [Fact]
        public void Run_at_start_runs_all_four_tests_and_saves_the_run()
        {
            using (MainWindow w = Open(autoRun: true))
            {
                // With autoRun the runner already exists when Open returns, before any click.
                Assert.NotNull(Field<IBenchRunner>(w, "runner"));
                WaitForRun(w);
                Assert.All(ScoreCards, c => Assert.True(Score(w, c) > 0, c));
                // Exactly one record is saved, and it must hold all four results and not be marked
                // stopped.
                RunRecord run = Assert.Single(History.Load());
                Assert.True(run.HasAll && !run.Stopped);
            }
        }

        [Fact]
        public void A_rows_Run_button_runs_that_test_alone()
        {
            using (MainWindow w = Open())
            {
                TestUi.Click(Field<TestsCard>(w, "tests").Row(TestKind.Memory).Run);
                WaitForRun(w);
                Assert.True(Score(w, "scMem") > 0);
                // Running one row leaves the other cards "Not tested" and saves a record holding
                // only the memory result.
                Assert.All(new[] { "scSingle", "scMulti", "scDisk" }, c => Assert.Equal("Not tested", Verdict(w, c)));
                RunRecord run = Assert.Single(History.Load());
                Assert.NotNull(run.Mem);
                Assert.True(run.Single == null && run.Multi == null && run.Disk == null);
            }
        }

        [Fact]
        public void Stop_ends_the_storage_test_keeps_earlier_scores_and_leaves_no_temp_folder()
        {
            // The saved run gives scSingle a score of 1000, which must still be shown after the
            // stop.
            History.Save(new List<RunRecord> { Run(1, 1000, 2000) });
            using (MainWindow w = Open())
            {
                DriveEntry drive = Field<SystemProbe>(w, "realProbe").SystemDrive;
                TestUi.Click(Field<TestsCard>(w, "tests").Row(TestKind.Storage).Run);
                IBenchRunner runner = Field<IBenchRunner>(w, "runner");
                // The stop is timed for the sequential write phase; the status must match this
                // text exactly within 60 s or the test fails.
                Assert.True(TestUi.PumpUntil(() => runner.Snapshot().Status == "Storage · sequential write", 60000));

                TestUi.Click(Field<FlatButton>(w, "stopBtn"));
                WaitForRun(w);

                Assert.Contains(Texts(Field<NoticeCard>(w, "notice")), s => s.StartsWith("Stopped"));
                Assert.Equal(1000, Score(w, "scSingle"));
                // The stop must also remove the temporary folder at the drive's root.
                Assert.False(Directory.Exists(Path.Combine(drive.Root, "LanmeLio Benchmark temp")));
            }
        }

        [Fact]
        public void The_drive_picked_in_the_storage_rows_menu_is_saved()
        {
            using (MainWindow w = Open())
            {
                DriveEntry drive = Field<SystemProbe>(w, "realProbe").SystemDrive;
                // Clicking Extra opens the drive menu; choosing the system drive's item must save
                // its letter as the "drive" setting.
                TestUi.Click(Field<TestsCard>(w, "tests").Row(TestKind.Storage).Extra);
                // Mono's ToolStripManager keeps every tool strip; the drive menu is the one on screen.
                var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                // Single throws unless exactly one context menu is visible.
                ContextMenuStrip menu = strips.Select(r => r.Target).OfType<ContextMenuStrip>().Single(m => m.Visible);

                menu.Items.Cast<ToolStripItem>().Single(i => i.Text == drive.MenuText).PerformClick();
                // The menu is closed after the click so it is not left on screen for later tests.
                menu.Close();

                Assert.Equal(drive.Letter, History.LoadSettings()["drive"]);
            }
        }

        [Fact]
        public void Gaming_is_saved_and_rebuilds_the_advice_for_it()
        {
            // With a saved CPU-only run, the advice starts without the gaming processor item;
            // clicking "Gaming" must save the profile and rebuild the advice in the open window.
            History.Save(new List<RunRecord> { Run(1, 1000, 2000) });
            using (MainWindow w = Open())
            {
                var recs = Field<ItemsCard>(w, "recs");
                Assert.DoesNotContain(Items(recs), it => it.Title == "The processor limits gaming");

                TestUi.Click(Buttons(Field<TestsCard>(w, "tests")).Single(b => b.Text == "Gaming"));

                Assert.Equal("gaming", History.LoadSettings()["profile"]);
                Assert.Contains(Items(recs), it => it.Title == "The processor limits gaming");
            }
        }

        [Fact]
        public void History_compares_with_an_older_run_resets_and_clears()
        {
            // Two saved runs; Compare must mark the one at index 1 with a "Compared" chip and swap
            // the buttons to Reset and Clear, and Reset swaps them back.
            History.Save(new List<RunRecord> { Run(1, 1000, 2000), Run(2, 1100, 2100) });
            using (MainWindow w = Open())
            {
                var history = Field<ItemsCard>(w, "historyCard");
                TestUi.Click(Buttons(history).Single(b => b.Text == "Compare"));
                Assert.Equal(new[] { "Reset", "Clear" }, Buttons(history).Select(b => b.Text));
                Assert.Contains(Items(history)[1].Chips, c => c.Key == "Compared");

                TestUi.Click(Buttons(history).Single(b => b.Text == "Reset"));
                Assert.Equal(new[] { "Compare", "Clear" }, Buttons(history).Select(b => b.Text));

                // Background is true only for the Clear click and is put back in finally, even if
                // the click throws.
                KitProgram.Background = true;
                try { TestUi.Click(Buttons(history).Single(b => b.Text == "Clear")); }
                finally { KitProgram.Background = false; }
                // Clearing empties the saved history, takes the history card off the page and
                // shows the "Ready when you are" notice.
                Assert.Empty(History.Load());
                Assert.Null(history.Parent);
                Assert.Contains(Texts(Field<NoticeCard>(w, "notice")), s => s.StartsWith("Ready when you are"));
            }
        }

        [Fact]
        public void A_history_that_cannot_be_read_shows_the_error_and_offers_the_demo()
        {
            Directory.CreateDirectory(History.Folder);
            // The single-core "runs" list holds an object where Run above stores numbers, so this
            // history cannot be read as runs.
            File.WriteAllText(Path.Combine(History.Folder, "history.json"),
                "{\"runs\": [{\"when\": \"2026-11-01T10:00:00\", \"cpuSingle\": {\"score\": 1000, \"runs\": [{}]}}]}");
            // Opened without Open, because here the tests card never gets a parent; the window's
            // one Panel page shows a MessageCard instead.
            using (var w = new MainWindow(demo: false, running: false, autoRun: false))
            {
                w.Show();
                Control page = w.Controls.OfType<Panel>().Single();
                MessageCard card = null;
                Assert.True(TestUi.PumpUntil(() => (card = page.Controls.OfType<MessageCard>().SingleOrDefault()) != null, 30000));
                Assert.Equal("Could not read this PC", card.Title);
                Assert.Equal(new[] { "Try again", "Show demo" }, Buttons(card).Select(b => b.Text));

                // The second button is "Show demo"; it must switch to demo data, which the notice
                // confirms.
                TestUi.Click(Buttons(card)[1]);
                Assert.Contains(Texts(Field<NoticeCard>(w, "notice")), s => s.StartsWith("Demo data"));
            }
        }

        [Fact]
        public void Calibration_reports_the_machine_and_the_listed_tests_only()
        {
            string report = Path.Combine(TestUi.TempDir(), "report.txt");

            // "bogus" in the test list must not make Calibration.Run fail: the exit code is still
            // 0 and only memory is measured.
            Assert.Equal(0, Calibration.Run(new[] { "--calibrate", report, "--tests", "memory,bogus" }, report));

            string[] lines = File.ReadAllLines(report);
            Assert.All(new[] { "cpu: ", "ram: ", "drive: ", "elapsed: ", "memory: score " }, l => Assert.Contains(lines, x => x.StartsWith(l)));
            // Apart from drive lines, exactly four lines are written: cpu, ram, elapsed and the
            // memory score, so the unknown test adds none.
            Assert.Equal(4, lines.Count(l => l.Length > 0 && !l.StartsWith("drive: ")));
        }
    }
}
