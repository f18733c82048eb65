/*
 * Checks the app's cards against the data they are built from. The first test opens the demo
 * MainWindow, reads its private cards through TestUi helpers and compares them with values worked
 * out again from ResultSet, Scoring and Advice. It then clicks a history button and checks that
 * the compare baseline moves. The other tests build NoticeCard, ItemsCard, KeyValueCard and
 * ChartCard alone with a 96 DPI theme, drive them through Set, SetItems, Add or SetData, and check
 * their buttons, measured heights or painted pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;
using Xunit;
using static LanmeLio.Benchmark.Tests.TestUi;

namespace LanmeLio.Benchmark.Tests
{
    public class CardsTests
    {
        [Fact]
        public void Demo_page_shows_verdicts_advice_actions_details_and_compares_with_the_chosen_run()
        {
            using (var w = new MainWindow(demo: true, running: false, autoRun: false))
            {
                // A third run between the two demo runs, so Compare on the oldest moves the baseline.
                RunRecord mid = DemoData.Older();
                mid.When = new DateTime(2026, 10, 20, 12, 0, 0);
                // This is the window's own list, so the added run is part of the data the page is
                // built from once the window shows.
                List<RunRecord> runs = Field<List<RunRecord>>(w, "demoHistory");
                runs.Add(mid);
                w.Show();
                var details = Field<KeyValueCard>(w, "details");
                // The cards reach the page only after the window has loaded, so the test pumps
                // messages until the details card has a parent, for up to 10000 ms.
                Assert.True(TestUi.PumpUntil(() => details.Parent != null, 10000));

                // The expected scores come from the same runs list, including the added run.
                ResultSet s = ResultSet.From(runs);
                double[] scores = { s.Single.Score, s.Multi.Score, s.Mem.Score, s.Disk.Score };
                string[] cards = { "scSingle", "scMulti", "scMem", "scDisk" };
                // The four card fields are in the order of Scoring.All, so index i pairs each card
                // with its scoring entry. The tone from Verdict is not checked.
                for (int i = 0; i < 4; i++)
                {
                    Tone tone;
                    var card = Field<ScoreCard>(w, cards[i]);
                    Assert.NotNull(card.Parent);
                    Assert.Equal(Scoring.Verdict(Scoring.All[i], scores[i], out tone), Field<string>(card, "verdict"));
                }

                var recs = Field<ItemsCard>(w, "recs");
                // The expected buttons are only the advice items that carry an action, in order,
                // built for the "office" profile with the demo probe.
                var actions = Advice.Build(w, s, DemoData.Probe(), "office").Where(it => it.Action != null).Select(it => it.ActionText).ToList();
                Assert.NotEmpty(actions);
                Assert.Equal(actions, Buttons(recs).Select(b => b.Text));
                // As many distinct Top values as buttons means each button sits on its own row.
                Assert.Equal(actions.Count, Buttons(recs).Select(b => b.Top).Distinct().Count());
                // Every button must lie inside the card's client area, so the card grew tall
                // enough for all of them.
                Assert.All(Buttons(recs), b => Assert.True(recs.ClientRectangle.Contains(b.Bounds)));

                Assert.Equal("Processor", details.Rows.First().Key);
                Assert.Equal("Scale", details.Rows.Last().Key);
                Assert.Equal(Tone.Warn, details.Rows.Single(r => r.Key == "Installed memory").Tone);

                var compare = Field<KeyValueCard>(w, "compare");
                var history = Field<ItemsCard>(w, "historyCard");
                // Before any click, the compare card names the added run as its baseline.
                Assert.Equal("vs. " + F.Date(mid.When), compare.TitleNote);
                TestUi.Click(Buttons(history).Last(b => b.Text == "Compare"));
                Assert.Equal("vs. " + F.Date(DemoData.Older().When), compare.TitleNote);
                // After the click, the history card has rebuilt its buttons and shows exactly
                // these three, in this order.
                Assert.Equal(new[] { "Compare", "Reset", "Clear" }, Buttons(history).Select(b => b.Text));
            }
        }

        [Fact]
        public void Notice_button_runs_its_action_until_a_Set_without_one_hides_it()
        {
            // A fixed width lets the test check that the button ends inside the card's right edge.
            using (var notice = new NoticeCard(new Theme(96)) { Width = 800 })
            {
                int runs = 0;
                notice.Set(Tone.Info, "Demo data", "Back to my PC", () => runs++);
                FlatButton b = Buttons(notice).Single();
                Assert.True(b.Visible && b.Right <= notice.Width);
                TestUi.Click(b);
                Assert.Equal(1, runs);

                // Set without an action hides the same button instance instead of removing it, so
                // b can still be checked.
                notice.Set(Tone.Warn, "Stopped");
                Assert.False(b.Visible);
            }
        }

        [Fact]
        public void SetItems_disposes_the_old_buttons_and_adds_one_per_action()
        {
            using (var card = new ItemsCard(new Theme(96), "History") { Width = 700 })
            {
                card.SetItems(new List<Item> { new Item(Tone.Info, "a", "x").WithAction("Compare", null, () => { }), new Item(Tone.Neutral, "b", null) });
                // Only the first item has an action, so exactly one button exists before the
                // second SetItems.
                FlatButton old = Buttons(card).Single();
                int clicked = 0;
                // The chip on the first item adds no button, so the buttons are only Reset and
                // Clear.
                card.SetItems(new List<Item> { new Item(Tone.Info, "c", "y").WithAction("Reset", null, () => clicked++).Chip("Compared", Tone.Info),
                    new Item(Tone.Neutral, "d", "z").WithAction("Clear", null, () => { }) });
                Assert.True(old.IsDisposed);
                Assert.Equal(new[] { "Reset", "Clear" }, Buttons(card).Select(b => b.Text));
                TestUi.Click(Buttons(card)[0]);
                Assert.Equal(1, clicked);
            }
        }

        [Theory]
        [InlineData(1000, true, true)]
        [InlineData(1000, false, false)]
        public void KeyValueCard_splits_its_rows_in_two_columns_only_when_wide_and_allowed(int width, bool allow, bool two)
        {
            using (var card = new KeyValueCard(new Theme(96), "Details") { AllowTwoColumns = allow })
            {
                card.Add("Processor", "Ryzen 5 5500U");
                // The height of a single row is the baseline for the comparison below.
                int one = card.MeasureHeight(width);
                // In two columns the second row sits beside the first.
                card.Add("Memory", "8 GB", Tone.Warn);
                Assert.Equal(two, card.MeasureHeight(width) == one);
            }
        }

        // Lines with gaps, bars with a missing value, reference lines and no data at all.
        [Theory]
        [InlineData(false, 7)]
        [InlineData(true, 4)]
        [InlineData(true, 0)]
        public void ChartCard_paints_its_series_skipping_NaN(bool bars, int count)
        {
            using (var chart = new ChartCard(new Theme(96), "Chart") { Kind = bars ? ChartKind.Bars : ChartKind.Line, Width = 600 })
            {
                // The height is set to the measured height so that DrawToBitmap covers the whole
                // card.
                chart.Height = chart.MeasureHeight(600);
                // Every third value is NaN. With count 7 this gives 100, 200, NaN, 400, 500, NaN,
                // 700.
                var values = Enumerable.Range(0, count).Select(i => i % 3 == 2 ? double.NaN : 100.0 * (i + 1)).ToList();
                var nan = Enumerable.Repeat(double.NaN, count).ToList();
                // With count 0, both the series and the labels are null. Otherwise even positions
                // get an empty label and odd ones get labels such as "1 s".
                chart.SetData(count == 0 ? null : new[] { new ChartSeries("a", Palette.Indigo, values), new ChartSeries("b", Palette.Green, nan) },
                    count == 0 ? null : values.Select((v, i) => i % 2 == 0 ? "" : i + " s").ToList());
                chart.SetLines(new[] { 250.0 });
                using (var bmp = new Bitmap(chart.Width, chart.Height))
                {
                    chart.DrawToBitmap(bmp, new Rectangle(Point.Empty, chart.Size));
                    // The test scans every pixel for exactly Palette.Indigo, series a's colour.
                    // The all-NaN series and the reference line at 250 must not produce it, so it
                    // appears only when there is data.
                    bool indigo = Enumerable.Range(0, bmp.Width).Any(x => Enumerable.Range(0, bmp.Height).Any(y => bmp.GetPixel(x, y).ToArgb() == Palette.Indigo.ToArgb()));
                    Assert.Equal(count > 0, indigo);
                }
            }
        }
    }
}
