/*
 * Builds a scrolling dialog for one FixGuide: a header panel with the guide title and a
 * caller-supplied context line, then a vertical stack of cards for the why text, one numbered card
 * per step and, when any exist, rows of copyable commands. Each card gets its height by measuring
 * its word-wrapped text at a fixed 640 px width, so it is as tall as its content needs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EventLens
{
    /// <summary>
    /// Shows the step-by-step fix guide for one issue.  Simple words only.
    /// </summary>
    internal class FixForm : Form
    {
        public FixForm(FixGuide g, string context)
        {
            Text = "How to fix: " + g.Title;
            Font = Theme.F;
            BackColor = Theme.Bg;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(680, 640);
            MinimumSize = new Size(520, 420);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 74;
            top.BackColor = Theme.Surface;
            top.Padding = new Padding(20, 12, 20, 8);
            Label head = Ui.Lbl(g.Title, Theme.FH2, Theme.Text);
            head.Location = new Point(20, 12);
            top.Controls.Add(head);
            Label ctx = Ui.Lbl(context, Theme.FSmall, Theme.Muted);
            ctx.Location = new Point(22, 42);
            top.Controls.Add(ctx);
            Controls.Add(top);

            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.FlowDirection = FlowDirection.TopDown;
            flow.WrapContents = false;
            flow.AutoScroll = true;
            flow.Padding = new Padding(16, 12, 16, 12);
            Controls.Add(flow);
            // Docked controls are laid out in reverse z-order, so bringing the Fill panel to the
            // front makes it dock last and take only the space left below the 74 px top panel
            // instead of sliding under it.
            flow.BringToFront();

            // Shared card width: 640 fits inside the 680 px client width less the flow panel's 16
            // px left and right padding.
            int w = 640;
            flow.Controls.Add(Block("WHY THIS MATTERS", g.Why, w));

            for (int i = 0; i < g.Steps.Length; i++)
            {
                flow.Controls.Add(Step(i + 1, g.Steps[i], w));
            }

            // Commands is optional; the header and command rows are only added when the guide has
            // at least one.
            if (g.Commands != null && g.Commands.Length > 0)
            {
                Label ch = Ui.Lbl("USEFUL COMMANDS  (open PowerShell or Command Prompt as Administrator)", Theme.FSmallB, Theme.Accent);
                ch.Margin = new Padding(4, 14, 0, 6);
                flow.Controls.Add(ch);
                foreach (string c in g.Commands)
                {
                    flow.Controls.Add(CmdRow(c, w));
                }
            }
        }

        private Control Block(string head, string text, int w)
        {
            Card card = new Card();
            card.Width = w;
            card.Padding = new Padding(14, 10, 14, 10);
            card.Margin = new Padding(0, 0, 0, 10);
            Label h = Ui.Lbl(head, Theme.FSmallB, Theme.Accent);
            h.Location = new Point(14, 10);
            card.Controls.Add(h);
            Label t = Ui.Lbl(text, Theme.F, Theme.Text);
            t.AutoSize = false;
            t.Location = new Point(14, 30);
            t.Width = w - 28;
            // The label does not autosize, so its height comes from measuring the text wrapped at
            // the label width (w - 28 leaves 14 px each side) with a 2000 px height cap; e.g. a 60
            // px measurement gives height 64, Bottom 94 and a card height of 106.
            t.Height = TextRenderer.MeasureText(text, Theme.F, new Size(w - 28, 2000), TextFormatFlags.WordBreak).Height + 4;
            card.Controls.Add(t);
            card.Height = t.Bottom + 12;
            return card;
        }

        private Control Step(int n, string text, int w)
        {
            Card card = new Card();
            card.Width = w;
            card.Margin = new Padding(0, 0, 0, 8);
            Label num = Ui.Lbl(n.ToString(), Theme.FH2, Theme.Accent);
            num.Location = new Point(14, 8);
            card.Controls.Add(num);
            Label txt = Ui.Lbl(text, Theme.F, Theme.Text);
            txt.AutoSize = false;
            txt.Location = new Point(46, 10);
            txt.Width = w - 62;
            txt.Height = TextRenderer.MeasureText(text, Theme.F, new Size(w - 62, 2000), TextFormatFlags.WordBreak).Height + 2;
            card.Controls.Add(txt);
            // The step text starts at x 46 to clear the number and stops 16 px short of the right
            // edge; the 40 px floor keeps short steps from shrinking, e.g. a 15 px measurement
            // gives Bottom 27, 27 + 12 = 39, so the card is 40.
            card.Height = Math.Max(40, txt.Bottom + 12);
            return card;
        }

        private Control CmdRow(string cmd, int w)
        {
            Panel pnl = new Panel();
            pnl.Width = w;
            pnl.Height = 36;
            pnl.Margin = new Padding(0, 0, 0, 6);
            pnl.BackColor = Color.FromArgb(30, 41, 59);
            Label code = new Label();
            code.Text = cmd;
            code.Font = Theme.FMono;
            code.ForeColor = Color.FromArgb(226, 232, 240);
            code.AutoSize = false;
            code.Location = new Point(10, 0);
            // The code label is w - 100 wide so it ends before the Copy button at w - 80; long
            // commands are cut with an ellipsis on screen only.
            code.Size = new Size(w - 100, 36);
            code.TextAlign = ContentAlignment.MiddleLeft;
            code.AutoEllipsis = true;
            Button bCopy = Ui.Btn("Copy", false);
            bCopy.Height = 26;
            bCopy.Width = 70;
            bCopy.Location = new Point(w - 80, 5);
            // The handler captures the full cmd string, so Copy puts the untruncated command on
            // the clipboard; if SetText throws, the exception is caught and the button keeps its
            // Copy text.
            bCopy.Click += delegate
            {
                try { Clipboard.SetText(cmd); bCopy.Text = "Copied"; } catch { }
            };
            pnl.Controls.Add(code);
            pnl.Controls.Add(bCopy);
            return pnl;
        }
    }
}
