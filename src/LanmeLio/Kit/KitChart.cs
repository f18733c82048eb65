/*
 * Draws one or more named series across a list of categories, either as connected lines or as
 * grouped bars, on a value axis that starts at YMin. SetData and SetLines only store what they are
 * given and repaint. PaintContent works out the scale from every non-NaN series value and every
 * dashed reference line. It then draws the ticks and gridlines, then the lines or the bars with
 * their labels and a legend, and draws the reference lines last. MeasureHeight ignores both width
 * and data: only Kind changes it, because the Bars kind adds a legend row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;
using System.Web.Script.Serialization;
namespace LanmeLio.Kit {
    internal enum ButtonKind { Primary, Secondary, Link }
    internal enum ChartKind { Line, Bars }

    internal sealed class ChartSeries {
        public ChartSeries(string name, Color color, IList<double> values) {
            Name = name;
            Color = color;
            Values = values;
        }

        public string Name { get; private set; }
        public Color Color { get; private set; }
        public IList<double> Values { get; private set; }
    }

    /// <summary>
    /// Series over categories, as lines or grouped bars, on a value axis from YMin up.
    /// NaN values draw nothing. The height is fixed, so new data needs no relayout.
    /// </summary>
    internal sealed class ChartCard : CardBase {
        IList<ChartSeries> series;
        IList<string> categories;
        IList<double> lines;

        public ChartCard(Theme t, string title) : base(t) {
            Title = title;
            YFormat = "#,0";
            EmptyText = "No data yet";
        }

        public ChartKind Kind { get; set; }
        public double YMin { get; set; }
        public string YFormat { get; set; }
        public string EmptyText { get; set; }

        public void SetData(IList<ChartSeries> series, IList<string> categories) {
            this.series = series;
            this.categories = categories;
            Invalidate();
        }

        public void SetLines(IList<double> values) {
            lines = values;
            Invalidate();
        }

        int LabelHeight { get { return Ui.Measure("Ag", T.Small).Height; } }
        /// <summary>
        /// The extra row holds the bar legend that PaintContent draws one label height plus 12
        /// below the category labels.
        /// </summary>
        int Legend { get { return Kind == ChartKind.Bars ? LabelHeight + T.S(12) : 0; } }

        public override int MeasureHeight(int width) {
            return Pad + TitleHeight + T.S(180) + T.S(8) + LabelHeight + Legend + Pad;
        }

        protected override void PaintContent(Graphics g) {
            // Top sits half a label below the title, so the label centred on the highest gridline
            // cannot overlap the title. The plot itself is a fixed 180 scaled pixels tall.
            int lh = LabelHeight, top = Pad + TitleHeight + lh / 2, bottom = Pad + TitleHeight + T.S(180);
            var values = series == null ? new List<double>()
                : series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).ToList();
            // Reference lines are added only after this test, so lines with no finite series value
            // still show the empty message.
            if (categories == null || categories.Count == 0 || values.Count == 0) {
                Size es = Ui.Measure(EmptyText, T.Body);
                Ui.TextAt(g, EmptyText, T.Body, Palette.Muted, (Width - es.Width) / 2, (top + bottom - es.Height) / 2);
                return;
            }
            if (lines != null) values.AddRange(lines);
            // Taking YMin into the maximum keeps the range from going negative when every value is
            // below YMin.
            double max = Math.Max(values.Max(), YMin);
            // The 1e-6 floor keeps the step above zero when every value equals YMin.
            double step = Ui.NiceStep(Math.Max(1e-6, max - YMin) / 4);
            // The top is a whole number of steps above YMin, and at least one. The -1e-9 stops an
            // exact multiple gaining a step from rounding: with YMin 0, max 100 and step 25,
            // Ceiling(4 - 1e-9) is 4, so yMax is 100.
            double yMax = YMin + Math.Max(1, Math.Ceiling((max - YMin) / step - 1e-9)) * step;
            // Values below YMin are clamped to the bottom edge; the largest value maps to top or
            // below, because yMax is at least max.
            Func<double, float> Y = v => bottom - (float)((Math.Max(YMin, v) - YMin) / (yMax - YMin)) * (bottom - top);

            // The value axis: labels right-aligned left of the plot, a gridline for each.
            var ticks = new List<double>();
            // The half-step slack lets the top tick survive floating-point drift from repeated
            // adds.
            for (double v = YMin; v <= yMax + step / 2; v += step) ticks.Add(v);
            // The plot's left edge moves right by the widest tick label, so long formatted numbers
            // never overlap the plot.
            int axis = ticks.Max(v => Ui.Measure(v.ToString(YFormat, CultureInfo.InvariantCulture), T.Small).Width);
            int left = Pad + axis + T.S(10), right = Width - Pad, n = categories.Count;
            using (var grid = new Pen(Palette.Track, 1))
                foreach (double v in ticks) {
                    string s = v.ToString(YFormat, CultureInfo.InvariantCulture);
                    Ui.TextAt(g, s, T.Small, Palette.Muted, left - T.S(10) - Ui.Measure(s, T.Small).Width, (int)Y(v) - lh / 2);
                    g.DrawLine(grid, left, Y(v), right, Y(v));
                }

            var m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int labelY = bottom + T.S(8);
            if (Kind == ChartKind.Line) {
                // Categories span the full plot width. A single category is centred, which also
                // avoids dividing by n - 1 = 0.
                Func<int, float> X = i => n == 1 ? (left + right) / 2f : left + i * (right - left) / (float)(n - 1);
                foreach (var s in series)
                    using (var pen = new Pen(s.Color, T.F(2)) { LineJoin = LineJoin.Round }) {
                        // Values past the last category are ignored, and a short series just stops
                        // early.
                        int count = Math.Min(n, s.Values.Count);
                        for (int i = 0; i < count; i++) {
                            if (double.IsNaN(s.Values[i])) continue;
                            // A segment is drawn back to the previous point when both are defined.
                            // A point with neither neighbour defined gets a dot, so it stays
                            // visible. A point with only a next neighbour is drawn by that
                            // neighbour's segment.
                            bool prev = i > 0 && !double.IsNaN(s.Values[i - 1]), next = i + 1 < count && !double.IsNaN(s.Values[i + 1]);
                            if (prev) g.DrawLine(pen, X(i - 1), Y(s.Values[i - 1]), X(i), Y(s.Values[i]));
                            else if (!next) Ui.Dot(g, s.Color, X(i), Y(s.Values[i]), T.F(3));
                        }
                    }
                for (int i = 0; i < n; i++) {
                    if (string.IsNullOrEmpty(categories[i])) continue;
                    int w = Ui.Measure(categories[i], T.Small).Width;
                    // Each label is centred under its point, but clamped so it stays within the
                    // plot's left and right edges.
                    int x = Math.Max(left, Math.Min(right - w, (int)X(i) - w / 2));
                    Ui.TextAt(g, categories[i], T.Small, Palette.Muted, x, labelY);
                }
            } else {
                // Each category gets an equal slot, and the bars fill 70% of it, split among the
                // series. With a 100 px slot and 2 series, each bar is 35 px wide and the first
                // starts 15 px in.
                float group = (right - left) / (float)n, bar = group * 0.7f / series.Count;
                for (int i = 0; i < n; i++) {
                    float gx = left + i * group + group * 0.15f;
                    for (int k = 0; k < series.Count; k++) {
                        if (i >= series[k].Values.Count || double.IsNaN(series[k].Values[i])) continue;
                        float y = Y(series[k].Values[i]);
                        using (var b = new SolidBrush(series[k].Color))
                            g.FillRectangle(b, gx + k * bar + 1, y, bar - 2, bottom - y);
                    }
                    // Labels are limited to the slot width less 4, so TextFit keeps them out of
                    // the next slot.
                    int w = Math.Min((int)group - T.S(4), Ui.Measure(categories[i], T.Small).Width);
                    Ui.TextFit(g, categories[i], T.Small, Palette.Text, (int)(left + i * group + (group - w) / 2), labelY, w);
                }
                int lx = left, ly = labelY + lh + T.S(12);
                foreach (var s in series) {
                    Ui.Dot(g, s.Color, lx + T.F(5), ly + lh / 2f, T.F(5));
                    Ui.TextAt(g, s.Name, T.Small, Palette.Muted, lx + T.S(16), ly);
                    lx += T.S(16) + Ui.Measure(s.Name, T.Small).Width + T.S(20);
                }
            }
            // The dashed reference lines are drawn after the data, so they stay visible over the
            // bars.
            if (lines != null)
                using (var pen = new Pen(Palette.Muted, 1) { DashStyle = DashStyle.Dash })
                    foreach (double v in lines) g.DrawLine(pen, left, Y(v), right, Y(v));
            // The early return above happens before the mode is changed, so only this path needs
            // to restore it.
            g.SmoothingMode = m;
        }
    }
}
