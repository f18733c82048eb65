using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LanmeLio.Kit {
    /// <summary>
    /// The app's window: a header (mark, product name, subtitle, buttons) over a scrolling page of
    /// cards laid out in 12 columns.
    /// </summary>
    internal class AppWindow : Form {
        readonly Panel page;
        readonly ToolTip tips = new ToolTip();
        readonly BusyCard busy;
        CardBase[] shown = new CardBase[0];
        MessageCard message;
        Size initialSize, minimumWindowSize;

        public AppWindow(MarkStyle mark) {
            T = new Theme(ReadDpi());
            Text = AppInfo.ProductName;
            BackColor = Palette.Page;
            StartPosition = FormStartPosition.CenterScreen;

            page = new Panel();
            page.Dock = DockStyle.Fill;
            page.AutoScroll = true;
            page.BackColor = Palette.Page;
            page.AutoScrollMargin = new Size(0, T.S(22));
            page.Resize += delegate { Relayout(); };

            Header = new HeaderBar(T, mark);
            Header.Dock = DockStyle.Top;
            // Docking works from the last control added, so the header takes the top before the
            // page fills the rest.
            Controls.Add(page);
            Controls.Add(Header);

            busy = new BusyCard(T);
        }

        // Control.DeviceDpi is missing from Mono's Windows Forms.
        int ReadDpi() {
            try {
                using (Graphics g = CreateGraphics()) { return (int)Math.Round(g.DpiX); }
            } catch (Exception) {
                return 96;
            }
        }

        public Theme T { get; private set; }
        public HeaderBar Header { get; private set; }
        public string PrivacyText { get; set; }

        /// <summary>Design pixels; the window opens at this size, within the screen.</summary>
        public Size InitialSize {
            get { return initialSize; }
            set {
                initialSize = value;
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                Size = new Size(Math.Min(T.S(value.Width), area.Width), Math.Min(T.S(value.Height), area.Height));
            }
        }

        /// <summary>Design pixels.</summary>
        public Size MinimumWindowSize {
            get { return minimumWindowSize; }
            set {
                minimumWindowSize = value;
                MinimumSize = new Size(T.S(value.Width), T.S(value.Height));
            }
        }

        public FlatButton AddHeaderButton(string text, string glyph, ButtonKind kind, string tooltip, Action action) {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { action(); };
            tips.SetToolTip(b, tooltip);
            Header.Add(b);
            return b;
        }

        public void AddStandardButtons(string sitePath) {
            AddHeaderButton("Website", "\uE774", ButtonKind.Link, "Open " + AppInfo.SiteUrl(sitePath),
                () => { Links.Open(this, AppInfo.SiteUrl(sitePath)); });
            AddHeaderButton("Privacy", "\uE72E", ButtonKind.Link, "What this app does with your data",
                () => { MessageBox.Show(this, PrivacyText, AppInfo.ProductName); });
        }

        public void SetSubtitle(string text) {
            Header.Subtitle = text;
        }

        public void ShowBusy(string title, string text) {
            busy.Set(title, text);
            ShowCards(true, busy);
        }

        public MessageCard ShowMessage(Tone tone, string title, string text) {
            MessageCard old = message;
            message = new MessageCard(T, tone, title, text);
            // The caller adds its buttons after this returns, which can make the card taller.
            message.ControlAdded += delegate { Relayout(); };
            ShowCards(true, message);
            if (old != null) { old.Dispose(); }
            return message;
        }

        /// <summary>
        /// Runs work off the UI thread, then done or failed on the UI thread; neither runs once the
        /// window is gone.
        /// </summary>
        public void RunAsync<R>(Func<R> work, Action<R> done, Action<Exception> failed, bool longRunning = false) {
            WaitCallback job = delegate {
                R result = default(R);
                Exception error = null;
                try { result = work(); } catch (Exception ex) { error = ex; }
                if (IsDisposed || Disposing) { return; }
                try {
                    BeginInvoke((MethodInvoker)delegate {
                        if (IsDisposed || Disposing) { return; }
                        if (error != null) { failed(error); } else { done(result); }
                    });
                } catch (InvalidOperationException) {
                    // The handle went away between the check and the call (ObjectDisposedException
                    // is one of these too).
                }
            };
            if (longRunning) {
                Thread t = new Thread(delegate () { job(null); });
                t.IsBackground = true;
                t.Start();
            } else {
                ThreadPool.QueueUserWorkItem(job);
            }
        }

        /// <summary>The page holds exactly these cards; the others are taken off, not disposed.</summary>
        public void ShowCards(bool scrollTop, params CardBase[] cards) {
            page.SuspendLayout();
            foreach (CardBase c in shown) {
                if (Array.IndexOf(cards, c) < 0) { page.Controls.Remove(c); }
            }
            foreach (CardBase c in cards) {
                if (c.Parent != page) { page.Controls.Add(c); }
            }
            shown = cards;
            if (scrollTop) { page.AutoScrollPosition = Point.Empty; }
            Place();
            page.ResumeLayout(true);
        }

        public void Relayout() {
            page.SuspendLayout();
            Place();
            page.ResumeLayout(true);
        }

        void Place() {
            // The same width MainWindow.UpdateSpans picks spans for: margins and a scroll bar.
            int left = T.S(22), gap = T.S(16);
            int width = page.Width - T.S(44) - Native.ScrollBarWidth(T.Dpi);
            if (width <= 0) { return; }
            float col = (width - 11 * gap) / 12f;
            // Mono keeps a hidden scroll bar's old value and adds it to the page's height once the
            // bar shows again.
            if (!page.VerticalScroll.Visible) { page.VerticalScroll.Value = 0; }
            // Controls of a scrolled panel are placed in client coordinates.
            Point scroll = page.AutoScrollPosition;
            int y = T.S(20);
            int i = 0;
            while (i < shown.Length) {
                int first = i, used = 0, height = 0;
                List<Rectangle> row = new List<Rectangle>();
                while (i < shown.Length && (i == first || used + shown[i].Span <= 12)) {
                    int x0 = (int)Math.Round(used * (col + gap));
                    int x1 = (int)Math.Round((used + shown[i].Span) * (col + gap) - gap);
                    row.Add(new Rectangle(left + x0, 0, x1 - x0, 0));
                    height = Math.Max(height, shown[i].MeasureHeight(x1 - x0));
                    used += shown[i].Span;
                    i++;
                }
                for (int k = first; k < i; k++) {
                    Rectangle r = row[k - first];
                    shown[k].SetBounds(r.X + scroll.X, y + scroll.Y, r.Width, height);
                }
                y += height + gap;
            }
        }

        /// <summary>With --capture: saves the window as a PNG in the capture folder, then closes it.</summary>
        public void ContentReady() {
            if (KitProgram.CaptureDir == null) { return; }
            // Waits a moment so that the layout and the first paint of every card are done.
            System.Windows.Forms.Timer wait = new System.Windows.Forms.Timer();
            wait.Interval = 500;
            wait.Tick += delegate {
                wait.Stop();
                wait.Dispose();
                if (IsDisposed) { return; }
                SaveCapture();
                Close();
            };
            wait.Start();
        }

        void SaveCapture() {
            Update();
            Application.DoEvents();
            // Mono's DrawToBitmap paints the form alone, without its child controls, so there the
            // picture is read back from the screen (the client area: Xvfb draws no frame).
            bool mono = Type.GetType("Mono.Runtime") != null;
            Size size = mono ? ClientSize : Size;
            using (Bitmap bmp = new Bitmap(size.Width, size.Height)) {
                if (mono) {
                    using (Graphics g = Graphics.FromImage(bmp)) {
                        g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, size);
                    }
                } else {
                    DrawToBitmap(bmp, new Rectangle(Point.Empty, size));
                }
                Directory.CreateDirectory(KitProgram.CaptureDir);
                bmp.Save(Path.Combine(KitProgram.CaptureDir, AppInfo.Id + ".png"), ImageFormat.Png);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                tips.Dispose();
                busy.Dispose();
                if (message != null) { message.Dispose(); }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>The strip above the page: the app's mark, name and subtitle, and the buttons on the right.</summary>
    internal sealed class HeaderBar : Control {
        readonly Theme t;
        readonly MarkStyle mark;
        readonly List<FlatButton> buttons = new List<FlatButton>();
        string subtitle = "";

        public HeaderBar(Theme t, MarkStyle mark) {
            this.t = t;
            this.mark = mark;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Palette.Card;
            Height = t.S(64);
        }

        public string Subtitle {
            get { return subtitle; }
            set { subtitle = value ?? ""; Invalidate(); }
        }

        public void Add(FlatButton b) {
            buttons.Add(b);
            Controls.Add(b);
            LayoutButtons();
        }

        /// <summary>Right-aligns the visible buttons in the order they were added.</summary>
        public void LayoutButtons() {
            int x = Width - t.S(22);
            for (int i = buttons.Count - 1; i >= 0; i--) {
                FlatButton b = buttons[i];
                if (!b.Visible) { continue; }
                x -= b.Width;
                b.Location = new Point(x, (Height - b.Height) / 2);
                x -= t.S(8);
            }
            Invalidate();
        }

        public void Relabel(FlatButton b, string text) {
            b.SetText(text);
            LayoutButtons();
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            LayoutButtons();
        }

        // A hidden header reports every button hidden, so the buttons are placed again once it shows.
        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            LayoutButtons();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (Pen line = new Pen(Palette.Border)) { g.DrawLine(line, 0, Height - 1, Width, Height - 1); }

            int size = t.S(34);
            int left = t.S(22);
            DrawMark(g, new Rectangle(left, (Height - size) / 2, size, size));

            // Text runs up to the leftmost visible button.
            int right = Width - t.S(22);
            foreach (FlatButton b in buttons) {
                if (b.Visible) { right = Math.Min(right, b.Left); }
            }
            int x = left + size + t.S(12);
            int max = Math.Max(0, right - t.S(16) - x);
            int nameH = Ui.Measure(AppInfo.ProductName, t.Heading).Height;
            int subH = subtitle.Length > 0 ? Ui.Measure(subtitle, t.Small).Height : 0;
            int y = (Height - nameH - subH) / 2;
            Ui.TextFit(g, AppInfo.ProductName, t.Heading, Palette.Text, x, y, max);
            if (subH > 0) { Ui.TextFit(g, subtitle, t.Small, Palette.Muted, x, y + nameH, max); }
        }

        void DrawMark(Graphics g, Rectangle r) {
            // MarkStyle.Benchmark: an indigo tile with three rising bars.
            using (GraphicsPath tile = Ui.RoundRect(r, t.F(8)))
            using (SolidBrush b = new SolidBrush(Palette.Indigo)) {
                g.FillPath(b, tile);
            }
            float bar = r.Width / 7f;
            float bottom = r.Bottom - r.Height * 0.24f;
            float[] heights = { 0.28f, 0.44f, 0.56f };
            using (SolidBrush white = new SolidBrush(Color.White)) {
                for (int i = 0; i < heights.Length; i++) {
                    float h = r.Height * heights[i];
                    float x = r.X + bar * (1.5f + i * 1.5f);
                    g.FillRectangle(white, x, bottom - h, bar, h);
                }
            }
        }
    }

    /// <summary>The page's one card while something loads: a spinner, a title and a line of text.</summary>
    internal sealed class BusyCard : CardBase {
        readonly System.Windows.Forms.Timer spin;
        string title = "", text = "";
        float angle;

        public BusyCard(Theme t) : base(t) {
            spin = new System.Windows.Forms.Timer();
            spin.Interval = 80;
            spin.Tick += delegate { angle = (angle + 24) % 360; Invalidate(); };
        }

        public void Set(string title, string text) {
            this.title = title ?? "";
            this.text = text ?? "";
            Invalidate();
        }

        int SpinnerSize { get { return T.S(28); } }
        int TextLeft { get { return Pad + SpinnerSize + T.S(16); } }

        public override int MeasureHeight(int width) {
            int h = Ui.Measure(title, T.CardTitle).Height + T.S(4) + Ui.WrappedHeight(text, T.Body, Math.Max(1, width - TextLeft - Pad));
            return Pad * 2 + Math.Max(SpinnerSize, h);
        }

        // Spins only while on the page.
        protected override void OnParentChanged(EventArgs e) {
            base.OnParentChanged(e);
            spin.Enabled = Parent != null;
        }

        protected override void PaintContent(Graphics g) {
            Ui.Spinner(g, new RectangleF(Pad, Pad, SpinnerSize, SpinnerSize), angle, Palette.Indigo, T.F(3));
            Ui.TextAt(g, title, T.CardTitle, Palette.Text, TextLeft, Pad);
            int y = Pad + Ui.Measure(title, T.CardTitle).Height + T.S(4);
            Ui.Wrapped(g, text, T.Body, Palette.Muted, new Rectangle(TextLeft, y, Width - TextLeft - Pad, Height - y));
        }

        protected override void Dispose(bool disposing) {
            if (disposing) { spin.Dispose(); }
            base.Dispose(disposing);
        }
    }

    internal static class Native {
        const int SM_CXVSCROLL = 2;

        [DllImport("user32.dll")]
        static extern int GetSystemMetricsForDpi(int index, uint dpi);

        /// <summary>The vertical scroll bar's width at this DPI.</summary>
        public static int ScrollBarWidth(int dpi) {
            try {
                return GetSystemMetricsForDpi(SM_CXVSCROLL, (uint)dpi);
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
            // Mono, or Windows before 10 version 1607.
            return SystemInformation.VerticalScrollBarWidth * dpi / 96;
        }
    }
}
