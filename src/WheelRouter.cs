/*
 * Catches mouse wheel messages before they are dispatched and sends each one to whichever of the
 * card list or the description text lies under the pointer, rather than to the control with focus.
 * Returning true consumes a handled message; every other message passes on unchanged.
 */
using System;
using System.Windows.Forms;

namespace GalviTix.Client {
    internal class WheelRouter : IMessageFilter {
        private readonly CardList cards;
        private readonly RichTextBox text;
        private readonly DarkScroll bar;
        public WheelRouter(CardList c, RichTextBox t, DarkScroll b) { cards = c; text = t; bar = b; }

        public bool PreFilterMessage(ref Message m) {
            if (m.Msg != 0x020A) return false;            // WM_MOUSEWHEEL
            // The wheel delta is the signed high word of WParam, and the short cast keeps downward
            // turns negative.
            int delta = (short)(((long)m.WParam) >> 16);
            System.Drawing.Point p = Cursor.Position;
            if (cards.Visible && cards.RectangleToScreen(cards.ClientRectangle).Contains(p)) {
                cards.Wheel(delta);
                return true;
            }
            // The text area and its separate scrollbar both count, so wheeling over the bar
            // scrolls the text. Example: with a 16-pixel font, one notch up scrolls 48 pixels.
            if (text.Visible && (text.RectangleToScreen(text.ClientRectangle).Contains(p)
                                 || bar.RectangleToScreen(bar.ClientRectangle).Contains(p))) {
                // One notch scrolls three text lines, and a part notch its share. A positive delta
                // scrolls up.
                bar.ScrollBy(-delta * text.Font.Height * 3 / 120);
                return true;
            }
            return false;
        }
    }
}
