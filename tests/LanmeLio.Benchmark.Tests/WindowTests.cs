using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class WindowTests
    {
        sealed class FixedCard : CardBase
        {
            readonly int height;
            public FixedCard(Theme t, int span, int height) : base(t) { Span = span; this.height = height; }
            public override int MeasureHeight(int width) { return height; }
        }

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        // Every string a card holds, whatever its fields are called.
        static List<string> Texts(object o)
        {
            var all = new List<string>();
            for (Type t = o.GetType(); t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType == typeof(string) && f.GetValue(o) != null) all.Add((string)f.GetValue(o));
                }
            }
            return all;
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
                Assert.Contains(F.Score(Scoring.Overall(ResultSet.From(DemoData.History())).Value), Texts(overall));

                // The demo view keeps its "Demo data" notice after a run; the run lands in the demo history.
                TestUi.Click(Field<FlatButton>(w, "runAllBtn"));
                Assert.IsType<DemoRunner>(Field<IBenchRunner>(w, "runner"));
                Assert.True(TestUi.PumpUntil(() => Field<IBenchRunner>(w, "runner") == null, 60000));
                RunRecord run = Field<RunRecord>(w, "sessionDemo");
                Assert.True(run.HasAll && !run.Stopped);
                Assert.Equal(3, Field<List<RunRecord>>(w, "demoHistory").Count);
                Assert.Contains(F.Score(run.Overall.Value), Texts(overall));
            }
        }

        [Fact]
        public void Demo_capture_leaves_a_png_and_exits()
        {
            string dir = TestUi.TempDir();
            var psi = new ProcessStartInfo("mono", "\"" + typeof(MainWindow).Assembly.Location + "\" --demo --capture \"" + dir + "\"");
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                bool exited = p.WaitForExit(60000);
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
                w.ShowCards(true, a, b, c);
                Assert.Equal(a.Top, b.Top);
                Assert.Equal(new[] { 150, 150, 80 }, new[] { a.Height, b.Height, c.Height });
                Assert.True(a.Right < b.Left && a.Width > b.Width);
                Assert.True(c.Top > a.Bottom);
                Assert.Equal(a.Left, c.Left);

                // Cards taken off the page stay usable for the next ShowCards.
                w.ShowCards(true, c);
                Assert.Null(a.Parent);
                Assert.False(a.IsDisposed);
            }
        }

        [Fact]
        public void RunAsync_reports_errors_on_the_ui_thread_and_nothing_once_closed()
        {
            var w = new AppWindow(MarkStyle.Benchmark);
            w.Show();
            int ui = Thread.CurrentThread.ManagedThreadId, seen = -1;
            w.RunAsync<int>(() => { throw new IOException("disk gone"); }, r => { }, ex => { seen = Thread.CurrentThread.ManagedThreadId; }, true);
            Assert.True(TestUi.PumpUntil(() => seen != -1, 5000));
            Assert.Equal(ui, seen);

            bool late = false;
            var go = new ManualResetEvent(false);
            w.RunAsync(() => { go.WaitOne(); return 1; }, r => { late = true; }, ex => { late = true; });
            w.Close();
            w.Dispose();
            go.Set();
            TestUi.PumpUntil(() => late, 500);
            Assert.False(late);
        }
    }
}
