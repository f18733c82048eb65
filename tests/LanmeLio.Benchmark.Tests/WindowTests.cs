/*
 * Window-level tests in demo mode and on the shared AppWindow base: the demo page and a demo run,
 * copying the report, the before and after comparison, the charts, link buttons whose addresses
 * appear in a message box under Mono, the capture command line, the twelve-column card grid,
 * message card height and RunAsync threading. Expected text is computed from DemoData through the
 * same Scoring, F and Report calls the window uses rather than typed in. Private state is read
 * with TestUi.Field, and message box text through a field of Mono's own box form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.Benchmark.Tests.TestUi;

namespace LanmeLio.Benchmark.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// A card with a fixed column span and a fixed height, so the grid can be tested without
        /// real content.
        /// </summary>
        sealed class FixedCard : CardBase
        {
            readonly int height;
            public FixedCard(Theme t, int span, int height) : base(t) { Span = span; this.height = height; }
            public override int MeasureHeight(int width) { return height; }
        }

        [Fact]
        public void Demo_view_shows_the_demo_page_and_run_all_finishes()
        {
            using (var w = new MainWindow(demo: true, running: false, autoRun: false))
            {
                w.Show();
                var notice = Field<NoticeCard>(w, "notice");
                var overall = Field<ScoreCard>(w, "overall");
                Assert.True(TestUi.PumpUntil(() => notice.Parent != null && overall.Parent != null, 10000));
                Assert.Contains(Texts(notice), s => s.StartsWith("Demo data"));
                // The overall text is computed from the demo history through Scoring.Overall and
                // F.Score, and the card must hold exactly that string.
                Assert.Contains(F.Score(Scoring.Overall(ResultSet.From(DemoData.History())).Value), Texts(overall));

                // The demo view keeps its "Demo data" notice after a run; the run lands in the demo history.
                TestUi.Click(Field<FlatButton>(w, "runAllBtn"));
                // In demo mode runAllBtn starts a DemoRunner instead of a real benchmark.
                Assert.IsType<DemoRunner>(Field<IBenchRunner>(w, "runner"));
                Assert.True(TestUi.PumpUntil(() => Field<IBenchRunner>(w, "runner") == null, 60000));
                RunRecord run = Field<RunRecord>(w, "sessionDemo");
                Assert.True(run.HasAll && !run.Stopped);
                // The finished run is kept in sessionDemo and demoHistory then holds three
                // records; the overall card shows the new run's score.
                Assert.Equal(3, Field<List<RunRecord>>(w, "demoHistory").Count);
                Assert.Contains(F.Score(run.Overall.Value), Texts(overall));
            }
        }

        static MainWindow OpenDemo()
        {
            var w = new MainWindow(demo: true, running: false, autoRun: false);
            w.Show();
            // The demo page counts as ready once the recs card has a parent.
            Assert.True(TestUi.PumpUntil(() => Field<ItemsCard>(w, "recs").Parent != null, 10000));
            return w;
        }

        // What a message box would show: Mono's box keeps its text in msgbox_text. The box is closed at once.
        static string MessageShownBy(Control button)
        {
            string shown = null;
            // The timer starts before the click because a message box is modal; its Tick runs
            // inside the box's message loop every 50 ms, finds the box by type name, reads the
            // text and closes it, which lets Click return.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    Form box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    // Ticks that come before the box appears just wait for the next one.
                    if (box == null) return;
                    timer.Stop();
                    shown = Field<string>(box, "msgbox_text");
                    box.Close();
                };
                timer.Start();
                TestUi.Click(button);
            }
            // Stays null if no message box appeared during the click.
            return shown;
        }

        [Fact]
        public void Copy_results_puts_the_report_on_the_clipboard()
        {
            using (MainWindow w = OpenDemo())
            {
                var copy = Field<FlatButton>(w, "copyBtn");
                TestUi.Click(copy);
                // The clipboard must hold exactly Report.Text for the demo history and probe, and
                // the button text changes to "Copied".
                Assert.Equal(Report.Text(ResultSet.From(DemoData.History()), DemoData.Probe(), true), Clipboard.GetText());
                Assert.Equal("Copied", copy.Text);
            }
        }

        [Fact]
        public void Before_after_shows_each_tests_change_in_percent_and_its_tone()
        {
            RunRecord before = DemoData.Older(), after = DemoData.Current();
            using (MainWindow w = OpenDemo())
            {
                List<KeyValueRow> rows = Field<KeyValueCard>(w, "compare").Rows;
                KeyValueRow single = rows.Single(r => r.Key == "CPU single-core"), storage = rows.Single(r => r.Key == "Storage (C:)");
                // The expected change is the percent from the older to the current demo run, so a
                // score going from 1000 to 1100 gives 10 before F.Change formats it.
                Assert.EndsWith("(" + F.Change((after.Single.Score / before.Single.Score - 1) * 100) + ")", single.Value);
                Assert.Equal(Tone.Neutral, single.Tone);
                Assert.EndsWith("(" + F.Change((after.Disk.Score / before.Disk.Score - 1) * 100) + ")", storage.Value);
                // By the demo values, single-core stays Neutral while storage is Good.
                Assert.Equal(Tone.Good, storage.Tone);
            }
        }

        [Fact]
        public void Charts_put_this_pc_first_against_the_reference_classes()
        {
            RunRecord run = DemoData.Current();
            using (MainWindow w = OpenDemo())
            {
                var cpu = Field<ChartCard>(w, "cpuChart");
                var disk = Field<ChartCard>(w, "diskChart");
                Assert.Equal("This PC", Field<IList<string>>(cpu, "categories")[0]);
                // The first value of each series is this PC: single then multi CPU score, and for
                // the disk chart sequential read then write MB/s.
                Assert.Equal(new[] { run.Single.Score, run.Multi.Score }, Field<IList<ChartSeries>>(cpu, "series").Select(x => x.Values[0]));
                Assert.Equal("This drive", Field<IList<string>>(disk, "categories")[0]);
                Assert.Equal(new[] { run.Disk.SeqReadMBs, run.Disk.SeqWriteMBs }, Field<IList<ChartSeries>>(disk, "series").Select(x => x.Values[0]));
                Assert.NotNull(cpu.Parent);
                Assert.NotNull(disk.Parent);
            }
        }

        // Under Mono no browser opens, so the address is shown in a message box.
        [Fact]
        public void Advice_Website_Privacy_and_Tools_show_their_lanmelio_addresses()
        {
            using (MainWindow w = OpenDemo())
            {
                string address = "The browser could not be opened. The address is:\n\n";
                // The first recs button is an advice link; its address starts with the site's /go/
                // path and carries a maker pair in the query.
                string advice = MessageShownBy(Buttons(Field<ItemsCard>(w, "recs")).First());
                Assert.StartsWith(address + AppInfo.SiteUrl("/go/"), advice);
                Assert.Contains("maker=Acer", advice);
                Assert.Equal(address + AppInfo.SiteUrl("/apps/benchmark"), MessageShownBy(Buttons(w.Header).Single(b => b.Text == "Website")));
                // Privacy shows PrivacyText itself rather than an address.
                Assert.Equal(w.PrivacyText, MessageShownBy(Buttons(w.Header).Single(b => b.Text == "Privacy")));
                Assert.Equal(address + AppInfo.SiteUrl("/apps/cool-check"), MessageShownBy(Buttons(Field<ToolsCard>(w, "tools")).Single(b => b.Text == "Get Cool Check")));
            }
        }

        [Fact]
        public void Demo_capture_leaves_a_png_and_exits()
        {
            string dir = TestUi.TempDir();
            // The built assembly runs in a separate mono process with --demo --capture into a
            // fresh folder; the paths are quoted so spaces survive.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainWindow).Assembly.Location + "\" --demo --capture \"" + dir + "\"");
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                bool exited = p.WaitForExit(60000);
                // A process still running after 60 s is killed so it does not outlive the test;
                // the assert still fails.
                if (!exited) p.Kill();
                Assert.True(exited);
            }
            Assert.True(new FileInfo(Path.Combine(dir, "benchmark.png")).Length > 0);
        }

        [Fact]
        public void Cards_fill_rows_of_twelve_columns_as_tall_as_the_tallest()
        {
            using (var w = new AppWindow(MarkStyle.Benchmark))
            {
                w.InitialSize = new Size(1000, 700);
                w.Show();
                var a = new FixedCard(w.T, 8, 100);
                var b = new FixedCard(w.T, 4, 150);
                var c = new FixedCard(w.T, 6, 80);
                // At 1000 wide, spans 8 and 4 fill the twelve columns, so a and b share a row and
                // both take its tallest height, 150; c wraps to the next row at the left edge and
                // keeps 80.
                w.ShowCards(true, a, b, c);
                Assert.Equal(a.Top, b.Top);
                Assert.Equal(new[] { 150, 150, 80 }, new[] { a.Height, b.Height, c.Height });
                Assert.True(a.Right < b.Left && a.Width > b.Width);
                Assert.True(c.Top > a.Bottom);
                Assert.Equal(a.Left, c.Left);

                // Cards taken off the page stay usable for the next ShowCards.
                w.ShowCards(true, c);
                // a leaves the page but is not disposed, so it can be shown again.
                Assert.Null(a.Parent);
                Assert.False(a.IsDisposed);
            }
        }

        [Fact]
        public void A_message_card_is_as_tall_as_its_one_action_needs()
        {
            using (var w = new AppWindow(MarkStyle.Benchmark))
            {
                w.InitialSize = new Size(1000, 700);
                w.Show();
                MessageCard card = w.ShowMessage(Tone.Bad, "Could not read this PC", "Access denied");
                card.AddAction("Try again", ButtonKind.Primary, null, () => { });
                // The single action's button must end above the card's bottom, so the measured
                // height includes the button row.
                Assert.True(Buttons(card).Single().Bottom < card.Height);
            }
        }

        [Fact]
        public void RunAsync_reports_errors_on_the_ui_thread_and_nothing_once_closed()
        {
            var w = new AppWindow(MarkStyle.Benchmark);
            w.Show();
            int ui = Thread.CurrentThread.ManagedThreadId, seen = -1;
            // The work throws; once the loop is pumped, the error callback must run on the test's
            // UI thread.
            w.RunAsync<int>(() => { throw new IOException("disk gone"); }, r => { }, ex => { seen = Thread.CurrentThread.ManagedThreadId; }, true);
            Assert.True(TestUi.PumpUntil(() => seen != -1, 5000));
            Assert.Equal(ui, seen);

            bool late = false;
            var go = new ManualResetEvent(false);
            // This job waits on go until the window is closed and disposed, so neither callback
            // may run afterwards.
            w.RunAsync(() => { go.WaitOne(); return 1; }, r => { late = true; }, ex => { late = true; });
            w.Close();
            w.Dispose();
            go.Set();
            // The result is ignored: a timeout is the expected outcome, and 500 ms of pumping
            // gives a late callback time to show up.
            TestUi.PumpUntil(() => late, 500);
            Assert.False(late);
        }
    }
}
