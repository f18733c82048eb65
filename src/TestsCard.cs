/*
 * The owner pushes state into the card with SetState, SetRow, SetBusy and SetDrive. Clicks come
 * back out through the RunClicked, StopClicked, DriveClicked and ProfileChanged callbacks.
 * RowHeight is the one measure shared by MeasureHeight, LayoutChildren, InvalidateIcons and
 * PaintContent, so the buttons, the spinner repaint areas and the painted text all land on the
 * same rows. A timer turns the spinner angle and repaints only the icons of running rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark {
    internal enum TestKind { CpuSingle, CpuMulti, Memory, Storage }
    internal enum TestState { Pending, Running, Done, Skipped, Stopped, Failed }

    // The test list as a checklist: one row per test, in the order they run, with its own
    // Run button and live state. While a test runs, its row shows a spinner; once it has
    // a result, its measurement appears on it.
    internal sealed class TestsCard : CardBase {
        /// <summary>
        /// These two arrays are read together by index, and profileButtons is built in the same
        /// order.
        /// </summary>
        static readonly string[] ProfileKeys = { "office", "student", "gaming" };
        static readonly string[] ProfileLabels = { "Office", "Study", "Gaming" };
        readonly List<TestRow> rows = new List<TestRow>();
        readonly List<FlatButton> profileButtons = new List<FlatButton>();
        readonly Timer spin;
        float angle;
        /// <summary>
        /// While busy, every Run button is disabled except the one on a running row.
        /// </summary>
        bool busy;
        string profile = "office";
        string driveLetter = "C:";
        /// <summary>
        /// This flag changes only in OnResize, when the width crosses the IsCompact threshold.
        /// </summary>
        bool compact;

        public TestsCard(Theme t) : base(t) {
            Title = "Tests";
            TitleNote = "run all or one at a time";
            Span = 9;

            Add(TestKind.CpuSingle, "CPU single-core", "\uE950");
            Add(TestKind.CpuMulti, "CPU multi-core", "\uE950");
            Add(TestKind.Memory, "Memory", "\uE964");
            Add(TestKind.Storage, "Storage", "\uEDA2");

            for (int i = 0; i < ProfileKeys.Length; i++) {
                var b = new FlatButton(t, ProfileLabels[i], ButtonKind.Secondary, null);
                b.Compact = true;
                // The key is copied per iteration, so each click handler keeps its own profile
                // key.
                string key = ProfileKeys[i];
                // SetProfile itself raises nothing, so setting the profile from code never calls
                // ProfileChanged back.
                b.Click += (s, e) => { SetProfile(key); ProfileChanged?.Invoke(key); };
                AddButton(b);
                profileButtons.Add(b);
            }
            spin = new Timer { Interval = 80 };
            // At 24 degrees every 80 ms, the spinner turns once in 15 ticks, or 1.2 seconds.
            spin.Tick += (s, e) => { angle = (angle + 24) % 360; InvalidateIcons(); };
            // This marks the default profile's button as Primary from the start.
            SetProfile("office");
        }

        public Action<TestKind> RunClicked { get; set; }
        public Action StopClicked { get; set; }
        public Action<Control> DriveClicked { get; set; }
        public Action<string> ProfileChanged { get; set; }
        public string Profile { get { return profile; } }

        void Add(TestKind kind, string title, string glyph) {
            var r = new TestRow {
                Kind = kind,
                Title = title,
                Glyph = glyph,
                Run = new FlatButton(T, "Run", ButtonKind.Secondary, "\uE768"),
            };
            r.Run.Compact = true;
            // The same button stops a running test and starts any other, depending on the row's
            // state at click time.
            r.Run.Click += (s, e) => {
                if (r.State == TestState.Running) { if (StopClicked != null) StopClicked(); }
                else if (RunClicked != null) RunClicked(kind);
            };
            AddButton(r.Run);
            // Only the Storage row gets the second, drive-choosing button.
            if (kind == TestKind.Storage) {
                r.Extra = new FlatButton(T, "Drive C: ▾", ButtonKind.Secondary, null);
                r.Extra.Compact = true;
                r.Extra.Click += (s, e) => { if (DriveClicked != null) DriveClicked(r.Extra); };
                AddButton(r.Extra);
            }
            rows.Add(r);
        }

        /// <summary>
        /// First throws for a kind with no row, but the constructor adds a row for every TestKind.
        /// </summary>
        public TestRow Row(TestKind kind) { return rows.First(r => r.Kind == kind); }

        /// <summary>
        /// The short form clears the value, verdict and result, and sets the tone to Neutral.
        /// </summary>
        public void SetRow(TestKind kind, string detail) { SetRow(kind, detail, null, null, Tone.Neutral, false); }

        public void SetRow(TestKind kind, string detail, string value, string verdict, Tone tone, bool hasResult) {
            var r = Row(kind);
            r.Detail = detail;
            r.Value = value;
            r.Verdict = verdict;
            r.Tone = tone;
            bool wasResult = r.HasResult;
            r.HasResult = hasResult;
            // The button label only depends on HasResult (Run or Again), so buttons are refreshed
            // only when it flips.
            if (wasResult != hasResult) UpdateButtons();
            Invalidate();
        }

        public void SetState(TestKind kind, TestState state) {
            var r = Row(kind);
            // Setting the same state again is a no-op, which avoids a relayout.
            if (r.State == state) return;
            r.State = state;
            UpdateButtons();
            // The timer runs only while at least one row is Running.
            spin.Enabled = rows.Any(x => x.State == TestState.Running);
            Invalidate();
        }

        public void SetBusy(bool isBusy) {
            busy = isBusy;
            // When busy ends, any row still Running goes back to Pending, so no spinner is left
            // turning.
            if (!busy) foreach (var r in rows)
                if (r.State == TestState.Running) r.State = TestState.Pending;
            UpdateButtons();
            spin.Enabled = busy && rows.Any(x => x.State == TestState.Running);
            Invalidate();
        }

        public void SetDrive(string letter) {
            // A null drive falls back to "C:".
            driveLetter = letter ?? "C:";
            UpdateButtons();
        }

        public void SetProfile(string key) {
            // An unknown key falls back to office.
            profile = ProfileKeys.Contains(key) ? key : "office";
            for (int i = 0; i < profileButtons.Count; i++) {
                profileButtons[i].Kind = ProfileKeys[i] == profile ? ButtonKind.Primary : ButtonKind.Secondary;
                profileButtons[i].AccessibleName = ProfileLabels[i] + (ProfileKeys[i] == profile ? " (selected)" : "");
            }
        }

        void UpdateButtons() {
            foreach (var r in rows) {
                bool running = r.State == TestState.Running;
                // The label is Stop while running, Again once there is a result, and Run
                // otherwise. In compact mode, with an icon font, the text is blank and only the
                // glyph shows.
                string label = running ? "Stop" : (r.HasResult ? "Again" : "Run");
                r.Run.Glyph = running ? "\uE71A" : (r.HasResult ? "\uE72C" : "\uE768");
                r.Run.SetText(compact && T.Icons != null ? "" : label);
                r.Run.AccessibleName = running ? "Stop the test" : "Run the " + r.Title + " test";
                // A running row stays clickable while busy, so the test can still be stopped.
                r.Run.Enabled = running || !busy;
                if (r.Extra != null) {
                    r.Extra.SetText(compact ? driveLetter + " ▾" : "Drive " + driveLetter + " ▾");
                    r.Extra.AccessibleName = "Choose the drive to test (now " + driveLetter + ")";
                    r.Extra.Enabled = !busy;
                }
            }
            // The layout is redone because new text can change button widths.
            LayoutChildren();
        }

        int IconSize { get { return T.S(26); } }
        int TextLeft { get { return Pad + IconSize + T.S(14); } }

        int ButtonsWidth(TestRow r) {
            int w = r.Run.Width;
            if (r.Extra != null) w += r.Extra.Width + T.S(8);
            return w;
        }

        int ValueWidth(TestRow r) {
            if (string.IsNullOrEmpty(r.Value)) return 0;
            int w = Ui.Measure(r.Value, T.CardTitle).Width;
            if (!string.IsNullOrEmpty(r.Verdict)) w += Ui.ChipWidth(T, r.Verdict) + T.S(8);
            return w;
        }

        // Below this width the layout — name, value, chip and detail stacked — reads
        // better than one wide row squeezed narrow.
        bool IsCompact(int width) {
            return width < T.S(640);
        }

        int DetailWidth(TestRow r, int width) {
            // The detail text is never narrower than 80 scaled pixels, even when the buttons crowd
            // the row.
            return Math.Max(T.S(80), width - TextLeft - Pad - ButtonsWidth(r) - T.S(14));
        }

        int RowHeight(TestRow r, int width) {
            bool narrow = IsCompact(width);
            int text = Ui.Measure("Ag", T.BodyBold).Height;
            // Only the narrow layout puts value and chip on a line of their own. The wide layout
            // puts them on the title line, which adds no height.
            if (narrow && !string.IsNullOrEmpty(r.Value))
                text += T.S(4) + Math.Max(Ui.Measure("Ag", T.CardTitle).Height, Ui.ChipHeight(T));
            if (!string.IsNullOrEmpty(r.Detail)) text += T.S(3) + Ui.WrappedHeight(r.Detail, T.Small, DetailWidth(r, width));
            // The 20 px of padding includes the band where PaintContent draws the divider, 10 px
            // above the next row.
            return Math.Max(Math.Max(text, IconSize), r.Run.Height) + T.S(20);
        }

        int ProfileHeight { get { return T.S(14) + profileButtons[0].Height; } }

        public override int MeasureHeight(int width) {
            int h = Pad + TitleHeight;
            foreach (var r in rows) h += RowHeight(r, width);
            return h + ProfileHeight + Pad - T.S(4);
        }

        protected override void OnResize(EventArgs e) {
            bool narrow = IsCompact(Width);
            // Buttons are relabelled only when the width crosses the threshold, before the base
            // class resizes.
            if (narrow != compact) {
                compact = narrow;
                UpdateButtons();
            }
            base.OnResize(e);
        }

        protected override void LayoutChildren() {
            // Nothing is placed until the rows and profile buttons exist.
            if (rows.Count == 0 || profileButtons.Count == 0) return;
            int y = Pad + TitleHeight;
            foreach (var r in rows) {
                int rh = RowHeight(r, Width);
                r.Run.SetTheme(T);
                r.Run.Compact = true;
                // Run is right-aligned and Extra sits 8 px to its left, matching what ButtonsWidth
                // adds up.
                int x = Width - Pad - r.Run.Width;
                r.Run.Location = new Point(x, y + T.S(1));
                if (r.Extra != null) {
                    r.Extra.SetTheme(T);
                    r.Extra.Compact = true;
                    r.Extra.Location = new Point(x - T.S(8) - r.Extra.Width, y + T.S(1));
                }
                y += rh;
            }
            // The profile buttons start just past the "Used mainly for" prompt, which PaintContent
            // draws at Pad.
            int bx = Pad + Ui.Measure("Used mainly for", T.Small).Width + T.S(12);
            // This matches py in PaintContent, so the prompt lines up with the buttons.
            int by = y + T.S(10);
            foreach (var b in profileButtons) {
                b.SetTheme(T);
                b.Compact = true;
                b.Location = new Point(bx, by);
                bx += b.Width + T.S(6);
            }
        }

        /// <summary>
        /// This walks the rows with the same heights as painting, and repaints only a small area
        /// around each running row's icon.
        /// </summary>
        void InvalidateIcons() {
            int y = Pad + TitleHeight;
            foreach (var r in rows) {
                if (r.State == TestState.Running)
                    Invalidate(new Rectangle(Pad - 2, y - 2, IconSize + 6, IconSize + 6));
                y += RowHeight(r, Width);
            }
        }

        protected override void PaintContent(Graphics g) {
            int y = Pad + TitleHeight;
            bool narrow = IsCompact(Width);
            for (int i = 0; i < rows.Count; i++) {
                var r = rows[i];
                int rh = RowHeight(r, Width);
                RectangleF icon = new RectangleF(Pad, y + T.F(2), IconSize, IconSize);

                // The order of checks decides the icon. A spinner shows while running, then the
                // result tone (Info drawn as Good), then a warning for Skipped or Failed. Next
                // comes the glyph on a grey dot if an icon font exists, and otherwise a neutral
                // status icon.
                if (r.State == TestState.Running) {
                    float inset = T.F(3);
                    Ui.Spinner(g, new RectangleF(icon.X + inset, icon.Y + inset,
                        icon.Width - inset * 2, icon.Height - inset * 2), angle, Palette.Indigo, inset);
                }
                else if (r.HasResult && r.Tone != Tone.Neutral) {
                    Ui.StatusIcon(g, r.Tone == Tone.Info ? Tone.Good : r.Tone, icon);
                }
                else if (r.State == TestState.Skipped || r.State == TestState.Failed) {
                    Ui.StatusIcon(g, Tone.Warn, icon);
                }
                else if (T.Icons != null) {
                    Ui.Dot(g, Palette.GreySoft, icon.X + icon.Width / 2, icon.Y + icon.Height / 2, icon.Width / 2);
                    var gs = Ui.Measure(r.Glyph, T.Icons);
                    Ui.TextAt(g, r.Glyph, T.Icons, Palette.Muted, (int)(icon.X + (icon.Width - gs.Width) / 2),
                        (int)(icon.Y + (icon.Height - gs.Height) / 2 + T.F(1)));
                }
                else {
                    Ui.StatusIcon(g, Tone.Neutral, icon);
                }

                int x = TextLeft;
                int top = y + T.S(4);
                // This right edge leaves room for the row's buttons and a 14 px gap.
                int rightEdge = Width - Pad - ButtonsWidth(r) - T.S(14);
                int vw = ValueWidth(r);
                // In the wide layout, the value is right-aligned to the edge on the title line and
                // raised 5 px for its larger font. The title shrinks to fit, down to 40 px.
                if (!narrow && vw > 0) {
                    int titleW = rightEdge - vw - T.S(12) - x;
                    Ui.TextFit(g, r.Title, T.BodyBold, Palette.Text, x, top, Math.Max(T.S(40), titleW));
                    DrawValue(g, r, rightEdge - vw, top - T.S(5));
                    top += Ui.Measure("Ag", T.BodyBold).Height;
                } else {
                    Ui.TextFit(g, r.Title, T.BodyBold, Palette.Text, x, top, Math.Max(T.S(40), rightEdge - x));
                    top += Ui.Measure("Ag", T.BodyBold).Height;
                    if (vw > 0) {
                        top += T.S(4);
                        DrawValue(g, r, x, top);
                        top += Math.Max(Ui.Measure("Ag", T.CardTitle).Height, Ui.ChipHeight(T));
                    }
                }

                if (!string.IsNullOrEmpty(r.Detail)) {
                    top += T.S(3);
                    int dw = DetailWidth(r, Width);
                    int dh = Ui.WrappedHeight(r.Detail, T.Small, dw);
                    // Detail text turns to warning ink for skipped or failed rows, to match their
                    // warning icon.
                    Color color = r.State == TestState.Skipped || r.State == TestState.Failed
                        ? Palette.Ink(Tone.Warn) : Palette.Muted;
                    Ui.Wrapped(g, r.Detail, T.Small, color, new Rectangle(x, top, dw, dh));
                }

                y += rh;
                // The divider is drawn 10 px above the next row's top, inside the padding
                // RowHeight added.
                using (var line = new Pen(Palette.Track, 1))
                    g.DrawLine(line, TextLeft, y - T.S(10), Width - Pad, y - T.S(10));
            }

            // The profile choice.
            int py = y + T.S(10);
            // The prompt is centred vertically against the profile button height.
            int ph = profileButtons[0].Height;
            Size prompt = Ui.Measure("Used mainly for", T.Small);
            Ui.TextAt(g, "Used mainly for", T.Small, Palette.Muted, Pad, py + (ph - prompt.Height) / 2);
            FlatButton last = profileButtons[profileButtons.Count - 1];
            int hx = last.Right + T.S(14);
            // The hint shows only when more than 120 scaled pixels remain after the last profile
            // button.
            if (Width - Pad - hx > T.S(120))
                Ui.TextFit(g, "tailors the advice below", T.Small, Palette.Faint, hx,
                    py + (ph - prompt.Height) / 2, Width - Pad - hx);
        }

        void DrawValue(Graphics g, TestRow r, int x, int y) {
            int vw = 0;
            Size vs = Ui.Measure(r.Value, T.CardTitle);
            if (!string.IsNullOrEmpty(r.Verdict)) {
                vw = Ui.ChipWidth(T, r.Verdict);
                // The chip is centred vertically on the value text and drawn first, with the value
                // to its right. A Neutral tone shows as Info.
                int chipY = y + (vs.Height - Ui.ChipHeight(T)) / 2;
                Ui.Chip(g, T, r.Verdict, r.Tone == Tone.Neutral ? Tone.Info : r.Tone, x, chipY);
                vw += T.S(8);
            }
            Ui.TextAt(g, r.Value, T.CardTitle, Palette.Text, x + vw, y);
        }

        /// <summary>
        /// The spinner timer is the only resource this card owns directly.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) spin.Dispose(); base.Dispose(disposing); }
    }
}
