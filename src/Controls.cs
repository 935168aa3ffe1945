using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    /// <summary>
    /// A rounded panel: BackColor (Surface unless set) inside a Border outline, with a 4 px Stripe
    /// down the left edge unless Stripe is Color.Empty. Hot outlines it in Accent. Setting the
    /// fields does not repaint; callers invalidate.
    /// </summary>
    internal class Card : Panel
    {
        public Color Stripe = Color.Empty;
        public int Radius = 8;
        public bool Hot;

        public Card()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Theme.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Corners outside the card show the parent's background.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Ui.RoundRect(rc, Radius))
            {
                using (var br = new SolidBrush(BackColor)) g.FillPath(br, path);
                if (Stripe != Color.Empty)
                {
                    g.SetClip(path);
                    using (var br = new SolidBrush(Stripe)) g.FillRectangle(br, 0, 0, 4, Height);
                    g.ResetClip();
                }
                using (var pen = new Pen(Hot ? Theme.Accent : Theme.Border)) g.DrawPath(pen, path);
            }
            base.OnPaint(e);
        }
    }

    // A DataGridView that paints off screen, so scrolling and refills do not flicker.
    internal class BufferedGrid : DataGridView
    {
        public BufferedGrid() { DoubleBuffered = true; }
    }

    /// <summary>
    /// A row of text tabs with the selected one in Accent and underlined. Clicking a tab, or
    /// setting Selected to a new value, raises SelectedChanged with its index. Setting Items
    /// keeps Selected as it is.
    /// </summary>
    internal class TabStrip : Control
    {
        string[] items = new string[0];
        int selected;
        public event Action<int> SelectedChanged;

        public TabStrip()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Cursor = Cursors.Hand;
            Height = 36;
        }

        public string[] Items
        {
            get { return items; }
            set { items = value ?? new string[0]; Invalidate(); }
        }

        public int Selected
        {
            get { return selected; }
            set
            {
                if (value == selected) return;
                selected = value;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(value);
            }
        }

        // Tab i spans its text, measured in the bold font so selecting does not shift the row,
        // plus 24 px; the first starts 8 px in.
        Rectangle TabRect(int i)
        {
            int x = 8;
            for (int k = 0; k < i; k++) x += TextRenderer.MeasureText(items[k], Theme.FB).Width + 24;
            return new Rectangle(x, 0, TextRenderer.MeasureText(items[i], Theme.FB).Width + 24, Height);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            for (int i = 0; i < items.Length; i++)
                if (TabRect(i).Contains(e.Location)) { Selected = i; return; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Surface);
            using (var br = new SolidBrush(Theme.Border)) g.FillRectangle(br, 0, Height - 1, Width, 1);
            for (int i = 0; i < items.Length; i++)
            {
                Rectangle r = TabRect(i);
                bool on = i == selected;
                TextRenderer.DrawText(g, items[i], on ? Theme.FB : Theme.F, r, on ? Theme.Accent : Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
                if (on) using (var br = new SolidBrush(Theme.Accent)) g.FillRectangle(br, r.X + 8, Height - 3, r.Width - 16, 3);
            }
        }
    }

    /// <summary>
    /// A sidebar entry: Glyph in the icon font in a 44 px square on the left and Text beside it,
    /// tinted when Selected and on hover. Fallback is drawn instead of Glyph when the icon font
    /// is missing.
    /// </summary>
    internal class NavItem : Control
    {
        public string Glyph = "", Fallback = "";
        bool selected, hot;
        // Without an icon font Theme.FSym is the text font.
        static readonly bool HasSym = Theme.FSym.Name != Theme.F.Name;

        public NavItem()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Cursor = Cursors.Hand;
            Size = new Size(44, 42);
        }

        public bool Selected
        {
            get { return selected; }
            set { selected = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Chrome);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (selected || hot)
                using (var path = Ui.RoundRect(new Rectangle(2, 2, Width - 5, Height - 5), 6))
                using (var br = new SolidBrush(selected ? Theme.AccentTint : Theme.Hover))
                    g.FillPath(br, path);
            Color fore = selected ? Theme.Accent : Theme.Text;
            TextRenderer.DrawText(g, HasSym ? Glyph : Fallback, Theme.FSym, new Rectangle(0, 0, 44, Height), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (Text.Length > 0 && Width > 60)
                TextRenderer.DrawText(g, Text, selected ? Theme.FB : Theme.F, new Rectangle(46, 0, Width - 54, Height), fore,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// One time slice of the timeline, From inclusive and To exclusive, with its events counted by
    /// severity.
    /// </summary>
    internal class Bucket
    {
        public DateTime From, To;
        public int Critical, Error, Warning, Info;
        public int Total { get { return Critical + Error + Warning + Info; } }
    }
}
