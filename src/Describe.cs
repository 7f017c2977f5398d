using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GalviTix.Client {
    // Describe turns plain description text into RichTextBox paragraphs.
    //
    // There is no markup in that text: a block followed by lines indented beneath it owns those
    // lines, and all of a block's lines are joined onto one line when shown.
    internal static class Describe {
        private sealed class Block {
            public string Kind = "para";              // heading | bullet | label | para
            public string Label;                      // label blocks: the bold text
            public List<string> Lines = new List<string>();
        }
        private static int Indent(string raw) {
            int n = 0;
            while (n < raw.Length && raw[n] == ' ') n++;
            return n;
        }

        /// <summary>
        /// Replaces the whole contents of box. A blank line closes any open block.
        /// </summary>
        public static void Into(RichTextBox box, string text) {
            box.Clear();
            var blocks = new List<Block>();
            Block open = null;
            // Normalised so that splitting on newline leaves no carriage returns behind.
            string src = text.Replace("\r\n", "\n");
            foreach (string raw in src.Split('\n')) {
                string s = raw.TrimEnd();
                string t = s.Trim();
                if (t.Length == 0) { open = null; continue; }
                // Only spaces count toward indent. A tab counts as zero.
                int ind = Indent(s);
                // An all-capitals line is a heading, whatever precedes it.
                if (Regex.IsMatch(t, @"^[A-Z][A-Z ,&']+$") && t.Length > 2) {
                    var h = new Block { Kind = "heading" }; h.Lines.Add(t); blocks.Add(h); open = null; continue;
                }
                // A bullet at any depth is a bullet; its continuation is deeper.
                Match bullet = Regex.Match(t, @"^(- |\d+\. )(.*)$");
                // The "- " or "1. " marker is stripped from the shown text.
                if (bullet.Success) { open = new Block { Kind = "bullet" }; open.Lines.Add(bullet.Groups[2].Value); blocks.Add(open); continue; }
                // A bullet continues only on lines indented three or more.
                if (open != null && open.Kind == "bullet" && ind >= 3) { open.Lines.Add(t); continue; }
                // A label's text continues only on lines indented six or more.
                if (open != null && open.Kind == "label" && ind >= 6) { open.Lines.Add(t); continue; }
                // Label blocks: a line indented two to five columns. Written as the label and its
                // text on one line with a run of three or more spaces between them, or as the
                // label alone with its text on deeper-indented lines after it.
                if (ind >= 2 && ind < 6) {
                    Match named = Regex.Match(t, @"^(.+?)\s{3,}(.+)$");
                    Block prev = open;
                    open = new Block { Kind = "label" };
                    Block last = blocks.Count > 0 ? blocks[blocks.Count - 1] : null;
                    if (named.Success) { open.Label = named.Groups[1].Value; open.Lines.Add(named.Groups[2].Value); }
                    // A bare label right after a label that has no text yet joins it into one
                    // paragraph; a paragraph that is still open is continued.
                    else if (last != null && last.Kind == "label" && last.Lines.Count == 0 && object.ReferenceEquals(last, prev)) {
                        last.Kind = "para"; last.Lines.Add(last.Label); last.Label = null;
                        last.Lines.Add(t); open = last;
                        continue;
                    }
                    else if (last != null && last.Kind == "para" && object.ReferenceEquals(last, prev)) { open = last; open.Lines.Add(t); continue; }
                    else open.Label = t;
                    blocks.Add(open); continue;
                }
                if (open != null && open.Kind == "para" && ind <= 2) { open.Lines.Add(t); continue; }
                // A line indented six or more joins the last block when that is a label, even
                // after a blank line has closed it.
                open = new Block(); open.Kind = ind >= 6 && blocks.Count > 0 && blocks[blocks.Count - 1].Kind == "label" ? "label" : "para";
                if (open.Kind == "label") { open = blocks[blocks.Count - 1]; open.Lines.Add(t); continue; }
                open.Lines.Add(t); blocks.Add(open);
            }
            foreach (Block b in blocks) {
                // A block's lines are joined with single spaces.
                string body = string.Join(" ", b.Lines.ToArray()).Trim();
                if (b.Kind == "heading") {
                    box.SelectionIndent = 0; box.SelectionFont = Theme.Caps; box.SelectionColor = Theme.Rust;
                    box.AppendText(b.Lines[0].ToUpperInvariant() + "\n");
                } else if (b.Kind == "bullet") {
                    // The hanging indent lines up wrapped lines with the text after the bullet.
                    box.SelectionIndent = 18; box.SelectionHangingIndent = 16;
                    box.SelectionFont = Theme.Body; box.SelectionColor = Theme.Text;
                    box.AppendText("•  " + body + "\n");
                    box.SelectionHangingIndent = 0;
                } else if (b.Kind == "label") {
                    box.SelectionIndent = 8;
                    box.SelectionFont = Theme.Big; box.SelectionColor = Theme.Text;
                    box.AppendText((b.Label ?? "") + "\n");
                    if (body.Length > 0) {
                        box.SelectionIndent = 26;
                        box.SelectionFont = Theme.Body; box.SelectionColor = Theme.Muted;
                        box.AppendText(body + "\n");
                    }
                    // A blank small-font line spaces one label block from the next.
                    box.SelectionIndent = 0; box.SelectionFont = Theme.Small; box.AppendText("\n");
                } else {
                    box.SelectionIndent = 0;
                    box.SelectionFont = Theme.Body; box.SelectionColor = Theme.Text;
                    box.AppendText(body + "\n\n");
                }
            }
            box.SelectionStart = 0;
            // Scrolls back to the top only once the box is shown. Any failure is ignored.
            try { if (box.IsHandleCreated && box.Visible) box.ScrollToCaret(); } catch (Exception) { }
        }
    }
}
