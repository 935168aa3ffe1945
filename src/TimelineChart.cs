/*
 * Draws a clickable bar chart of time buckets, each bar stacked by severity and scaled to the
 * largest bucket Total. SetData swaps in new buckets and clears selection and hover. BucketAt maps
 * a mouse point to a bucket index: mouse moves use it for the hover highlight and tooltip, and
 * clicks use it to set Selected and raise BucketClicked. Compact shrinks the left and bottom
 * margins and halves the gridlines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EventLens
{
    internal class TimelineChart : Control
    {
        public List<Bucket> Buckets = new List<Bucket>();
        public int Selected = -1;     // the bucket currently being viewed
        public event Action<int> BucketClicked;
        public bool Compact;
        /// <summary>
        /// Left and bottom padding leave room for the axis labels drawn outside the plot.
        /// </summary>
        int PadL { get { return Compact ? 34 : 46; } }
        int PadR { get { return 10; } }
        int PadT { get { return 12; } }
        int PadB { get { return Compact ? 22 : 30; } }
        int hover = -1;
        /// <summary>
        /// Dispose releases the tooltip and sets it to null, which is why each use checks tt for
        /// null.
        /// </summary>
        ToolTip tt = new ToolTip();
        string lastTip = "";

        public TimelineChart()
        {
            DoubleBuffered = true;
            BackColor = Theme.Surface;
            Cursor = Cursors.Hand;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && tt != null) { tt.Dispose(); tt = null; }
            base.Dispose(disposing);
        }

        public void SetData(List<Bucket> b)
        {
            // Selected and hover are indices into the old list, so both are reset with it.
            Buckets = b;
            Selected = -1;
            hover = -1;
            Invalidate();
        }

        int MaxTotal()
        {
            // Starting at 1 keeps the divisions by maxTotal valid when every bucket is empty.
            int m = 1;
            foreach (var b in Buckets) if (b.Total > m) m = b.Total;
            return m;
        }

        Rectangle Plot
        {
            get { return new Rectangle(PadL, PadT, Math.Max(10, Width - PadL - PadR), Math.Max(10, Height - PadT - PadB)); }
        }

        int BucketAt(Point p)
        {
            if (Buckets.Count == 0) return -1;
            Rectangle pl = Plot;
            if (p.X < pl.Left || p.X > pl.Right || p.Y < pl.Top || p.Y > pl.Bottom) return -1;
            // Buckets share the plot width equally: with a 400-pixel plot and 50 buckets w is 8,
            // so a point 83 pixels from the left falls in bucket 10. A point on the right edge
            // computes index 50 and is rejected.
            double w = (double)pl.Width / Buckets.Count;
            int i = (int)((p.X - pl.Left) / w);
            return i < 0 || i >= Buckets.Count ? -1 : i;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = BucketAt(e.Location);
            // Repainting and tooltip work happen only when the pointer moves into a different
            // bucket or off the plot.
            if (i != hover)
            {
                hover = i;
                Invalidate();
                if (i >= 0)
                {
                    var b = Buckets[i];
                    string tip = b.From.ToString("yyyy-MM-dd HH:mm") + " - " + b.To.ToString("HH:mm") + "\r\n" +
                                 "Total " + b.Total + "   Critical " + b.Critical + "   Error " + b.Error + "   Warning " + b.Warning + "   Info " + b.Info;
                    if (tip != lastTip && tt != null) { tt.SetToolTip(this, tip); lastTip = tip; }
                }
                else if (tt != null) { tt.SetToolTip(this, ""); lastTip = ""; }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int i = BucketAt(e.Location);
            // Clicks outside the plot leave Selected unchanged and raise nothing.
            if (i >= 0)
            {
                Selected = i;
                Invalidate();
                if (BucketClicked != null) BucketClicked(i);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Rectangle pl = Plot;
            if (Buckets.Count == 0)
            {
                TextRenderer.DrawText(g, "No data yet - run a scan.", Theme.F, pl, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            int maxTotal = MaxTotal();

            // horizontal gridlines + y labels
            int ticks = Compact ? 2 : 4;
            for (int t = 0; t <= ticks; t++)
            {
                // Gridlines step up from the bottom in equal parts; with maxTotal 40 and four
                // ticks the labels read 0, 10, 20, 30 and 40.
                int y = pl.Bottom - (int)(pl.Height * t / (double)ticks);
                using (var pen = new Pen(Theme.GridLine)) g.DrawLine(pen, pl.Left, y, pl.Right, y);
                int val = (int)Math.Round(maxTotal * t / (double)ticks);
                TextRenderer.DrawText(g, val.ToString(), Theme.FSmall, new Rectangle(0, y - 8, PadL - 6, 16),
                    Theme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }

            double w = (double)pl.Width / Buckets.Count;
            // Leave a seam between bars only when they are wide enough.
            int gap = w > 6 ? 2 : 0;

            // stacked bars by severity: Info bottom, Critical top
            Color[] cols = new Color[] { Theme.Dark ? Color.FromArgb(76, 118, 190) : Color.FromArgb(147, 187, 252),
                                         Color.FromArgb(245, 177, 66), Color.FromArgb(239, 98, 98), Color.FromArgb(185, 28, 28) };
            for (int bi = 0; bi < Buckets.Count; bi++)
            {
                var b = Buckets[bi];
                int x = pl.Left + (int)(bi * w);
                // Bars start at the floor of bi*w so they tile across the plot, and each is at
                // least one pixel wide; the highlight behind them spans the whole slot, gap
                // included.
                int bw = Math.Max(1, (int)w - gap);
                if (bi == Selected || bi == hover)
                    using (var sel = new SolidBrush(bi == Selected ? Theme.AccentTint : Theme.Hover))
                        g.FillRectangle(sel, x, pl.Top, Math.Max(1, (int)w), pl.Height);
                int yTop = pl.Bottom;
                int[] segs = { b.Info, b.Warning, b.Error, b.Critical };
                // cols and segs share one order, so each severity gets its own colour, and each
                // non-zero segment is at least one pixel tall. Example: plot height 200, maxTotal
                // 40 and Info 10 give a 50-pixel segment.
                for (int s = 0; s < 4; s++)
                {
                    if (segs[s] == 0) continue;
                    int h = Math.Max(1, (int)Math.Round(pl.Height * segs[s] / (double)maxTotal));
                    yTop -= h;
                    using (var br = new SolidBrush(cols[s])) g.FillRectangle(br, x, yTop, bw, h);
                }
            }

            // x axis labels
            {
                // About one label per 110 pixels, at least two, spread from the first bucket to
                // the last: a 550-pixel plot with 49 buckets labels indices 0, 12, 24, 36 and 48.
                int n = Math.Max(2, pl.Width / 110);
                // Ranges over 48 hours show dates; shorter ones show times of day.
                bool longSpan = (Buckets[Buckets.Count - 1].To - Buckets[0].From).TotalHours > 48;
                for (int k = 0; k < n; k++)
                {
                    int idx = (int)(k * (Buckets.Count - 1) / (double)(n - 1));
                    int x = pl.Left + (int)(idx * w);
                    string lbl = longSpan ? Buckets[idx].From.ToString("MMM d") : Buckets[idx].From.ToString("HH:mm");
                    TextRenderer.DrawText(g, lbl, Theme.FSmall, new Rectangle(x - 30, pl.Bottom + 4, 60, 16),
                        Theme.Muted, TextFormatFlags.HorizontalCenter);
                }
                using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, pl.Left, pl.Bottom, pl.Right, pl.Bottom);
            }
        }
    }
}
