/*
 * Draws a small fixed-height rounded label showing a check mark and text in the Fore colour on a
 * filled Back-coloured pill, sized once from that text when it is constructed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    // Success chip: rounded pill, check glyph + text.
    internal class ChipLabel : Control
    {
        public string Label = "";
        public Color Fore = Theme.Ok, Back = Theme.OkTint;

        public ChipLabel(string text, Color fore, Color back)
        {
            Label = text; Fore = fore; Back = back;
            DoubleBuffered = true;
            // Measures the same string that OnPaint draws, so the width fits it plus 22 pixels of
            // side room; setting Label later does not resize the control.
            var sz = TextRenderer.MeasureText("✓  " + text, Theme.FSmallB);
            Size = new Size(sz.Width + 22, 26);
            Margin = new Padding(0, 0, 8, 8);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The parent's colour fills the corners left outside the rounded path.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rc = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = Ui.RoundRect(rc, 12))
            using (var br = new SolidBrush(Back))
                e.Graphics.FillPath(br, path);
            TextRenderer.DrawText(e.Graphics, "✓  " + Label, Theme.FSmallB, rc, Fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}
