/*
 * Fills the detail panel for a selected event and builds and refreshes the Timeline tab.
 * FillOverview writes headed sections into rtOver, with extra decoding for Security logon events
 * 4624 and 4625. FillFields and FillRelated fill gridFields and gridRel. BuildTimeline creates the
 * timeline controls and stores them in fields, which must exist before UpdateTimeline and
 * OnBucketClicked can do anything. UpdateTimeline splits the shared events list into bars aligned
 * to local-time boundaries and stores the base and size in chart.Tag. A bar click reaches
 * OnBucketClicked, which fills bucketEvents and the drill-down grid, and the "Open all in Events"
 * button passes that list to ShowEventSet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace EventLens
{
    partial class MainForm : Form
    {
        // ---------------- Detail panel ----------------
        void FillOverview(EvRow ev, KbEntry kb, List<KeyValuePair<string, string>> data)
        {
            // Sections are appended in call order, so the order of Head calls here is the order
            // the user reads.
            Head("WHAT THIS MEANS");
            // A known entry supplies a title and tip; otherwise a generic four-step reading guide
            // is built from the event's own level and source.
            if (kb != null)
            {
                BodyB(kb.Title);
                Body(kb.Tip);
            }
            else
            {
                BodyB("No built-in explanation for this event yet.");
                Body("How to read an unknown event:");
                Body("  1. Look at the Level: " + LevelMeaning(ev.Level));
                Body("  2. The Source ('" + ev.Source + "') tells you which program or Windows component wrote it.");
                Body("  3. Read the message below, then try 'Search web' or 'Ask AI' with the Event ID and source.");
                Body("  4. Open the Related tab to see what else happened around the same time.");
            }

            // Audit-specific decoding
            if (ev.Log == "Security")
            {
                // Only logon success (4624) and failure (4625) are decoded; other Security events
                // skip straight to the severity section.
                if (ev.Id == 4624 || ev.Id == 4625)
                {
                    Head("LOGON DETAILS");
                    string lt = GetField(data, "LogonType");
                    if (lt != null)
                    {
                        string m;
                        // Logon type codes missing from Kb.LogonTypes are shown as "Other" rather
                        // than being dropped.
                        if (!Kb.LogonTypes.TryGetValue(lt, out m)) m = "Other";
                        Body("Logon type " + lt + ": " + m);
                    }
                    if (ev.Id == 4625)
                    {
                        // SubStatus is tried before Status, and the loop stops at the first code
                        // found in Kb.FailStatus, so a known SubStatus wins. Values are lowercased
                        // before lookup, so the table keys must be lowercase to match.
                        foreach (string key in new string[] { "SubStatus", "Status" })
                        {
                            string v = GetField(data, key);
                            if (v != null)
                            {
                                string why;
                                if (Kb.FailStatus.TryGetValue(v.ToLowerInvariant(), out why))
                                {
                                    // Written directly to rtOver in the error colour instead of
                                    // through Body, so the failure reason stands out.
                                    Ui.Rt(rtOver, "Why it failed: " + why + "\r\n", Theme.FB, Theme.Err);
                                    break;
                                }
                            }
                        }
                    }
                    string user = GetField(data, "TargetUserName"), dom = GetField(data, "TargetDomainName");
                    // The domain is prefixed only when present; for example dom "CORP" and user
                    // "bob" give "Account: CORP\bob", and a missing domain gives just "bob".
                    if (user != null) Body("Account: " + (dom != null ? dom + "\\" : "") + user);
                    string ip = GetField(data, "IpAddress");
                    if (ip != null) Body("From address: " + ip + (ip == "::1" || ip == "127.0.0.1" ? "  (this same machine)" : ""));
                    string ws = GetField(data, "WorkstationName");
                    if (ws != null) Body("From computer: " + ws);
                }
            }

            Head("HOW SERIOUS IS IT?");
            Body(LevelMeaning(ev.Level));
            if (kb != null)
            {
                // Tags other than Noise, Security or Problem add no extra sentence here.
                if (kb.Tag == "Noise") Body("This is a known noisy event. It is usually safe to ignore unless you are troubleshooting this exact area.");
                else if (kb.Tag == "Security") Body("Security-relevant: confirm the action was expected and done by someone you know.");
                else if (kb.Tag == "Problem") Body("Treated as a real problem. One occurrence may be a blip; repeated ones need attention.");
            }
            // Only a count above one is reported.
            int same = SameCount(ev);
            if (same > 1) Body("It occurred " + same + " times in this scan (see the Related tab).");

            Head("WHAT TO DO NEXT");
            // The fix hint needs both a FixKey and a guide that Kb.Guide actually returns; a
            // FixKey without a guide falls through to the Noise, Info and default branches.
            if (kb != null && kb.FixKey != null && Kb.Guide(kb.FixKey) != null)
                Body("Click 'How to fix' above for step-by-step instructions and copy-paste commands.");
            else if (kb != null && kb.Tag == "Noise")
                Body("Nothing. If it floods the list, right-click the row and choose 'Hide this Event ID'.");
            else if (kb != null && kb.Tag == "Info")
                Body("Nothing, this is informational. Useful as a timeline marker.");
            else
                Body("Read the message below, check the Related tab for surrounding events, and use 'Ask AI' or 'Search web' if it is unfamiliar.");

            Head("MESSAGE");
            Body(ev.Message);
            // Resets the caret and scroll to the top after all text has been appended.
            rtOver.SelectionStart = 0;
            rtOver.ScrollToCaret();
        }

        /// <summary>
        /// Any level not listed, including null, falls to the default and reads as Information.
        /// </summary>
        static string LevelMeaning(string level)
        {
            switch (level)
            {
                case "Critical": return "Critical - something failed badly (for example a crash). Investigate promptly.";
                case "Error": return "Error - a problem occurred. A single one is often harmless; repeated errors need investigation.";
                case "Warning": return "Warning - something might become a problem later. Review if it keeps happening.";
                case "Audit Failure": return "Audit failure - an action was denied or failed (for example a wrong password).";
                case "Audit Success": return "Audit success - a permitted action was recorded. Normal activity.";
                default: return "Information - normal activity. Nothing is wrong.";
            }
        }

        void FillFields(List<KeyValuePair<string, string>> data)
        {
            // An empty field list gets one explanatory row instead of a blank grid.
            if (data.Count == 0)
            {
                gridFields.Rows.Add("(none)", "", "This event has no structured fields. All details are in the message text.");
                return;
            }
            foreach (var kv in data)
            {
                // Generic help comes from Kb.FieldHelp. For Status, SubStatus and LogonType, a
                // known value replaces it with a value-specific meaning.
                string help = Kb.FieldHelp(kv.Key);
                if (kv.Key == "Status" || kv.Key == "SubStatus")
                {
                    string s; if (Kb.FailStatus.TryGetValue(kv.Value.ToLowerInvariant(), out s)) help = s;
                }
                if (kv.Key == "LogonType")
                {
                    string s; if (Kb.LogonTypes.TryGetValue(kv.Value, out s)) help = s;
                }
                // Values over 300 characters are cut to 300 plus "..."; shorter ones pass through
                // unchanged.
                string val = kv.Value.Length > 300 ? kv.Value.Substring(0, 300) + "..." : kv.Value;
                gridFields.Rows.Add(kv.Key, val, help);
            }
        }

        void FillRelated(EvRow ev)
        {
            TypeStat st;
            // Missing stats are treated as a single occurrence at this event's time, which leads
            // to the "only event" sentence.
            if (!typeStats.TryGetValue(TypeKey(ev), out st)) { st = new TypeStat { Count = 1, First = ev.Time, Last = ev.Time }; }
            var sb = new StringBuilder();
            if (st.Count <= 1)
            {
                sb.Append("This is the only event of this type (ID " + ev.Id + ") in the scan.");
            }
            else
            {
                double hrs = (st.Last - st.First).TotalHours;
                // The rate is the span divided by the count. Below one hour per event it is shown
                // in whole minutes, at least 1; otherwise in hours to one decimal. For example, 10
                // events over 5 h gives 0.5 h, so "30 minutes", and 4 events over 10 h gives "2.5
                // hours". A zero span omits the rate.
                string rate = hrs > 0 ? "  About once every " + (hrs / st.Count < 1 ? Math.Max(1, (int)(hrs * 60 / st.Count)) + " minutes" : Math.Round(hrs / st.Count, 1) + " hours") + "." : "";
                sb.Append("Same event type (ID " + ev.Id + ", " + ev.Source + "): " + st.Count + " times between " + st.First.ToString("MMM d HH:mm") + " and " + st.Last.ToString("MMM d HH:mm") + "." + rate);
            }
            sb.Append("\r\nBelow: everything within 5 minutes of this event. Double-click a row to jump to it.");
            lblRelInfo.Text = sb.ToString();

            // The lower bound is clamped so that subtracting five minutes from a time near
            // DateTime.MinValue cannot go out of range and throw.
            DateTime lo = ev.Time > DateTime.MinValue.AddMinutes(5) ? ev.Time.AddMinutes(-5) : DateTime.MinValue, hi = ev.Time.AddMinutes(5);
            // The selected event is excluded by Idx. The 60 events closest in absolute time are
            // kept, then shown newest first.
            var near = events.Where(e => e.Idx != ev.Idx && e.Time >= lo && e.Time <= hi)
                             .OrderBy(e => Math.Abs((e.Time - ev.Time).TotalSeconds)).Take(60).OrderByDescending(e => e.Time).ToList();
            foreach (var n in near)
            {
                // The Tag carries the EvRow so a double-click can jump to that event.
                int r = gridRel.Rows.Add(n.Time.ToString("HH:mm:ss"), n.Level, n.Id, n.Source, n.Summary); gridRel.Rows[r].Tag = n;
            }
            // This placeholder row has no Tag.
            if (near.Count == 0) gridRel.Rows.Add("", "", "", "", "No other events within 5 minutes.");
        }

        // ---------------- Timeline tab ----------------
        void BuildTimeline(Panel host)
        {
            // Docked controls are laid out in reverse of the order they are added. The Fill panel
            // is added first and gets the leftover height, and each later Top-docked control
            // stacks above the ones before it.
            Panel root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 16) };
            host.Controls.Add(root);

            // Lower part: drill-down table (it docks first so it sits lower and gets the height)
            Panel lower = new Panel { Dock = DockStyle.Fill };
            root.Controls.Add(lower);
            Card tableCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(1) };
            lower.Controls.Add(tableCard);
            // gridBucket is a field; UpdateTimeline clears it and OnBucketClicked fills it.
            gridBucket = Ui.Grid();
            gridBucket.Columns.Add("Time", "Time"); gridBucket.Columns.Add("Level", "Severity"); gridBucket.Columns.Add("Id", "ID");
            gridBucket.Columns.Add("Src", "Source"); gridBucket.Columns.Add("Meaning", "What it means"); gridBucket.Columns.Add("Sum", "Message");
            gridBucket.Columns["Time"].Width = 80; gridBucket.Columns["Level"].Width = 112; gridBucket.Columns["Id"].Width = 62; gridBucket.Columns["Src"].Width = 190; gridBucket.Columns["Meaning"].Width = 240;
            gridBucket.Columns["Sum"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Only data cells in column 1 (Severity) are custom painted, as a coloured pill. An
            // empty value gets just the background, and headers and other columns use default
            // painting.
            gridBucket.CellPainting += delegate(object s, DataGridViewCellPaintingEventArgs e) { if (e.RowIndex < 0 || e.ColumnIndex != 1) return; e.PaintBackground(e.CellBounds, true); string v = Convert.ToString(e.Value); if (v.Length > 0) Ui.PaintPill(e.Graphics, e.CellBounds, v, Theme.LevelColor(v), Theme.LevelTint(v)); e.Handled = true; };
            // Rows without an EvRow Tag, and header clicks, are ignored.
            gridBucket.CellDoubleClick += (s, e) => { if (e.RowIndex < 0) return; var ev = gridBucket.Rows[e.RowIndex].Tag as EvRow; if (ev != null) SelectEvent(ev); };
            tableCard.Controls.Add(gridBucket);

            // Header above table
            Panel headRow = new Panel { Dock = DockStyle.Top, Height = 40 };
            lower.Controls.Add(headRow);
            lblBucketHead = Ui.Lbl("Click a bar in the chart to see what happened in that period.", Theme.FH2, Theme.Text);
            lblBucketHead.Location = new Point(0, 8);
            headRow.Controls.Add(lblBucketHead);
            btnBucketOpen = Ui.Btn("Open all in Events", false);
            btnBucketOpen.Height = 28; btnBucketOpen.Width = 150;
            btnBucketOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBucketOpen.Visible = false;
            // The button is right-aligned by hand, and again on each resize, because headRow's
            // width here may not be its final docked width.
            btnBucketOpen.Location = new Point(headRow.Width - btnBucketOpen.Width, 5);
            headRow.Controls.Add(btnBucketOpen);
            headRow.Resize += delegate { btnBucketOpen.Left = headRow.Width - btnBucketOpen.Width; };
            // Opens the clicked bar's events with the heading text as the title; does nothing if
            // no bar has been clicked yet.
            btnBucketOpen.Click += delegate { if (bucketEvents.Count > 0) ShowEventSet(bucketEvents, lblBucketHead.Text); };

            // Insight sentence
            lblInsight = Ui.Lbl("", Theme.F, Theme.Text);
            lblInsight.AutoSize = false; lblInsight.Dock = DockStyle.Top; lblInsight.Height = 44;
            lblInsight.Padding = new Padding(2, 8, 0, 0);
            root.Controls.Add(lblInsight);

            // Chart card
            Card chartCard = new Card { Dock = DockStyle.Top, Height = 290, Padding = new Padding(8) };
            chart = new TimelineChart(); chart.Dock = DockStyle.Fill;
            // The chart reports a clicked bar by its index in chart.Buckets.
            chart.BucketClicked += OnBucketClicked;
            chartCard.Controls.Add(chart);
            root.Controls.Add(chartCard);

            // Title + bucket size selector
            Panel titleRow = new Panel { Dock = DockStyle.Top, Height = 62 };
            root.Controls.Add(titleRow);
            Label title = Ui.Lbl("Timeline", Theme.FH1, Theme.Text); title.Location = new Point(0, 4);
            titleRow.Controls.Add(title);
            Label hint = Ui.Lbl("When did things happen? Spikes often point straight at the cause of an outage.", Theme.F, Theme.Muted);
            hint.Location = new Point(110, 16);
            titleRow.Controls.Add(hint);
            // RightToLeft flow puts the first-added control at the far right. The row therefore
            // reads left to right as Critical, Error, Warning, Info, "Bar size:", then the combo.
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 560, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
            cmbBucket = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(8, 3, 0, 0) };
            cmbBucket.Items.AddRange(BucketNames); cmbBucket.SelectedIndex = 0;
            // Changing the bar size rebuilds all buckets and clears any drill-down.
            cmbBucket.SelectedIndexChanged += (s, e) => UpdateTimeline();
            bar.Controls.Add(cmbBucket);
            Label lb = Ui.Lbl("Bar size:", Theme.FSmall, Theme.Muted); lb.Margin = new Padding(0, 7, 0, 0);
            bar.Controls.Add(lb);
            // Legend goes left of the right-aligned controls
            string[] legendNames = { "Info", "Warning", "Error", "Critical" };
            Color[] legendColors = { Color.FromArgb(147, 187, 252), Color.FromArgb(245, 177, 66), Color.FromArgb(239, 98, 98), Theme.Crit };
            for (int i = 0; i < 4; i++)
            {
                Label dot = Ui.Lbl("■ " + legendNames[i], Theme.FSmallB, legendColors[i]);
                dot.Margin = new Padding(0, 7, 12, 0);
                bar.Controls.Add(dot);
            }
            titleRow.Controls.Add(bar);
        }

        void UpdateTimeline()
        {
            // Does nothing until BuildTimeline has created the chart.
            if (chart == null) return;
            // Drill-down state is reset first so the grid and button never refer to bars from an
            // earlier layout.
            bucketEvents = new List<EvRow>();
            gridBucket.Rows.Clear();
            btnBucketOpen.Visible = false;
            lblBucketHead.Text = "Click a bar in the chart to see what happened in that period.";

            if (events.Count == 0) { chart.SetData(new List<Bucket>()); lblInsight.Text = "No events to chart."; return; }
            // A time equal to DateTime.MinValue counts as "no timestamp", so those events are left
            // out of the chart.
            var timed = events.Where(e => e.Time != DateTime.MinValue).ToList();
            if (timed.Count == 0) { chart.SetData(new List<Bucket>()); lblInsight.Text = "No events with a timestamp to chart."; return; }

            DateTime min = timed.Min(e => e.Time), max = timed.Max(e => e.Time);
            // The span is floored at 0.01 h so a scan whose events share one timestamp still has a
            // positive span.
            double spanH = Math.Max(0.01, (max - min).TotalHours);
            long size = BucketTicks[cmbBucket.SelectedIndex];
            // A size of 0 means automatic. Spans up to 2 h use BucketTicks[1], up to 12 h use [2],
            // up to 48 h use [3], up to 240 h use [4], and longer spans use [5]; a 30 h span picks
            // [3]. The loop after this then doubles the size until the span divided by it is at
            // most 300, keeping the bar count near 300 or fewer.
            if (size == 0) size = spanH <= 2 ? BucketTicks[1] : spanH <= 12 ? BucketTicks[2] : spanH <= 48 ? BucketTicks[3] : spanH <= 240 ? BucketTicks[4] : BucketTicks[5];
            while ((max.Ticks - min.Ticks) / size > 300) size *= 2;

            long offset = TimeZoneInfo.Local.GetUtcOffset(min).Ticks;
            // The base is min rounded down to a multiple of size on the local clock and expressed
            // in UTC ticks: add the offset, floor, then subtract it again. For example, with
            // one-hour bars, offset +2 h and min 13:40 local (11:40 UTC), the local value floors
            // to 13:00, giving a base of 11:00 UTC.
            long baseLocal = (min.ToUniversalTime().Ticks + offset) / size * size - offset;
            // The +1 makes the last bucket include max itself.
            int n = (int)((max.ToUniversalTime().Ticks - baseLocal) / size) + 1;
            var list = new List<Bucket>();
            for (int i = 0; i < n; i++)
            {
                // Bounds are built as UTC ticks and converted back to local time, which is the
                // time OnBucketClicked compares event times against.
                list.Add(new Bucket { From = new DateTime(baseLocal + i * size, DateTimeKind.Utc).ToLocalTime(), To = new DateTime(baseLocal + (i + 1) * size, DateTimeKind.Utc).ToLocalTime() });
            }
            foreach (var ev in timed)
            {
                long diff = ev.Time.ToUniversalTime().Ticks - baseLocal;
                if (diff < 0) continue;
                // The two range checks keep the bucket index inside the list.
                int bi = (int)(diff / size);
                if (bi >= n) continue;
                var b = list[bi];
                // Audit Failure counts as an error. Any level other than Critical, Error, Audit
                // Failure or Warning counts as info.
                if (ev.Level == "Critical") b.Critical++;
                else if (ev.Level == "Error" || ev.Level == "Audit Failure") b.Error++;
                else if (ev.Level == "Warning") b.Warning++;
                else b.Info++;
            }
            chart.SetData(list);
            // Storing base and size in Tag also marks the chart as populated; OnBucketClicked
            // ignores clicks while Tag is null.
            chart.Tag = new object[] { baseLocal, size };

            // The list is non-empty here because n is at least 1. OrderByDescending is stable, so
            // ties go to the earliest bar.
            var busy = list.OrderByDescending(b => b.Total).First();
            // Criticals weigh three times an error: a bar with 1 critical (score 3) beats one with
            // 2 errors (score 2).
            var worst = list.OrderByDescending(b => b.Critical * 3 + b.Error).First();
            string ins = "Busiest period: " + SpanText(busy, "MMM d HH:mm") + " with " + busy.Total.ToString("N0") + " events.";
            if (worst.Critical + worst.Error > 0) ins += "   Most errors: " + worst.From.ToString("MMM d HH:mm") + " (" + worst.Critical + " critical, " + worst.Error + " errors).";
            else ins += "   No errors in this period.";
            lblInsight.Text = ins + "  Click any bar to drill down.";
        }

        static string SpanText(Bucket b, string fmt)
        {
            // Subtracting one tick lets a bar ending exactly at midnight count as the same day. A
            // 23:00 bar then shows only "00:00" as its end instead of a full date.
            DateTime end = b.To.AddTicks(-1);
            return b.From.ToString(fmt) + " - " + (end.Date == b.From.Date ? b.To.ToString("HH:mm") : b.To.ToString(fmt));
        }

        void OnBucketClicked(int i)
        {
            object[] data = chart.Tag as object[];
            // Ignores clicks before the chart has data and any index outside the current buckets.
            if (data == null || i < 0 || i >= chart.Buckets.Count) return;
            Bucket b = chart.Buckets[i];
            // The half-open range [From, To) puts an event on a boundary into exactly one bar.
            bucketEvents = events.Where(e => e.Time >= b.From && e.Time < b.To).OrderByDescending(e => e.Time).ToList();
            lblBucketHead.Text = SpanText(b, "MMM d, HH:mm") + "   (" + bucketEvents.Count.ToString("N0") + " events)";

            // Layout is suspended while up to 500 rows are added, then resumed once.
            gridBucket.SuspendLayout();
            gridBucket.Rows.Clear();
            // The grid shows at most 500 rows, ranked Critical 4, Error or Audit Failure 3,
            // Warning 2, anything else 1, then newest first. bucketEvents and the header count
            // still cover every event in the bar.
            foreach (var ev in bucketEvents.OrderByDescending(x => x.Level == "Critical" ? 4 : x.Level == "Error" || x.Level == "Audit Failure" ? 3 : x.Level == "Warning" ? 2 : 1).ThenByDescending(x => x.Time).Take(500))
            {
                KbEntry kb = Kb.Lookup(ev.Log, ev.Source, ev.Id);
                // The "What it means" column uses the Kb title when a lookup succeeds, otherwise
                // it is left blank.
                int r = gridBucket.Rows.Add(ev.Time.ToString("HH:mm:ss"), ev.Level, ev.Id, ev.Source, kb != null ? kb.Title : "", ev.Summary);
                gridBucket.Rows[r].Tag = ev;
            }
            gridBucket.ResumeLayout();
            btnBucketOpen.Visible = bucketEvents.Count > 0;
            // Re-aligned because the parent may have been resized while the button was hidden.
            btnBucketOpen.Left = btnBucketOpen.Parent.Width - btnBucketOpen.Width;
        }
    }
}
