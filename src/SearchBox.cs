using System;
using System.Windows.Forms;

namespace GalviTix.Client
{
    // The search field over the Browse list.
    internal class SearchBox : TextBox
    {
        public event EventHandler QueryChanged;

        public SearchBox()
        {
            BackColor = Theme.CardSelected; ForeColor = Theme.Text; Font = Theme.Body;
            BorderStyle = BorderStyle.FixedSingle;
            Width = 260;
        }

        // What is typed, without surrounding spaces.
        public string Query { get { return Text.Trim(); } }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (QueryChanged != null) QueryChanged(this, e);
        }
    }
}
