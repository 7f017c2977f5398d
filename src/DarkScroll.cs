/*
 * Paints a thin themed scrollbar beside a RichTextBox and scrolls that box by reading and writing
 * its pixel scroll position with the rich edit EM_GETSCROLLPOS and EM_SETSCROLLPOS messages.
 * Content estimates the total text height, and Thumb combines that estimate with the box's client
 * height and the current position into a thumb rectangle. Painting, clicking and dragging all go
 * through Thumb. Events from the box trigger repaints, so the thumb follows scrolling that the box
 * does itself.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalviTix.Client {
    internal class DarkScroll : Control {
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref POINT l);
        /// <summary>
        /// These are WM_USER plus 221 and 222. Both pass a POINT by reference, which is why
        /// SendMessage is declared with a ref POINT.
        /// </summary>
        private const int EM_GETSCROLLPOS = 0x0400 + 221, EM_SETSCROLLPOS = 0x0400 + 222;

        private readonly RichTextBox box;
        private bool dragging;
        private int dragY, dragPos;

        public DarkScroll(RichTextBox target) {
            box = target;
            Width = 10;
            BackColor = Theme.Back;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            box.VScroll += delegate { Invalidate(); };
            box.TextChanged += delegate { Invalidate(); };
            box.Resize += delegate { Invalidate(); };
            box.MouseWheel += delegate { Invalidate(); };
        }
        private int Content() {
            if (box.TextLength == 0) return 0;
            int scrolled = Pos();
            // GetPositionFromCharIndex is measured from the visible top, so adding the scroll
            // position gives the last character's place in the whole text. Two font heights cover
            // that last line plus a margin.
            return box.GetPositionFromCharIndex(box.TextLength - 1).Y + scrolled + box.Font.Height * 2;
        }
        private int Pos() {
            POINT p = new POINT();
            SendMessage(box.Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref p);
            return p.Y;
        }
        private void SetPos(int y) {
            // Negative targets are raised to 0; callers limit the upper end.
            POINT p = new POINT(); p.Y = Math.Max(0, y);
            SendMessage(box.Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref p);
            Invalidate();
        }
        public void ScrollBy(int pixels) {
            int content = Content(), page = box.ClientSize.Height;
            // Keeps the target between 0 and the content height minus the visible height.
            SetPos(Math.Min(Math.Max(0, Pos() + pixels), Math.Max(0, content - page)));
        }
        private Rectangle Thumb(out int track, out int content, out int page) {
            track = Height - 8;
            content = Content();
            page = box.ClientSize.Height;
            if (content <= page || content <= 0) { return Rectangle.Empty; }
            // The long casts keep the products from overflowing int on long texts. Example: track
            // 292, page 300 and content 1200 give a 73-pixel thumb.
            int h = Math.Max(24, (int)((long)track * page / content));
            // Pos is capped at content - page so that the thumb stays within the track.
            int y = 4 + (int)((long)(track - h) * Math.Min(Pos(), content - page) / Math.Max(1, content - page));
            return new Rectangle(1, y, Width - 2, h);
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int track, content, page;
            Rectangle thumb = Thumb(out track, out content, out page);
            if (thumb.IsEmpty) return;
            using (var path = Theme.Rounded(thumb, 4))
            using (var b = new SolidBrush(dragging ? Theme.Grey : Theme.Line)) e.Graphics.FillPath(b, path);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            int track, content, page;
            Rectangle thumb = Thumb(out track, out content, out page);
            if (thumb.IsEmpty) return;
            dragging = true; dragY = e.Y;
            if (!thumb.Contains(e.Location))                 // jump so the thumb sits under the pointer
                SetPos((e.Y - 4 - thumb.Height / 2) * (content - page) / Math.Max(1, track - thumb.Height));
            // The start position is read after any jump, so the following moves drag relative to
            // where the thumb ended up.
            dragPos = Pos();
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            if (!dragging) return;
            int track, content, page;
            Rectangle thumb = Thumb(out track, out content, out page);
            if (thumb.IsEmpty) return;
            // Pointer travel is scaled by the scrollable range over the free track, so moving the
            // thumb across the whole free track scrolls through the whole text.
            SetPos(dragPos + (e.Y - dragY) * (content - page) / Math.Max(1, track - thumb.Height));
        }
        /// <summary>
        /// Repainting restores the idle thumb colour.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { dragging = false; Invalidate(); }
    }
}
