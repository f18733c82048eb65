/*
 * Exercises TestsCard on its own, without a main window: how a row's Run button switches between
 * starting and stopping its test as the busy and running states change, and how the card lays out
 * and paints in a wide and a narrow width. The card reports clicks through the RunClicked and
 * StopClicked callbacks and takes its state through SetRow, SetBusy and SetState.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class TestsCardTests
    {
        [Fact]
        public void RowButton_RunsItsTest_ThenStopsItWhileRunning()
        {
            using (var card = new TestsCard(new Theme(96)) { Width = 900 })
            {
                var run = new List<TestKind>();
                int stops = 0;
                card.RunClicked = k => run.Add(k);
                card.StopClicked = () => stops++;
                // The same button object is used through all three phases, so its role must follow
                // the card's state rather than a control being swapped.
                FlatButton button = card.Row(TestKind.Memory).Run;

                TestUi.Click(button);
                Assert.Equal("Memory", string.Join(",", run));

                // While the card is busy and Memory is running, Memory's button acts as a stop:
                // the click calls StopClicked, not RunClicked, it stays enabled, and other rows'
                // Run buttons are disabled.
                card.SetBusy(true);
                card.SetState(TestKind.Memory, TestState.Running);
                TestUi.Click(button);
                Assert.Equal(1, stops);
                Assert.Equal("Memory", string.Join(",", run));
                Assert.True(button.Enabled);
                Assert.False(card.Row(TestKind.CpuSingle).Run.Enabled);

                // SetBusy(false) alone must clear every Running state, so the next click on the
                // same button runs Memory again.
                card.SetBusy(false);
                Assert.DoesNotContain(new[] { TestKind.CpuSingle, TestKind.CpuMulti, TestKind.Memory, TestKind.Storage },
                    k => card.Row(k).State == TestState.Running);
                TestUi.Click(button);
                Assert.Equal("Memory,Memory", string.Join(",", run));
            }
        }

        // The wide and the narrow layout, with a result, a running row, a skipped row and a waiting one.
        [Theory]
        [InlineData(96, 900)]
        [InlineData(96, 500)]
        public void Card_PaintsEveryRowState_WithItsButtonsInsideAndApart(int dpi, int width)
        {
            using (var card = new TestsCard(new Theme(dpi)) { Width = width })
            {
                card.SetRow(TestKind.CpuSingle, "One thread at a time · about 12 s", "1,234", "Fast", Tone.Good, true);
                card.SetRow(TestKind.CpuMulti, "Waiting…");
                card.SetRow(TestKind.Storage, "Skipped: not enough free space for the 1 GB test file", null, null, Tone.Warn, false);
                card.SetBusy(true);
                card.SetState(TestKind.CpuMulti, TestState.Running);
                card.SetState(TestKind.Storage, TestState.Skipped);
                // The height comes from MeasureHeight for the chosen width, so the bitmap and the
                // bounds checks below use the card's own layout.
                card.Height = card.MeasureHeight(width);

                using (var bmp = new Bitmap(card.Width, card.Height))
                {
                    // DrawToBitmap renders the card off screen; the check below scans a block
                    // TitleHeight tall and three Pads wide starting at (Pad, Pad) for any pixel
                    // whose red is under 100.
                    card.DrawToBitmap(bmp, new Rectangle(Point.Empty, card.Size));
                    // The title is drawn in dark ink at Pad, Pad.
                    Assert.Contains(Enumerable.Range(card.Pad, card.TitleHeight).SelectMany(
                        y => Enumerable.Range(card.Pad, card.Pad * 3).Select(x => bmp.GetPixel(x, y))), c => c.R < 100);
                }

                var buttons = card.Controls.Cast<Control>().ToList();
                // Every child control is treated as a button; both widths must yield the same
                // eight.
                Assert.Equal(8, buttons.Count);
                foreach (Control b in buttons)
                {
                    // Each button must be wider than its text in the body font, lie wholly inside
                    // the card and overlap no other; the failure message names its text and
                    // bounds.
                    Assert.True(b.Width > Ui.Measure(b.Text, card.T.Body).Width, b.Text + " " + b.Bounds);
                    Assert.True(new Rectangle(Point.Empty, card.Size).Contains(b.Bounds), b.Text + " " + b.Bounds);
                    Assert.DoesNotContain(buttons, o => o != b && o.Bounds.IntersectsWith(b.Bounds));
                }
            }
        }
    }
}
