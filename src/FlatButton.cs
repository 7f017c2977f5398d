using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalviTix.Client
{
    // A button drawn flat in the theme's colours. Quiet is the secondary look; Tab draws it as a
    // view tab, where the current view's tab (Quiet false) stands out.
    internal class FlatButton : Button
    {
        public bool Quiet;
        public bool Tab;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            Font = Theme.Body;
            Height = 34;
            Cursor = Cursors.Hand;
        }

        // Wide enough for its label. A width set after the text replaces this one.
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Width = TextRenderer.MeasureText(Text, Font).Width + 36;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Back);
            Color fill, ink;
            if (Tab) { fill = Quiet ? Theme.Back : Theme.CardSelected; ink = Quiet ? Theme.Muted : Theme.Text; }
            else if (!Enabled) { fill = Theme.Panel; ink = Theme.Grey; }
            else if (Quiet) { fill = Theme.CardSelected; ink = Theme.Text; }
            else { fill = Theme.Ink; ink = Theme.Back; }
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Theme.Rounded(r, 4))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                if (!Enabled || (Quiet && !Tab)) using (var pen = new Pen(Theme.Line)) g.DrawPath(pen, path);
            }
            if (Tab && !Quiet) using (var b = new SolidBrush(Theme.Ink)) g.FillRectangle(b, 8, Height - 3, Width - 16, 3);
            TextRenderer.DrawText(g, Text, Font, r, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
