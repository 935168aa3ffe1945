/*
 * Paints a round badge: a Back-coloured circle with a centred Glyph in the symbol font, on a
 * control that defaults to 36 by 36.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    internal class IconDot : Control
    {
        public string Glyph = "";
        public Color Fore = Color.White;
        public Color Back = Theme.Accent;

        public IconDot()
        {
            DoubleBuffered = true;
            Size = new Size(36, 36);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The ellipse is inset one pixel and shrunk by three so its anti-aliased edge is not
            // clipped at the control border.
            using (var br = new SolidBrush(Back)) e.Graphics.FillEllipse(br, 1, 1, Width - 3, Height - 3);
            TextRenderer.DrawText(e.Graphics, Glyph, Theme.FSym, new Rectangle(0, 0, Width, Height), Fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
