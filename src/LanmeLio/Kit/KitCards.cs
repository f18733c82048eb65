using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
namespace LanmeLio.Kit {
    /// <summary>
    /// A full-width strip tinted by its tone: status icon, wrapped text and, from the second Set,
    /// a button on the right.
    /// </summary>
    internal sealed class NoticeCard : CardBase {
        Tone tone;
        string text = "";
        FlatButton button;
        Action action;

        public NoticeCard(Theme t) : base(t) { }

        public void Set(Tone tone, string text) { Set(tone, text, null, null); }

        public void Set(Tone tone, string text, string actionText, Action action) {
            this.tone = tone;
            this.text = text;
            this.action = action;
            if (actionText != null && button == null) {
                button = new FlatButton(T, actionText, ButtonKind.Secondary, null);
                button.Click += (s, e) => this.action();
                AddButton(button);
            }
            if (button != null) {
                button.SetText(actionText ?? "");
                button.BackColor = Palette.Tint(tone);
                button.Visible = actionText != null;
            }
            LayoutChildren();
            Invalidate();
        }

        bool HasButton { get { return button != null && action != null; } }
        int IconSize { get { return T.S(20); } }
        int TextLeft { get { return Pad + IconSize + T.S(12); } }

        int TextWidth(int width) {
            return Math.Max(T.S(80), width - TextLeft - Pad - (HasButton ? button.Width + T.S(16) : 0));
        }

        public override int MeasureHeight(int width) {
            int h = Math.Max(IconSize, Ui.WrappedHeight(text, T.Body, TextWidth(width)));
            if (HasButton) h = Math.Max(h, button.Height);
            return h + T.S(14) * 2;
        }

        protected override void LayoutChildren() {
            if (HasButton) button.Location = new Point(Width - Pad - button.Width, (Height - button.Height) / 2);
        }

        protected override void PaintContent(Graphics g) {
            var m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Ui.RoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), T.S(10)))
            using (var b = new SolidBrush(Palette.Tint(tone)))
            using (var p = new Pen(Color.FromArgb(40, Palette.Ink(tone)))) {
                g.FillPath(b, path);
                g.DrawPath(p, path);
            }
            g.SmoothingMode = m;
            Ui.StatusIcon(g, tone, new RectangleF(Pad, (Height - IconSize) / 2, IconSize, IconSize));
            int tw = TextWidth(Width), th = Ui.WrappedHeight(text, T.Body, tw);
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, (Height - th) / 2, tw, th));
        }
    }

    /// <summary>
    /// A score: a ring filled to a percent, the value, the verdict as a chip and detail lines.
    /// </summary>
    internal sealed class ScoreCard : CardBase {
        double? ring;
        string value = "", verdict, detail;
        Tone tone;

        public ScoreCard(Theme t, string title) : base(t) {
            Title = title;
            Span = 3;
        }

        public void Set(double? ring, string value, string verdict, Tone tone, string detail) {
            this.ring = ring;
            this.value = value;
            this.verdict = verdict;
            this.tone = tone;
            this.detail = detail;
            Invalidate();
        }

        int RingSize { get { return T.S(64); } }
        int ValueHeight { get { return Ui.Measure("Ag", T.Large).Height + T.S(4) + Ui.ChipHeight(T); } }

        // A narrow card puts the value and verdict under the ring. A four-digit score decides,
        // whatever the value is now, so the height stays put while a run changes the value.
        bool Stacked(int width) { return RingSize + T.S(16) + Ui.Measure("0,000", T.Large).Width > width - Pad * 2; }
        int Head(int width) { return RingSize + (Stacked(width) ? T.S(10) + ValueHeight : 0); }

        int DetailHeight(int width) { return Ui.WrappedHeight(detail, T.Small, width - Pad * 2); }

        public override int MeasureHeight(int width) {
            int h = Pad + TitleHeight + Head(width);
            if (!string.IsNullOrEmpty(detail)) h += T.S(14) + DetailHeight(width);
            return h + Pad;
        }

        protected override void PaintContent(Graphics g) {
            int top = Pad + TitleHeight;
            float th = T.F(7);
            var r = new RectangleF(Pad + th / 2, top + th / 2, RingSize - th, RingSize - th);
            var m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(Palette.Track, th))
                g.DrawEllipse(p, r);
            if (ring > 0)
                using (var p = new Pen(Palette.Ink(tone), th) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(p, r, -90, (float)(Math.Min(100, ring.Value) * 3.6));
            g.SmoothingMode = m;

            bool stacked = Stacked(Width);
            int x = stacked ? Pad : Pad + RingSize + T.S(16);
            int y = stacked ? top + RingSize + T.S(10) : top + (RingSize - ValueHeight) / 2;
            Ui.TextFit(g, value, T.Large, Palette.Text, x, y, Width - Pad - x);
            if (!string.IsNullOrEmpty(verdict)) Ui.Chip(g, T, verdict, tone, x, y + Ui.Measure("Ag", T.Large).Height + T.S(4));

            if (!string.IsNullOrEmpty(detail))
                Ui.Wrapped(g, detail, T.Small, Palette.Muted,
                    new Rectangle(Pad, top + Head(Width) + T.S(14), Width - Pad * 2, DetailHeight(Width)));
        }
    }

    /// <summary>
    /// A running job: status and detail, a bar filled to a fraction and buttons on the right.
    /// </summary>
    internal sealed class ProgressCard : CardBase {
        readonly List<FlatButton> buttons = new List<FlatButton>();
        string status = "", detail = "";
        double fraction;
        Tone tone = Tone.Info;

        public ProgressCard(Theme t, string title) : base(t) { Title = title; }

        public void Set(string status, string detail, double fraction, Tone tone) {
            this.status = status;
            this.detail = detail;
            this.fraction = fraction;
            this.tone = tone;
            Invalidate();
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action action) {
            var b = new FlatButton(T, text, kind, glyph);
            b.Click += (s, e) => action();
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
            Invalidate();
        }

        // Status and detail are cut to one line each, so the height never changes with them.
        int TextHeight { get { return Ui.Measure("Ag", T.BodyBold).Height + T.S(4) + Ui.Measure("Ag", T.Small).Height; } }
        int RowHeight { get { return Math.Max(TextHeight, buttons.Count > 0 ? buttons.Max(b => b.Height) : 0); } }
        int ButtonsLeft { get { return Width - Pad - buttons.Sum(b => b.Width + T.S(8)); } }

        public override int MeasureHeight(int width) {
            return Pad + TitleHeight + RowHeight + T.S(16) + T.S(8) + Pad;
        }

        protected override void LayoutChildren() {
            int x = Width - Pad, top = Pad + TitleHeight;
            for (int i = buttons.Count - 1; i >= 0; i--) {
                x -= buttons[i].Width;
                buttons[i].Location = new Point(x, top + (RowHeight - buttons[i].Height) / 2);
                x -= T.S(8);
            }
        }

        protected override void PaintContent(Graphics g) {
            int top = Pad + TitleHeight;
            int ty = top + (RowHeight - TextHeight) / 2, tw = ButtonsLeft - T.S(8) - Pad;
            Ui.TextFit(g, status, T.BodyBold, Palette.Text, Pad, ty, tw);
            Ui.TextFit(g, detail, T.Small, Palette.Muted, Pad, ty + Ui.Measure("Ag", T.BodyBold).Height + T.S(4), tw);

            var bar = new RectangleF(Pad, top + RowHeight + T.S(16), Width - Pad * 2, T.S(8));
            var m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Ui.RoundRect(bar, bar.Height / 2))
            using (var b = new SolidBrush(Palette.Track))
                g.FillPath(b, path);
            float w = bar.Width * (float)Math.Max(0, Math.Min(1, fraction));
            if (w > 0)
                using (var path = Ui.RoundRect(new RectangleF(bar.X, bar.Y, w, bar.Height), bar.Height / 2))
                using (var b = new SolidBrush(Palette.Ink(tone)))
                    g.FillPath(b, path);
            g.SmoothingMode = m;
        }
    }

    internal sealed class KeyValueRow {
        public string Key;
        public string Value;
        public Tone Tone;
    }

    /// <summary>
    /// Rows of a muted key and a value coloured by its tone; a wide card splits them into two columns.
    /// </summary>
    internal sealed class KeyValueCard : CardBase {
        public KeyValueCard(Theme t, string title) : base(t) {
            Title = title;
            AllowTwoColumns = true;
        }

        public List<KeyValueRow> Rows { get; } = new List<KeyValueRow>();
        public bool AllowTwoColumns { get; set; }

        public void Add(string key, string value) { Add(key, value, Tone.Neutral); }

        public void Add(string key, string value, Tone tone) {
            Rows.Add(new KeyValueRow { Key = key, Value = value, Tone = tone });
            Invalidate();
        }

        public void Clear() {
            Rows.Clear();
            Invalidate();
        }

        public override int MeasureHeight(int width) { return Walk(null, width); }

        protected override void PaintContent(Graphics g) { Walk(g, Width); }

        // Measures (g null) or paints the rows; returns the card's height.
        int Walk(Graphics g, int width) {
            int top = Pad + TitleHeight, gap = T.S(32);
            bool two = AllowTwoColumns && width >= T.S(900) && Rows.Count > 1;
            int cols = two ? 2 : 1, colW = (width - Pad * 2 - (two ? gap : 0)) / cols;
            int keyW = Math.Min(colW * 2 / 5, Rows.Count == 0 ? 0 : Rows.Max(r => Ui.Measure(r.Key, T.Body).Width));
            int valueW = Math.Max(T.S(40), colW - keyW - T.S(16));
            int half = two ? (Rows.Count + 1) / 2 : Rows.Count, bottom = top;
            for (int c = 0; c < cols; c++) {
                int x = Pad + c * (colW + gap), y = top;
                foreach (var r in c == 0 ? Rows.Take(half) : Rows.Skip(half)) {
                    int kh = Ui.WrappedHeight(r.Key, T.Body, keyW), vh = Ui.WrappedHeight(r.Value, T.Body, valueW);
                    if (g != null) {
                        Ui.Wrapped(g, r.Key, T.Body, Palette.Muted, new Rectangle(x, y, keyW, kh));
                        Ui.Wrapped(g, r.Value, T.Body, r.Tone == Tone.Neutral ? Palette.Text : Palette.Ink(r.Tone),
                            new Rectangle(x + keyW + T.S(16), y, valueW, vh));
                    }
                    y += Math.Max(kh, vh) + T.S(8);
                }
                bottom = Math.Max(bottom, y);
            }
            return bottom - (Rows.Count > 0 ? T.S(8) : 0) + Pad;
        }
    }

    /// <summary>
    /// One entry of an ItemsCard. Chip and WithAction return the item, so they chain.
    /// </summary>
    internal sealed class Item {
        public Item(Tone tone, string title, string text) {
            Tone = tone;
            Title = title;
            Text = text;
        }

        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Glyph { get; set; }
        public string Value { get; set; }
        public List<KeyValuePair<string, Tone>> Chips { get; } = new List<KeyValuePair<string, Tone>>();
        public string ActionText { get; private set; }
        public string ActionGlyph { get; private set; }
        public Action Action { get; private set; }

        public Item Chip(string text, Tone tone) {
            Chips.Add(new KeyValuePair<string, Tone>(text, tone));
            return this;
        }

        public Item WithAction(string text, string glyph, Action action) {
            ActionText = text;
            ActionGlyph = glyph;
            Action = action;
            return this;
        }
    }

    /// <summary>
    /// A list of items: icon, title, value, wrapped text, chips and an action button each.
    /// </summary>
    internal class ItemsCard : CardBase {
        List<Item> items = new List<Item>();
        // Parallel to items: the item's button, or null when it has no action.
        readonly List<FlatButton> buttons = new List<FlatButton>();

        public ItemsCard(Theme t, string title) : base(t) { Title = title; }

        public string EmptyText { get; set; }

        public void SetItems(List<Item> list) {
            foreach (var b in buttons.Where(b => b != null)) {
                Controls.Remove(b);
                b.Dispose();
            }
            buttons.Clear();
            items = list;
            foreach (var it in items) {
                FlatButton b = null;
                if (it.Action != null) {
                    b = new FlatButton(T, it.ActionText, ButtonKind.Secondary, it.ActionGlyph);
                    b.Compact = true;
                    Action a = it.Action;
                    b.Click += (s, e) => a();
                    AddButton(b);
                }
                buttons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        int IconSize { get { return T.S(26); } }

        public override int MeasureHeight(int width) { return Walk(null, width, false); }
        protected override void LayoutChildren() { Walk(null, Width, true); }
        protected override void PaintContent(Graphics g) { Walk(g, Width, false); }

        // Measures, places the buttons (layout) or paints (g not null); returns the card's height.
        int Walk(Graphics g, int width, bool layout) {
            int y = Pad + TitleHeight;
            if (items.Count == 0) {
                int eh = Ui.WrappedHeight(EmptyText, T.Body, width - Pad * 2);
                if (g != null) Ui.Wrapped(g, EmptyText, T.Body, Palette.Muted, new Rectangle(Pad, y, width - Pad * 2, eh));
                return y + eh + Pad;
            }
            int x = Pad + IconSize + T.S(14), lineH = Ui.Measure("Ag", T.BodyBold).Height, chipH = Ui.ChipHeight(T);
            for (int i = 0; i < items.Count; i++) {
                Item it = items[i];
                FlatButton b = buttons[i];
                int right = width - Pad - (b != null ? b.Width + T.S(16) : 0);
                int top = y + T.S(3);
                if (layout && b != null) {
                    b.SetTheme(T);
                    b.Compact = true;
                    b.Location = new Point(width - Pad - b.Width, y);
                }
                if (g != null) {
                    var icon = new RectangleF(Pad, y, IconSize, IconSize);
                    if (it.Glyph != null && T.Icons != null) {
                        Ui.Dot(g, Palette.Tint(it.Tone), icon.X + IconSize / 2f, icon.Y + IconSize / 2f, IconSize / 2f);
                        Size gs = Ui.Measure(it.Glyph, T.Icons);
                        Ui.TextAt(g, it.Glyph, T.Icons, Palette.Ink(it.Tone), Pad + (IconSize - gs.Width) / 2, y + (IconSize - gs.Height) / 2);
                    } else {
                        Ui.StatusIcon(g, it.Tone, icon);
                    }
                    int vw = 0;
                    if (!string.IsNullOrEmpty(it.Value)) {
                        Size vs = Ui.Measure(it.Value, T.CardTitle);
                        vw = vs.Width + T.S(12);
                        Ui.TextAt(g, it.Value, T.CardTitle, Palette.Text, right - vs.Width, top + (lineH - vs.Height) / 2);
                    }
                    Ui.TextFit(g, it.Title, T.BodyBold, Palette.Text, x, top, Math.Max(T.S(40), right - vw - x));
                }
                top += lineH;
                if (!string.IsNullOrEmpty(it.Text)) {
                    int th = Ui.WrappedHeight(it.Text, T.Small, right - x);
                    if (g != null) Ui.Wrapped(g, it.Text, T.Small, Palette.Muted, new Rectangle(x, top + T.S(2), right - x, th));
                    top += T.S(2) + th;
                }
                if (it.Chips.Count > 0) {
                    top += T.S(6);
                    int cx = x;
                    foreach (var c in it.Chips) {
                        int cw = Ui.ChipWidth(T, c.Key);
                        if (cx > x && cx + cw > right) { cx = x; top += chipH + T.S(4); }
                        if (g != null) Ui.Chip(g, T, c.Key, c.Value, cx, top);
                        cx += cw + T.S(6);
                    }
                    top += chipH;
                }
                y += Math.Max(Math.Max(top - y, IconSize), b != null ? b.Height : 0);
                if (i < items.Count - 1) {
                    if (g != null)
                        using (var line = new Pen(Palette.Track, 1))
                            g.DrawLine(line, x, y + T.S(10), width - Pad, y + T.S(10));
                    y += T.S(20);
                }
            }
            return y + Pad;
        }
    }

    /// <summary>
    /// A message shown alone on the page: status icon, title, wrapped text and buttons.
    /// </summary>
    internal sealed class MessageCard : CardBase {
        readonly List<FlatButton> buttons = new List<FlatButton>();
        readonly Tone tone;
        readonly string text;

        public MessageCard(Theme t, Tone tone, string title, string text) : base(t) {
            Title = title;
            this.tone = tone;
            this.text = text;
        }

        public void AddAction(string text, ButtonKind kind, string glyph, Action action) {
            var b = new FlatButton(T, text, kind, glyph);
            b.Click += (s, e) => action();
            buttons.Add(b);
            AddButton(b);
            LayoutChildren();
            Invalidate();
        }

        int IconSize { get { return T.S(32); } }
        int TextLeft { get { return Pad + IconSize + T.S(16); } }
        int TextHeight(int width) { return Ui.WrappedHeight(text, T.Body, width - TextLeft - Pad); }

        public override int MeasureHeight(int width) {
            int h = TextHeight(width);
            if (buttons.Count > 0) h += T.S(16) + buttons.Max(b => b.Height);
            return Pad + TitleHeight + Math.Max(IconSize, h) + Pad;
        }

        protected override void LayoutChildren() {
            int x = TextLeft, y = Pad + TitleHeight + TextHeight(Width) + T.S(16);
            foreach (var b in buttons) {
                b.Location = new Point(x, y);
                x += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g) {
            int top = Pad + TitleHeight;
            Ui.StatusIcon(g, tone, new RectangleF(Pad, top, IconSize, IconSize));
            Ui.Wrapped(g, text, T.Body, Palette.Text, new Rectangle(TextLeft, top, Width - TextLeft - Pad, TextHeight(Width)));
        }
    }

    /// <summary>
    /// The maker's other tool that the program names, and the site's list of apps.
    /// </summary>
    internal sealed class ToolsCard : ItemsCard {
        public ToolsCard(Theme t, AppWindow owner) : base(t, "Tools") {
            SetItems(new List<Item> {
                new Item(Tone.Info, "Cool Check", "Runs a longer thermal test and shows whether heat slows the processor down.") { Glyph = "\uE9CA" }
                    .WithAction("Get Cool Check", "\uE896", () => Links.Open(owner, AppInfo.SiteUrl("/apps/cool-check"))),
                new Item(Tone.Info, "More apps", "All apps on lanmelio.com.") { Glyph = "\uE71D" }
                    .WithAction("See all apps", "\uE8A7", () => Links.Open(owner, AppInfo.SiteUrl("/apps")))
            });
        }
    }
}
