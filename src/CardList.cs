/*
 * Draws a scrollable list of mod cards grouped under headings, and tracks the selection, hover and
 * scroll offset itself instead of using a WinForms scrollbar. Every position comes from TopOf,
 * which stacks headings and cards below a 4-pixel top margin, so hit testing, painting and
 * scrolling all share one layout computed from Items. Callers fill Items between BeginUpdate and
 * EndUpdate. Mouse, keyboard and Wheel calls then move offset through ClampOffset and change the
 * selection through SelectedIndex, which raises SelectedIndexChanged. Each card shows a status
 * word from StatusOf, which reads Settings, Installed and the package file on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GalviTix.Client {
    internal class CardList : Control {
        private const int CardHeight = 74;
        private const int HeadingHeight = 30;
        /// <summary>
        /// Width of the scrollbar thumb. With a 4-pixel gap it also marks the strip along the right
        /// edge, from Width - 12, where clicks drag instead of selecting.
        /// </summary>
        private const int Bar = 8;
        public event EventHandler SelectedIndexChanged;
        public Installed Installed = new Installed();
        public Settings Settings = new Settings();
        public readonly List<ModEntry> Items = new List<ModEntry>();
        /// <summary>
        /// Indexes into Items, with -1 for none. Neither names a heading, because the SelectedIndex
        /// setter ignores headings and IndexAt returns -1 for them.
        /// </summary>
        private int selected = -1;
        private int hover = -1;
        private int offset;         // scroll position, in pixels
        private int updating;
        private bool dragging;
        /// <summary>
        /// The pointer Y and offset captured when a drag starts. Each move recomputes offset from
        /// these rather than adding up small steps.
        /// </summary>
        private int dragStartY;
        private int dragStartOffset;

        public CardList() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                     ControlStyles.Selectable, true);
            BackColor = Theme.Panel;
            TabStop = true;
        }

        public int SelectedIndex {
            get { return selected; }
            set {
                // Out-of-range values, including any value while Items is empty, become -1 and
                // clear the selection. A heading index is ignored and leaves the selection as it
                // was.
                int v = (value < 0 || value >= Items.Count) ? -1 : value;
                if (v >= 0 && Items[v].IsHeading) return;
                // Returning on an unchanged value keeps the event from firing when, for example,
                // the card already selected is clicked again.
                if (v == selected) return;
                selected = v;
                EnsureVisible(v);
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }
        public ModEntry SelectedItem {
            get { return (selected >= 0 && selected < Items.Count) ? Items[selected] : null; }
        }
        public void BeginUpdate() { updating++; }
        /// <summary>
        /// Call this after changing Items. The selection and hover, whose indexes no longer name the
        /// same items, are dropped without raising SelectedIndexChanged, and the offset is
        /// re-clamped to the new content height.
        /// </summary>
        public void EndUpdate() { updating--; selected = -1; hover = -1; ClampOffset(); Invalidate(); }

        private int HeightOf(int i) { return Items[i].IsHeading ? HeadingHeight : CardHeight; }
        /// <summary>
        /// Sums the heights of every item before i. Example: a heading then two cards gives
        /// TopOf(2) = 4 + 30 + 74 = 108.
        /// </summary>
        private int TopOf(int i) {
            int t = 4;
            for (int j = 0; j < i; j++) t += HeightOf(j);
            return t;
        }
        /// <summary>
        /// TopOf(Items.Count) is the bottom of the last item, and 4 more pixels mirror the top
        /// margin. An empty list gives 8.
        /// </summary>
        private int ContentHeight { get { return TopOf(Items.Count) + 4; } }

        private void ClampOffset() {
            // Keeps offset between 0 and the amount the content overhangs the control. When the
            // content fits, the upper bound is 0 and the list snaps to the top. Example: content
            // 186 and Height 150 allow offsets 0 to 36.
            offset = Math.Max(0, Math.Min(offset, Math.Max(0, ContentHeight - Height)));
        }
        private void EnsureVisible(int i) {
            if (i < 0) return;
            // Bring a heading above its first card into view as well.
            int first = (i > 0 && Items[i - 1].IsHeading) ? i - 1 : i;
            // top and bot are on-screen coordinates of the span to show. Scrolling up is checked
            // first, so a span taller than the control is aligned by its top.
            int top = TopOf(first) - offset, bot = TopOf(i) + HeightOf(i) - offset;
            if (top < 0) offset += top;
            else if (bot > Height) offset += bot - Height;
            ClampOffset();
        }
        private int IndexAt(Point p) {
            // Points in the scrollbar strip hit nothing, which matches the area where OnMouseDown
            // starts a drag.
            if (p.X >= Width - Bar - 4) return -1;
            // Adding offset turns the client Y into a content Y before the items are scanned in
            // order.
            int y = p.Y + offset;
            for (int i = 0; i < Items.Count; i++) {
                int top = TopOf(i);
                if (y >= top && y < top + HeightOf(i)) return Items[i].IsHeading ? -1 : i;
            }
            return -1;
        }
        private Rectangle CardRect(int i) {
            // Card rectangles are inset 8 pixels on the left and 4 at the top and bottom, and they
            // leave room on the right for the scrollbar strip.
            return new Rectangle(8, TopOf(i) - offset + 4, Width - 16 - Bar - 6, HeightOf(i) - 8);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            if (dragging) {
                // The whole bar track drags; step is the content height over the bar length.
                int track = Math.Max(1, Height - Bar);
                int content = Math.Max(1, ContentHeight);
                // Example: Height 300 gives a 292-pixel track. With content 584, dragging 10
                // pixels moves offset by 20, and ClampOffset stops it at either end.
                offset = dragStartOffset + (e.Y - dragStartY) * content / track;
                ClampOffset(); Invalidate();
                return;
            }
            int now = IndexAt(e.Location);
            if (now != hover) {
                int was = hover;
                hover = now;
                // Only the old and new hover cards are repainted, each grown by 2 pixels, rather
                // than the whole list.
                if (was >= 0) Invalidate(Rectangle.Inflate(CardRect(was), 2, 2));
                if (now >= 0) Invalidate(Rectangle.Inflate(CardRect(now), 2, 2));
            }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            if (hover >= 0) { int was = hover; hover = -1; Invalidate(Rectangle.Inflate(CardRect(was), 2, 2)); }
            base.OnMouseLeave(e);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            // Taking focus here lets the arrow keys reach OnKeyDown after a click.
            Focus();
            // The right strip starts a drag only when there is something to scroll. Otherwise the
            // click falls through, IndexAt returns -1 for it, and nothing is selected.
            if (e.X >= Width - Bar - 4 && ContentHeight > Height) {
                dragging = true; dragStartY = e.Y; dragStartOffset = offset; return;
            }
            int i = IndexAt(e.Location);
            if (i >= 0) SelectedIndex = i;
            base.OnMouseDown(e);
        }
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; base.OnMouseUp(e); }
        protected override void OnMouseWheel(MouseEventArgs e) { Wheel(e.Delta); base.OnMouseWheel(e); }
        /// <summary>
        /// Public so that wheel messages caught elsewhere can scroll the list; a positive delta
        /// scrolls up. Example: delta -120 raises offset by 74, and delta 40 lowers it by 24.
        /// </summary>
        public void Wheel(int delta) {
            // Each 120-unit notch scrolls one card height. Multiplying first lets deltas under 120
            // scroll their share of it.
            offset -= delta * CardHeight / 120;
            ClampOffset();
            // The content has moved under a still pointer, so hover is recomputed from the current
            // cursor position instead of waiting for the next mouse move.
            hover = IndexAt(PointToClient(Control.MousePosition));
            Invalidate();
        }
        protected override bool IsInputKey(Keys k) {
            // WinForms otherwise treats Up and Down as navigation keys, and they would never reach
            // OnKeyDown.
            return k == Keys.Up || k == Keys.Down || base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Down) {
                // Both loops skip headings and stop at the ends without wrapping. With nothing
                // selected, Down picks the first card and Up does nothing, because its loop starts
                // below 0.
                for (int i = selected + 1; i < Items.Count; i++) if (!Items[i].IsHeading) { SelectedIndex = i; break; }
            } else if (e.KeyCode == Keys.Up) {
                for (int i = selected - 1; i >= 0; i--) if (!Items[i].IsHeading) { SelectedIndex = i; break; }
            }
            base.OnKeyDown(e);
        }
        protected override void OnResize(EventArgs e) { ClampOffset(); base.OnResize(e); }

        /// <summary>
        /// Picks a status and colour by checking, in this order: a replaced older mod, a missing
        /// package file, an install with no recorded version, and a newer listed version. With
        /// shortForm it returns the one-word label painted on cards; otherwise it returns a
        /// sentence naming the versions.
        /// </summary>
        public string StatusOf(ModEntry e, out Color colour, bool shortForm) {
            bool on = System.IO.File.Exists(Game.PackagePath(Settings, e.Package));
            string inst = Installed.VersionOf(e.Name);
            string old = Actions.Replaced(e, Settings);
            if (old != null) {
                colour = Theme.Amber;
                return shortForm ? "Update" : ("Update available: " + old + " becomes " + e.Name + " " + e.Version);
            }
            if (!on) { colour = Theme.Muted; return "Not installed"; }
            // When no version is recorded, an entry that carries a package hash is reported as an
            // update. An entry without a hash is reported as installed with an unknown version.
            if (inst == null && e.PackageSha256 != null) {
                colour = Theme.Amber;
                return shortForm ? "Update" : ("Update available: your copy is not version " + e.Version);
            }
            if (inst == null) { colour = Theme.Amber; return shortForm ? "Installed" : "Installed, version unknown (not through this client)"; }
            if (MainForm.Newer(e.Version, inst)) {
                colour = Theme.Amber;
                return shortForm ? "Update" : ("Update available: " + inst + " installed, " + e.Version + " available");
            }
            colour = Theme.Green;
            return shortForm ? "Up to date" : ("Installed and up to date, version " + inst);
        }

        protected override void OnPaint(PaintEventArgs ev) {
            Graphics g = ev.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Theme.Panel);
            for (int i = 0; i < Items.Count; i++) {
                Rectangle card = CardRect(i);
                // Items wholly above or below the control, or outside the area being repainted,
                // are skipped.
                if (card.Bottom < 0 || card.Top > Height || !card.IntersectsWith(ev.ClipRectangle)) continue;
                if (Items[i].IsHeading) DrawHeading(g, Items[i], card);
                else DrawCard(g, Items[i], card, i == selected, i == hover);
            }
            // The scrollbar, once there is more to scroll than fits.
            if (ContentHeight > Height) {
                // The thumb length is the visible share of the track, with a minimum of 24 pixels.
                // Its top moves across the free track in proportion to offset. Example: Height 300
                // and content 600 give a 146-pixel thumb on a 292-pixel track, and the largest
                // offset, 300, puts its top at 150.
                int track = Height - Bar, bar = Math.Max(24, track * Height / ContentHeight);
                int top = 4 + (track - bar) * offset / Math.Max(1, ContentHeight - Height);
                Rectangle thumb = new Rectangle(Width - Bar - 2, top, Bar, bar);
                using (var path = Theme.Rounded(thumb, 4))
                using (var b = new SolidBrush(Theme.Line)) g.FillPath(b, path);
            }
        }

        private void DrawHeading(Graphics g, ModEntry h, Rectangle card) {
            string label = h.Name.ToUpperInvariant();
            Rectangle lr = new Rectangle(card.X + 10, card.Y + 6, card.Width - 20, 16);
            TextRenderer.DrawText(g, label, Theme.Caps, lr, Theme.Rust, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, card.X + 4, card.Bottom + 1, card.Right - 4, card.Bottom + 1);
        }

        private void DrawCard(Graphics g, ModEntry e, Rectangle card, bool isSelected, bool isHover) {
            // The highlight runs from the left edge to the scrollbar and covers the full card
            // height, so it is wider and taller than the inset card rectangle.
            Rectangle body = new Rectangle(0, card.Y - 4, Width - Bar - 6, CardHeight);
            if (isSelected || isHover) {
                using (var fill = new SolidBrush(isSelected ? Theme.CardSelected : Theme.CardHover))
                    g.FillRectangle(fill, body);
            }
            using (var pen = new Pen(Theme.Line)) g.DrawLine(pen, card.X + 4, body.Bottom - 1, card.Right - 4, body.Bottom - 1);
            // A 3-pixel stripe on the left edge marks the selected card, on top of the fill.
            if (isSelected) using (var b = new SolidBrush(Theme.Ink)) g.FillRectangle(b, body.X, body.Y, 3, body.Height);

            // Order number in the left gutter.
            TextRenderer.DrawText(g, NumberOf(e).ToString("00"), Theme.Mono,
                new Rectangle(card.X + 10, card.Y + 13, 32, 16), Theme.Muted, TextFormatFlags.NoPrefix);

            Image glyph = Theme.Glyph(e.Name);
            if (glyph != null) {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(glyph, new Rectangle(card.X + 40, card.Y + 10, 44, 44));
            }
            // Text starts after the glyph when there is one, and otherwise right after the order
            // number.
            int tx = card.X + (glyph != null ? 94 : 46);
            Color statusColour;
            string status = StatusOf(e, out statusColour, true).ToUpperInvariant();
            Size sz = TextRenderer.MeasureText(status, Theme.Caps);
            // The status is measured first so that it can be right-aligned and the name can be
            // fitted into the space to its left.
            Rectangle sr = new Rectangle(card.Right - sz.Width - 16, card.Y + 12, sz.Width + 4, 18);
            TextRenderer.DrawText(g, status, Theme.Caps, sr, statusColour,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);

            string shown = Actions.ShownName(e, Settings);
            Size nameSize = TextRenderer.MeasureText(shown, Theme.Heading);
            // The name box is capped so that at least 60 pixels remain before the status for the
            // version text drawn after it. A longer name ends in an ellipsis.
            Rectangle nr = new Rectangle(tx, card.Y + 6, Math.Min(nameSize.Width + 4, sr.X - tx - 60), 26);
            TextRenderer.DrawText(g, shown, Theme.Heading, nr, Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, "v" + e.Version, Theme.Mono,
                new Rectangle(nr.Right + 4, card.Y + 13, sr.X - nr.Right - 8, 16), Theme.Muted, TextFormatFlags.NoPrefix);
            Rectangle sub = new Rectangle(tx, card.Y + 36, card.Width - (tx - card.X) - 12, 20);
            TextRenderer.DrawText(g, e.Summary, Theme.Small, sub, Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
        private int NumberOf(ModEntry e) {
            int n = 0;
            // Counts cards, not headings, up to and including e, so numbering continues across
            // group headings. Example: heading, card, card, heading, card numbers the last card
            // 03.
            foreach (ModEntry x in Items) { if (!x.IsHeading) n++; if (x == e) break; }
            return n;
        }
    }
}
