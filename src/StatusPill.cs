/*
 * Paints a rounded status badge with centred Label text in Fore over Back, with its corners
 * cleared to the parent's colour.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    internal class StatusPill : Control
    {
        public string Label = "";
        public Color Fore = Theme.Muted;
        public Color Back = Theme.Bg;

        public StatusPill()
        {
            DoubleBuffered = true;
            // Only the height is fixed at 22; the width is not derived from Label, so the caller
            // sets it.
            Height = 22;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            // Radius 10 on a 21-pixel-high rectangle rounds the ends almost fully.
            using (var path = Ui.RoundRect(rc, 10))
            using (var br = new SolidBrush(Back))
                e.Graphics.FillPath(br, path);
            TextRenderer.DrawText(e.Graphics, Label, Theme.FSmallB, rc, Fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
