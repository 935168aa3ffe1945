/*
 * Builds the main form's dashboard from the shared events list: a summary hero card, one tile per
 * event level, a compact activity chart, hint cards about what the scan could not see, a
 * per-computer table, health-check cards and a list of frequent problems. UpdateDashboard is the
 * entry point: it clears the dashboard flow panel and appends controls in display order, calling
 * the Make* and Insight helpers for single cards. Many of these controls are added to the
 * fullWidth list before FitFullWidth is called at the end. Buttons and tiles hand off to other
 * views, such as event lists, fix guides, the timeline page, scan options or the HTML export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EventLens {
    internal partial class MainForm : Form {
        /// <summary>
        /// Returns a hint card but does not place it; the caller adds it to dashFlow. The text
        /// label is 600 wide when a button is requested and 840 otherwise, which leaves room for
        /// the button on the right.
        /// </summary>
        private Card Insight(string title, string text, Color stripe, string btnText, Action onClick) {
            Card c = new Card(); c.Height = 84; c.Stripe = stripe;
            c.Margin = new Padding(0, 0, 0, 10);
            fullWidth.Add(c);
            Label t = Ui.Lbl(title, Theme.FB, Theme.Text); t.Location = new Point(20, 10); c.Controls.Add(t);
            Label x = Ui.Lbl(text, Theme.F, Theme.Muted); x.AutoSize = false; x.Location = new Point(21, 32);
            x.Size = new Size(btnText != null ? 600 : 840, 44); c.Controls.Add(x);
            if (btnText != null) {
                Button b = Ui.Btn(btnText, true); b.Height = 30;
                // The width grows about 8 pixels per character with a floor of 120; for example,
                // "Back to my logs" has 15 characters, giving 15*8+30 = 150.
                b.Width = Math.Max(120, btnText.Length * 8 + 30);
                // The position is computed from the card's current width, and the right anchor
                // keeps the button 18 pixels from the right edge when the card is later widened.
                b.Location = new Point(c.Width - b.Width - 18, 26);
                b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                b.Click += delegate { onClick(); }; c.Controls.Add(b);
            }
            return c;
        }
        // (Re)builds the dashboard cards from the shared events
        private void UpdateDashboard() {
            // Nothing is built until the dashboard flow panel exists.
            if (dashFlow == null) return;
            // Every exit below calls ResumeLayout, including the early return for an empty scan,
            // so the layout is always resumed.
            dashFlow.SuspendLayout();
            ClearDash();
            // With no events the dashboard is just a single warning card with two actions. It
            // returns before any health checks run, which also keeps the divisions by events.Count
            // further down from dividing by zero.
            if (events.Count == 0) {
                Card empty = new Card(); empty.Height = 150; empty.Stripe = Theme.Warn;
                fullWidth.Add(empty);
                Label t = Ui.Lbl("No events found", Theme.FH2, Theme.Text);
                t.Location = new Point(26, 24); empty.Controls.Add(t);
                Label x = Ui.Lbl("Nothing matched the current scan. Try a wider time range, or load demo data to see what EventLens can do.", Theme.F, Theme.Muted);
                x.Location = new Point(27, 58); empty.Controls.Add(x);
                Button so = Ui.Btn("Scan options...", true); so.Location = new Point(26, 96); so.Width = 130;
                so.Click += delegate { OpenOptions(); }; empty.Controls.Add(so);
                Button dd = Ui.Btn("Load demo data", false); dd.Location = new Point(166, 96); dd.Width = 130;
                dd.Click += delegate { LoadDemo(); }; empty.Controls.Add(dd);
                dashFlow.Controls.Add(empty);
                FitFullWidth();
                dashFlow.ResumeLayout();
                return;
            }
            List<HealthResult> checks = Health.Evaluate(events);
            // These two counts pick the hero wording below, and a check whose status is neither
            // Critical nor Warning counts toward neither.
            int fails = checks.Where(r => r.Status == "Critical").Count();
            int warns = checks.Where(r => r.Status == "Warning").Count();
            int score = Health.Score(checks);
            // Tell the user when the numbers come from demo data
            if (isStatic && scanDescription.StartsWith("DEMO")) {
                dashFlow.Controls.Add(Insight("You are looking at demo data",
                    "These events are fake and only exist so you can explore the tool. Click the button to go back to your real logs.",
                    Theme.Info, "Back to my logs", delegate { Rescan(false); }));
            }
            HeroCard hero = new HeroCard();
            hero.Height = 156; hero.Margin = new Padding(0, 0, 0, 14);
            fullWidth.Add(hero);
            // Critical results outrank warnings, so the hero turns red as soon as one check fails,
            // whatever the number of warnings.
            if (fails > 0) {
                hero.Title = "Needs attention"; hero.Col = Theme.Err; hero.BackColor = Theme.Dark ? Theme.Surface : Theme.ErrTint;
                // Only the warning count is pluralised; for example, fails = 2 and warns = 1 give
                // "2 critical and 1 warning area found."
                hero.Sub = fails + " critical and " + warns + " warning area" + (warns == 1 ? "" : "s") + " found. Start with the red cards below, top to bottom.";
            } else if (warns > 0) {
                hero.Title = "A few things to review"; hero.Col = Theme.Warn; hero.BackColor = Theme.Dark ? Theme.Surface : Theme.WarnTint;
                hero.Sub = warns + " area" + (warns == 1 ? " has" : "s have") + " warnings. Nothing critical was found.";
            } else {
                hero.Title = "Looks healthy"; hero.Col = Theme.Ok; hero.BackColor = Theme.Dark ? Theme.Surface : Theme.OkTint;
                hero.Sub = "None of the " + checks.Count + " health checks found a problem in this scan.";
            }
            hero.Score = score;
            // The "N0" format adds group separators with no decimals, so 12345 events read as
            // "12,345" under a culture that uses commas.
            hero.Info = "Based on " + events.Count.ToString("N0") + " events:  " + scanDescription;
            Button b1 = Ui.Btn("Show problems", true);
            b1.Location = new Point(168, 118); b1.Height = 30; b1.Width = 130;
            b1.Click += delegate {
                List<EvRow> prob = events.Where(x => x.Level == "Critical" || x.Level == "Error").ToList();
                string title = "Critical and error events";
                // If there are no critical or error events, warnings are shown instead, under their
                // own title. The message box appears only when none of the three levels exist.
                if (prob.Count == 0) { prob = events.Where(x => x.Level == "Warning").ToList(); title = "Warning events"; }
                if (prob.Count > 0) ShowEventSet(prob, title);
                else MessageBox.Show(this, "No critical, error or warning events in this scan.", "EventLens");
            };
            Button b2 = Ui.Btn("Open timeline", false); b2.Location = new Point(306, 118); b2.Height = 30; b2.Width = 120;
            b2.Click += delegate { ShowPage(2); };
            Button b3 = Ui.Btn("Export report", false); b3.Location = new Point(434, 118); b3.Height = 30; b3.Width = 120;
            b3.Click += delegate { ExportHtml(); };
            hero.Controls.Add(b1); hero.Controls.Add(b2); hero.Controls.Add(b3);
            dashFlow.Controls.Add(hero);
            // One tile per level, with hover highlight
            FlowLayoutPanel tiles = new FlowLayoutPanel(); tiles.AutoSize = true; tiles.WrapContents = true;
            tiles.Margin = new Padding(0, 0, 0, 4); fullWidth.Add(tiles);
            // The set of tiles is fixed; events whose Level matches none of these five strings are
            // counted in the total but get no tile.
            string[] levels = { "Critical", "Error", "Warning", "Information", "Audit Failure" };
            foreach (string level in levels) {
                // Each tile's click handler captures its own list and level, because a foreach
                // variable is new on every pass of the loop.
                List<EvRow> set = events.Where(e => e.Level == level).ToList();
                StatTile t = new StatTile();
                t.Margin = new Padding(0, 0, 12, 10);
                t.Count = set.Count;
                t.Col = Theme.LevelColor(level);
                // This is safe from division by zero because the empty case returned earlier; for
                // example, 25 warnings out of 200 events give a share of 0.125.
                t.Share = (double)set.Count / events.Count;
                // Most captions just add an "s", so "Error" becomes "Errors" and "Critical"
                // becomes "Criticals"; only Information and Audit Failure get their own wording.
                t.Caption = level == "Information" ? "Information" : level == "Audit Failure" ? "Audit failures" : level + "s";
                t.Click += delegate {
                    // A tile with no events ignores clicks. Critical and Warning open through
                    // ShowEventsLevel, and the other levels open the list already filtered here.
                    if (set.Count == 0) return;
                    if (level == "Critical" || level == "Warning") ShowEventsLevel(level);
                    else ShowEventSet(set, level + " events");
                };
                // Invalidate forces a repaint so the hover state shows at once.
                t.MouseEnter += delegate { t.Hot = true; t.Invalidate(); };
                t.MouseLeave += delegate { t.Hot = false; t.Invalidate(); };
                tiles.Controls.Add(t);
            }
            dashFlow.Controls.Add(tiles);
            // Mini timeline: shows when trouble happened, with no extra clicks
            Card miniTimeline = new Card(); miniTimeline.Height = 210;
            miniTimeline.Margin = new Padding(0, 6, 0, 14); fullWidth.Add(miniTimeline);
            Label tt = Ui.Lbl("Activity", Theme.FH2, Theme.Text); tt.Location = new Point(18, 10); miniTimeline.Controls.Add(tt);
            Label ts = Ui.Lbl("Events over time. Click a bar to open the timeline.", Theme.FSmall, Theme.Muted);
            ts.Location = new Point(100, 15); miniTimeline.Controls.Add(ts);
            // The dashChart field is replaced on every rebuild. Its starting width comes from the
            // card's width at creation, and the four anchors then stretch it with the card.
            dashChart = new TimelineChart();
            dashChart.Compact = true;
            dashChart.Location = new Point(10, 40); dashChart.Size = new Size(miniTimeline.Width - 20, 162);
            dashChart.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dashChart.SetData(BucketMath.Compute(events, 0L));
            dashChart.BucketClicked += delegate { ShowPage(2); };
            miniTimeline.Controls.Add(dashChart);
            dashFlow.Controls.Add(miniTimeline);
            // Hints about data the scan could not see
            if (!isAdmin && scan.Live && !isStatic) {
                dashFlow.Controls.Add(Insight("Not running as administrator",
                    "The Security log (logons, lockouts, account changes) cannot be read without administrator rights. Close EventLens and start it again with 'Run as administrator'.",
                    Theme.Warn, null, null));
            } else if (isAdmin && scan.Live && !isStatic
                && !events.Any(x => x.Log == "Security")
                && !scan.Logs.Contains("Security")) {
                dashFlow.Controls.Add(Insight("The Security log was not included",
                    "Logon activity, lockouts and account changes live in the Security log. Add it in Scan options to see them.",
                    Theme.Info, "Scan options...", delegate { OpenOptions(); }));
            } else if (events.Any(x => x.Log == "Security")
                && !events.Any(x => x.Log == "Security" && (x.Id == 4624 || x.Id == 4625))) {
                dashFlow.Controls.Add(Insight("No logon events found",
                    "The Security log has no logon (4624/4625) events in this time range. Logon auditing may be turned off.",
                    Theme.Warn, "How to enable", delegate { ShowFix("audit_off", "Logon auditing"); }));
            }
            // The computers table appears only when the events come from more than one Computer
            // value.
            List<IGrouping<string, EvRow>> byPc = events.GroupBy(x => x.Computer).ToList();
            if (byPc.Count > 1) {
                dashFlow.Controls.Add(MakeComputersCard(byPc.Select(g =>
                    new KeyValuePair<string, List<EvRow>>(g.Key, g.ToList())).ToList()));
            }
            // Health checks
            Label htitle = Ui.Lbl("Health checks", Theme.FH2, Theme.Text);
            htitle.Margin = new Padding(0, 6, 0, 0); dashFlow.Controls.Add(htitle);
            Label hsub = Ui.Lbl("Each card answers one question about this PC. 'View events' shows the evidence; 'How to fix' gives step-by-step help.", Theme.F, Theme.Muted);
            hsub.Margin = new Padding(0, 2, 0, 10); dashFlow.Controls.Add(hsub);
            // Any status other than "OK" counts as a problem card; MakeHealthCard colours every
            // non-Critical status as a warning.
            List<HealthResult> bad = checks.Where(r => r.Status != "OK").ToList();
            List<HealthResult> good = checks.Where(r => r.Status == "OK").ToList();
            if (bad.Count > 0) {
                // The wrapping flow panel lets the fixed-width health cards sit side by side when
                // the dashboard is wide enough.
                FlowLayoutPanel cardFlow = new FlowLayoutPanel(); cardFlow.AutoSize = true; cardFlow.WrapContents = true;
                cardFlow.Margin = new Padding(0, 0, 0, 6); fullWidth.Add(cardFlow);
                foreach (HealthResult r in bad) cardFlow.Controls.Add(MakeHealthCard(r));
                dashFlow.Controls.Add(cardFlow);
            }
            if (good.Count > 0) dashFlow.Controls.Add(MakePassedCard(good));
            Label ftitle = Ui.Lbl("Most frequent problems", Theme.FH2, Theme.Text);
            ftitle.Margin = new Padding(0, 10, 0, 0); dashFlow.Controls.Add(ftitle);
            Label fsub = Ui.Lbl("Critical, error and warning events grouped by type. Double-click a row to see those events.", Theme.F, Theme.Muted);
            fsub.Margin = new Padding(0, 2, 0, 10); dashFlow.Controls.Add(fsub);
            dashFlow.Controls.Add(MakeTopProblems());
            FitFullWidth();
            dashFlow.ResumeLayout();
        }
        /// <summary>
        /// Builds one card for a failed or warning check. Red is used only for "Critical", and
        /// every other status gets the warning colour, the "!" glyph and the matching pill.
        /// </summary>
        private Control MakeHealthCard(HealthResult r) {
            Color sev = r.Status == "Critical" ? Theme.Err : Theme.Warn;
            Color tint = r.Status == "Critical" ? Theme.ErrTint : Theme.WarnTint;
            Card c = new Card(); c.Size = new Size(440, 146);
            c.Margin = new Padding(0, 0, 14, 14); c.Stripe = sev;
            IconDot ic = new IconDot(); ic.Glyph = r.Status == "Critical" ? "✕" : "!";
            ic.Fore = sev; ic.Back = tint; ic.Location = new Point(18, 12); c.Controls.Add(ic);
            Label t = Ui.Lbl(r.Check.Name, Theme.FH2, Theme.Text); t.Location = new Point(62, 10); c.Controls.Add(t);
            StatusPill pill = new StatusPill();
            pill.Label = r.Status; pill.Fore = sev; pill.Back = tint;
            // The pill is placed using the card's 440-pixel width set above, and the right anchor
            // keeps it in the top-right corner if the card is resized.
            pill.Size = new Size(70, 22); pill.Location = new Point(c.Width - 86, 14);
            pill.Anchor = AnchorStyles.Top | AnchorStyles.Right; c.Controls.Add(pill);
            Label q = Ui.Lbl(r.Check.Question, Theme.FSmall, Theme.Muted); q.Location = new Point(63, 34); c.Controls.Add(q);
            Label head = Ui.Lbl(r.Headline, Theme.FB, Theme.Text);
            head.AutoSize = false; head.Location = new Point(19, 58); head.Size = new Size(c.Width - 36, 20); c.Controls.Add(head);
            Label body = Ui.Lbl(r.Check.ProblemText, Theme.FSmall, Theme.Muted);
            body.AutoSize = false; body.Location = new Point(19, 80); body.Size = new Size(c.Width - 36, 30); c.Controls.Add(body);
            Button b1 = Ui.Btn("View events", false); b1.Height = 28; b1.Width = 104; b1.Location = new Point(18, 112);
            b1.Font = Theme.FSmallB;
            b1.Click += delegate { ShowEventSet(r.Events, r.Check.Name); }; c.Controls.Add(b1);
            // The fix button is added only when the check has a fix key and Kb.Guide returns a
            // guide for it, so checks without a guide show only "View events".
            if (r.Check.FixKey != null && Kb.Guide(r.Check.FixKey) != null) {
                Button b2 = Ui.Btn("How to fix", true); b2.Height = 28; b2.Width = 104; b2.Location = new Point(130, 112);
                b2.Font = Theme.FSmallB;
                // The fix view's title includes the result's event count, for example "Name - 12
                // events".
                b2.Click += delegate { ShowFix(r.Check.FixKey, r.Check.Name + " - " + r.Count + " events"); }; c.Controls.Add(b2);
            }
            c.Height = 152;
            return c;
        }
        /// <summary>
        /// Builds a green card listing passed checks as chips that wrap. The card's height follows
        /// the number of chip rows that fit its current width.
        /// </summary>
        private Control MakePassedCard(List<HealthResult> good) {
            Card c = new Card(); c.Stripe = Theme.Ok;
            c.Margin = new Padding(0, 0, 0, 10); fullWidth.Add(c);
            Label t = Ui.Lbl("Passed checks (" + good.Count + ")", Theme.FB, Theme.Ok);
            t.Location = new Point(20, 12); c.Controls.Add(t);
            FlowLayoutPanel fp = new FlowLayoutPanel();
            fp.Location = new Point(18, 40); fp.WrapContents = true;
            fp.FlowDirection = FlowDirection.LeftToRight;
            fp.BackColor = Color.Transparent;
            fp.Width = 700; fp.Height = 34;
            foreach (HealthResult r in good) fp.Controls.Add(new ChipLabel(r.Check.Name, Theme.Ok, Theme.OkTint));
            c.Controls.Add(fp);
            // The chip panel is the card width minus 36, with a floor of 300. Its height is the
            // preferred height at that width, with a floor of 34, and the card is set to 52 plus
            // that height.
            Action relayout = delegate {
                int w = Math.Max(300, c.Width - 36);
                fp.Width = w;
                int h = fp.GetPreferredSize(new Size(w, 0)).Height;
                fp.Height = Math.Max(34, h);
                int need = 52 + fp.Height;
                // Setting Height raises Resize, which runs this delegate again; the inequality
                // check ends that loop once the height is stable.
                if (c.Height != need) c.Height = need;
            };
            c.Resize += delegate { relayout(); };
            // A starting height is set before the first relayout; relayout then replaces it with
            // the computed value.
            c.Height = 90;
            relayout();
            return c;
        }
        /// <summary>
        /// Builds a table with one row per computer, each row scored by running the health checks
        /// on that computer's events alone.
        /// </summary>
        private Control MakeComputersCard(List<KeyValuePair<string, List<EvRow>>> groups) {
            Card c = new Card(); c.Padding = new Padding(1);
            c.Margin = new Padding(0, 0, 0, 14); fullWidth.Add(c);
            BufferedGrid g = Ui.Grid();
            g.Columns.Add("PC", "Computer"); g.Columns.Add("Events", "Events");
            g.Columns.Add("Crit", "Critical"); g.Columns.Add("Err", "Errors");
            g.Columns.Add("Warn", "Warnings"); g.Columns.Add("Score", "Health score");
            g.Columns["PC"].Width = 220; g.Columns["Events"].Width = 90;
            g.Columns["Crit"].Width = 90; g.Columns["Err"].Width = 90; g.Columns["Warn"].Width = 100;
            g.Columns["Score"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Rows are sorted by ascending score, so the least healthy computer comes first, as
            // the subtitle says.
            var order = groups.Select(pg => new { Group = pg, Score = Health.Score(Health.Evaluate(pg.Value)) })
                .OrderBy(kp => kp.Score).ToList();
            foreach (var entry in order) {
                KeyValuePair<string, List<EvRow>> pr = entry.Group;
                int sc = entry.Score;
                int i = g.Rows.Add(pr.Key, pr.Value.Count,
                    pr.Value.Count(r => r.Level == "Critical"),
                    pr.Value.Count(r => r.Level == "Error"),
                    pr.Value.Count(r => r.Level == "Warning"),
                    sc >= 80 ? "Healthy  " + sc : sc >= 50 ? "Review  " + sc : "Needs attention  " + sc);
                // The row keeps its computer's name and event list so the double-click handler can
                // open exactly those events.
                g.Rows[i].Tag = pr;
            }
            g.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) {
                // Only data cells of the sixth column (the health score) are custom-painted;
                // header cells and other columns use the default painting.
                if (e.RowIndex < 0 || e.ColumnIndex != 5) return;
                e.PaintBackground(e.CellBounds, true);
                string val = Convert.ToString(e.Value);
                // The pill colour comes from the text's prefix, so it must match the wording
                // produced when the rows were added.
                Color f = val.StartsWith("Healthy") ? Theme.Ok : val.StartsWith("Review") ? Theme.Warn : Theme.Err;
                Color bck = val.StartsWith("Healthy") ? Theme.OkTint : val.StartsWith("Review") ? Theme.WarnTint : Theme.ErrTint;
                Ui.PaintPill(e.Graphics, e.CellBounds, val, f, bck);
                // Marking the event handled stops the grid from drawing its default text over the
                // pill.
                e.Handled = true;
            };
            g.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) {
                // Double-clicks on the header row give a negative index and are ignored.
                if (e.RowIndex < 0) return;
                KeyValuePair<string, List<EvRow>> pr = (KeyValuePair<string, List<EvRow>>)g.Rows[e.RowIndex].Tag;
                ShowEventSet(pr.Value, "Events from " + pr.Key);
            };
            // This allows a 36-pixel header, 32 pixels per row and 2 pixels extra, showing at most
            // 10 rows. For example, 3 computers give 36+96+2 = 134, and 15 computers are capped at
            // 36+320+2 = 358.
            g.Height = 36 + 32 * Math.Min(groups.Count, 10) + 2;
            c.Height = g.Height + 74;
            Label t = Ui.Lbl("Computers", Theme.FB, Theme.Text); t.Location = new Point(18, 10); c.Controls.Add(t);
            Label sub = Ui.Lbl("Worst first. Double-click a row to see that computer's events.", Theme.FSmall, Theme.Muted);
            sub.Location = new Point(19, 32); c.Controls.Add(sub);
            Panel gridHost = new Panel(); gridHost.Dock = DockStyle.Fill;
            // The 56-pixel top padding pushes the docked grid below the title and subtitle labels
            // placed on the card.
            gridHost.Padding = new Padding(0, 56, 0, 0);
            gridHost.Controls.Add(g); c.Controls.Add(gridHost);
            return c;
        }
    }
}
