/*
 * Two dashboard cards drawn on top of the Card base painting. StatTile shows a count that animates
 * from its previously shown value to a new Count, a caption, and a bar whose filled width follows
 * Share. HeroCard shows a score ring with a title, a wrapped subtitle and a one-line info text
 * beside it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    // Dashboard KPI card: a number, a caption, and a proportional bar - all drawn,
    // so they repaint correctly when the theme changes.
    internal class StatTile : Card
    {
        public int Count;
        public double Share;
        public string Caption = "";
        public Color Col = Theme.Accent;
        /// <summary>
        /// int.MinValue marks a tile that has never painted, so its first Count is shown without
        /// animating.
        /// </summary>
        int target = int.MinValue;
        double shown;

        public StatTile()
        {
            Cursor = Cursors.Hand;
            Size = new Size(196, 92);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (Count != target)
            {
                bool first = target == int.MinValue;
                target = Count;
                if (first || !Visible) { shown = Count; }   // no flash of 0 on launch
                else
                {
                    double from = shown;
                    int to = Count;
                    // Animator drives t over a duration of 350; each step repaints, and because
                    // Count now equals target that repaint does not restart the animation.
                    // Example: shown 120 and Count 200 give 160 at t 0.5.
                    Animator.Run(this, this, 350, delegate(double t) { shown = from + (to - from) * t; this.Invalidate(); });
                }
            }
            TextRenderer.DrawText(e.Graphics, ((int)Math.Round(shown)).ToString("N0"), Theme.FBig, new Point(14, 6),
                Col, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, Caption, Theme.F, new Point(16, 52), Theme.Muted, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            // proportional bar
            var bar = new Rectangle(16, Height - 16, Width - 32, 5);
            using (var path = Ui.RoundRect(bar, 2))
            using (var br = new SolidBrush(Theme.GridLine)) e.Graphics.FillPath(br, path);
            // Share is capped at 1 and a non-zero Count gets at least 5 pixels: on a 196-wide tile
            // the bar is 164, so Share 0.25 fills 41 and Share 0.01 still fills 5.
            int w = (int)Math.Max(Count > 0 ? 5 : 0, bar.Width * Math.Min(1.0, Share));
            if (w > 0)
            {
                var fill = new Rectangle(bar.X, bar.Y, w, bar.Height);
                using (var path = Ui.RoundRect(fill, 2))
                using (var br = new SolidBrush(Col)) e.Graphics.FillPath(br, path);
            }
        }
    }

    // Prominent summary card: score ring + reading.
    internal class HeroCard : Card
    {
        public int Score;
        public string Title = "", Sub = "", Info = "";
        public Color Col = Theme.Ok;

        public HeroCard() { Radius = 12; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Ui.PaintRing(e.Graphics, new Rectangle(22, 14, 120, 120), Score, Col, "health score");
            TextRenderer.DrawText(e.Graphics, Title, Theme.FBig, new Point(166, 14), Col, TextFormatFlags.NoPadding);
            // The text columns start right of the 120-pixel ring and are never narrower than 100
            // pixels.
            TextRenderer.DrawText(e.Graphics, Sub, Theme.F, new Rectangle(168, 56, Math.Max(100, Width - 190), 40),
                Theme.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(e.Graphics, Info, Theme.FSmall, new Rectangle(168, 98, Math.Max(100, Width - 190), 18),
                Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }
}
