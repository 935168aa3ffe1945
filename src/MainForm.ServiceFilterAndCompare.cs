/*
 * Drives two pages of the main form: the service-role log view and the before/after comparison.
 * ApplySvcFilter queries dtSvc for the selected role and search text, then updates the tile
 * counts, the top-problem line, the grid's row filter, the audit banner and the empty-state card.
 * It finishes by calling ShowSvcDetail, which maps the selected grid row back to its SvcRow
 * through the Idx column. BuildCompare creates dtCmp, its grid and the pivot controls, whose
 * events call UpdateCompare; SetPivotMid and SetPivotRestart go through SetPivot. SetPivot raises
 * cmpBusy while it writes the picker, so the ValueChanged handler does not run. UpdateCompare
 * counts events per computer/log/source/ID on each side of the pivot and labels each group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EventLens
{
    internal partial class MainForm : Form
    {
        void ApplySvcFilter()
        {
            // Returns silently if called before the page's controls are built; svcTiles[3] must
            // also be set.
            if (viewSvc == null || chkSvcProblems == null || txtSvcSearch == null || lblSvcTop == null || svcTiles[3] == null || svcRoleSearch == null) return;
            // The page is empty either when no data has been loaded or when loaded data has no
            // role in svcVisible.
            bool nothing = svcData == null || svcVisible.Count == 0;
            svcTabs.Visible = svcTabGap.Visible = svcTilesPanel.Visible = svcFilterBar.Visible = !nothing;
            if (nothing)
            {
                svcGridCard.Visible = false;
                svcDetailCard.Visible = false;
                svcAuditCard.Visible = false;
                svcAuditGap.Visible = false;
                svcEmptyCard.Visible = true;
                lblSvcTop.Text = "";
                // The "how" link appears only before any load; after a load with no roles, the
                // role-search hint replaces it.
                svcEmptyHow.Visible = svcData == null;
                svcRoleSearch.Visible = svcData != null;
                if (svcData == null)
                {
                    svcEmptyTitle.Text = "Service logs not loaded yet";
                    svcEmptyBody.Text = "Click Reload to check which server roles are installed on the computers in your scan and read their logs.";
                    return;
                }
                svcEmptyTitle.Text = "No server roles found on " + svcData.Description;
                svcEmptyBody.Text = "A tab appears here only for a role that is installed, such as DHCP, DNS, Active Directory, IIS, Hyper-V, Print server, file shares or NPS. None was found on the scanned computer(s).\r\n\r\nTo look for related events anyway (for example DHCP or DNS client problems on this PC), use the Events page search with role:<name> (role:dhcp, role:dns, role:iis ...). To read a server's role logs, add that server in Scan options.";
                return;
            }
            // Undo what the empty branch above hid, since the same controls are reused on every
            // call.
            svcEmptyHow.Visible = true;
            svcRoleSearch.Visible = false;

            // SvcTileCount can be smaller than svcTiles.Length, so later loops stop at tileCount
            // rather than at the array length.
            string svc = SvcRole.Key;
            int tileCount = SvcTileCount;
            List<string> where = new List<string>();
            where.Add("Service = '" + svc + "'");
            // This role-and-search list is copied for the grid filter below, so tile counts ignore
            // the selected tile and the problems-only box.
            string search = txtSvcSearch.Text.Trim();
            if (search.Length > 0)
            {
                // The escaped text goes inside '%...%', so it matches anywhere in any of the five
                // columns, such as "srv" inside "fileserver01".
                string like = EscLike(search);
                where.Add("(Action LIKE '%" + like + "%' OR Who LIKE '%" + like + "%' OR Address LIKE '%" + like + "%' OR Detail LIKE '%" + like + "%' OR Computer LIKE '%" + like + "%')");
            }
            DataRow[] rows;
            // If the expression cannot be parsed, the rows list is empty and every tile shows
            // zero.
            try { rows = dtSvc.Select(string.Join(" AND ", where.ToArray())); }
            catch { rows = new DataRow[0]; }

            // tile counts and the most common problem / most affected name
            string[] tiles = SvcRole.Tiles;
            Color[] tileCols = SvcTileColors();
            int[] counts = new int[svcTiles.Length];
            Dictionary<string, int> byWho = new Dictionary<string, int>();
            Dictionary<string, int> byAction = new Dictionary<string, int>();
            foreach (DataRow r in rows)
            {
                // The tag for tile i sits at the odd index i*2+1 of SvcRole.Tiles. A row whose tag
                // matches several tiles counts toward each of them.
                string tag = r["Tag"] as string ?? "";
                for (int i = 0; i < tileCount; i++)
                    if (TagMatches(tiles[i * 2 + 1], tag)) counts[i]++;
                string result = r["Result"] as string ?? "";
                // Only Problem and Denied feed the top-problem line. Warning rows still pass the
                // problems-only grid filter below.
                if (result == "Problem" || result == "Denied")
                {
                    string who = r["Who"] as string ?? "";
                    if (who.Length > 0) byWho[who] = (byWho.ContainsKey(who) ? byWho[who] : 0) + 1;
                    string action = r["Action"] as string ?? "";
                    if (action.Length > 0) byAction[action] = (byAction.ContainsKey(action) ? byAction[action] : 0) + 1;
                }
            }
            // The floor of 1 avoids dividing by zero when no rows match, giving every share 0.
            // With 3 of 12 rows, the share is 0.25.
            int total = Math.Max(1, rows.Length);
            for (int i = 0; i < tileCount; i++)
            {
                svcTiles[i].Count = counts[i];
                svcTiles[i].Share = (double)counts[i] / total;
                // Only the tile whose tag equals svcTileTag gets a coloured stripe; the others are
                // cleared with Color.Empty.
                svcTiles[i].Stripe = svcTileTag == tiles[i * 2 + 1] ? tileCols[i] : Color.Empty;
                svcTiles[i].Invalidate();
            }
            if (byAction.Count > 0)
            {
                // Picks the action with the highest count. The "most affected" name is added only
                // when some problem row also had a Who value.
                KeyValuePair<string, int> topAction = byAction.OrderByDescending(k => k.Value).First();
                string top = "⚠  Most common problem: " + topAction.Key + " (" + topAction.Value + ")";
                if (byWho.Count > 0)
                {
                    KeyValuePair<string, int> topWho = byWho.OrderByDescending(k => k.Value).First();
                    top = top + ";  most affected: " + topWho.Key + " (" + topWho.Value + ")";
                }
                lblSvcTop.Text = top + ".";
            }
            else lblSvcTop.Text = "";

            // grid filter: search plus selected tile plus problems-only
            List<string> filter = new List<string>(where);
            // A tile tag may hold several tags joined by '|': "A|B" becomes Tag IN ('A','B').
            if (svcTileTag != null) filter.Add("Tag IN ('" + string.Join("','", svcTileTag.Split('|')) + "')");
            if (chkSvcProblems.Checked) filter.Add("Result IN ('Problem','Denied','Warning')");
            // A rejected filter expression leaves the grid's previous RowFilter in place.
            try { viewSvc.RowFilter = string.Join(" AND ", filter.ToArray()); }
            catch { }

            // Checks for the current role only; IsOff marks an audit setting that is turned off.
            List<SvcCheck> checks = svcData == null ? new List<SvcCheck>() : svcData.Checks.Where(c => c.Service == svc).ToList();
            List<SvcCheck> off = checks.Where(c => c.IsOff).ToList();
            List<SvcCheck> notInstalled = checks.Where(c => c.State == "Not installed").ToList();
            // Tests the unfiltered svcData.Rows, so a search that matches nothing still shows an
            // empty grid rather than the empty-state card.
            bool hasRows = svcData != null && svcData.Rows.Any(x => x.Service == svc);
            svcGridCard.Visible = hasRows;
            svcDetailCard.Visible = hasRows;
            svcEmptyCard.Visible = !hasRows;
            // The banner shows only alongside rows. With no rows, the off checks are reported
            // through the empty card instead.
            svcAuditCard.Visible = hasRows && off.Count > 0;
            svcAuditGap.Visible = svcAuditCard.Visible;
            if (svcAuditCard.Visible)
            {
                // One off setting is named with its state; several are summarised as a count.
                lblSvcAuditTitle.Text = "⚠  " + (off.Count == 1 ? off[0].Item + " is " + off[0].State.ToLowerInvariant() : off.Count + " audit settings are off") + " - some activity is not being recorded";
                lblSvcAuditBody.Text = string.Join("   •   ", off.Select(c => c.Item + " on " + c.Computer + ": " + c.State.ToUpperInvariant()).ToArray()) + ".   Click 'How to enable' for the steps.";
            }
            // The empty-card messages are tried in order: auditing off, role not installed on
            // every checked computer, nothing loaded, role logs not found, and finally no entries
            // in the time range.
            if (!hasRows)
            {
                string name = SvcRole.Name;
                if (svcData != null && off.Count > 0)
                {
                    svcEmptyTitle.Text = "⚠  " + name + " auditing is not enabled";
                    svcEmptyBody.Text = string.Join("\r\n", off.Select(c => c.Why).ToArray()) + "\r\nClick 'How to turn on logging' for the steps and commands, then click Reload.";
                }
                else if (svcData != null && notInstalled.Count > 0 && notInstalled.Count == checks.Count)
                {
                    // Reached only when every check for the role reports "Not installed"; the
                    // first check's Why text serves as the body.
                    svcEmptyTitle.Text = "The " + name + " role is not installed on " + string.Join(", ", notInstalled.Select(c => c.Computer).ToArray());
                    svcEmptyBody.Text = notInstalled[0].Why;
                }
                else if (svcData == null)
                {
                    svcEmptyTitle.Text = "Service logs not loaded yet";
                    svcEmptyBody.Text = "Click Reload to read the DHCP, DNS, file server and NPS logs of the computers in your current scan.";
                }
                else if (!svcData.Found.Contains(svc))
                {
                    svcEmptyTitle.Text = "No " + name + " logs found";
                    svcEmptyBody.Text = "EventLens found no " + name + " logs on " + svcData.Description + ". Either this computer does not run the " + name + " role, or its logging or auditing is turned off. To read another server, add it in Scan options. Click 'How to turn on logging' for the exact steps.";
                }
                else
                {
                    svcEmptyTitle.Text = "No " + name + " entries in this time range";
                    svcEmptyBody.Text = "The " + name + " logs exist on " + svcData.Description + ", but nothing was recorded in this time range. Widen the time range in Scan options, or check that the auditing described in 'How to turn on logging' is enabled.";
                }
                // Any notes from the last read are appended to whichever message was chosen.
                if (svcData != null && svcData.Notes.Count > 0)
                    svcEmptyBody.Text = svcEmptyBody.Text + "\r\n" + svcData.Notes.Count + " message(s) from the last read - click the grey status line above to see them.";
            }
            // The filter may have changed which row is current, so the detail box is redrawn.
            ShowSvcDetail();
        }

        // how to read the current grid/empty-state selection into a text line for the bottom preview
        void ShowSvcDetail()
        {
            // Called before the page is built, this does nothing.
            if (rtSvc == null) return;
            rtSvc.Clear();
            if (svcData == null || gridSvc.CurrentRow == null) { Ui.Rt(rtSvc, "Select a row to see what it means.", Theme.F, Theme.Muted); return; }
            // The grid row index is used directly as an index into viewSvc. An index outside the
            // view leaves the box empty.
            int di = gridSvc.CurrentRow.Index;
            if (di < 0 || di >= viewSvc.Count) return;
            // Idx holds the row's position in svcData.Rows, which links a filtered view row back
            // to its full SvcRow.
            object o = viewSvc[di]["Idx"];
            if (o == null || o is DBNull) return;
            int idx = (int)o;
            if (idx < 0 || idx >= svcData.Rows.Count) return;
            SvcRow row = svcData.Rows[idx];

            // The action heading is coloured by the row's result.
            Ui.Rt(rtSvc, row.Action + "\r\n", Theme.FH2, SvcResultColor(row.Result));
            // The event ID is shown only when it is positive.
            string meta = row.Time.ToString("yyyy-MM-dd HH:mm:ss") + "   •   " + row.Computer + "   •   " + row.Origin
                        + (row.Id > 0 ? "   •   ID " + row.Id : "");
            Ui.Rt(rtSvc, meta + "\r\n\r\n", Theme.FSmall, Theme.Muted);
            Ui.Rt(rtSvc, "WHAT THIS MEANS\r\n", Theme.FSmallB, Theme.Accent);
            Ui.Rt(rtSvc, (row.Meaning ?? "") + "\r\n\r\n", Theme.F, Theme.Text);
            List<string> lines = new List<string>();
            // The role's Cols supply the labels for Who, Address and Detail, in that order; empty
            // fields are skipped.
            string[] cols = SvcRole.Cols;
            if (!string.IsNullOrEmpty(row.Who)) lines.Add(cols[0] + ": " + row.Who);
            if (!string.IsNullOrEmpty(row.Address)) lines.Add(cols[1] + ": " + row.Address);
            if (!string.IsNullOrEmpty(row.Detail)) lines.Add(cols[2] + ": " + row.Detail);
            if (lines.Count > 0)
            {
                Ui.Rt(rtSvc, "DETAILS\r\n", Theme.FSmallB, Theme.Accent);
                Ui.Rt(rtSvc, string.Join("\r\n", lines.ToArray()) + "\r\n\r\n", Theme.F, Theme.Text);
            }
            // The raw entry is written last, in small muted text.
            if (!string.IsNullOrEmpty(row.Raw))
            {
                Ui.Rt(rtSvc, "ORIGINAL ENTRY\r\n", Theme.FSmallB, Theme.Muted);
                Ui.Rt(rtSvc, row.Raw, Theme.FSmall, Theme.Muted);
            }
            // Moves back to the top so a long entry opens at its heading, not at the end of the
            // appended text.
            rtSvc.SelectionStart = 0;
            rtSvc.ScrollToCaret();
        }

        void BuildCompare(Panel host)
        {
            // Docking lays out the last-added control first, so the header panel added last sits
            // on top, the pivot bar below it, and the grid fills the rest.
            Panel section = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 16) };
            host.Controls.Add(section);

            // Before and After are event counts on each side of the pivot; Change is After minus
            // Before.
            dtCmp = new DataTable();
            dtCmp.Columns.Add("Log", typeof(string));
            dtCmp.Columns.Add("Computer", typeof(string));
            dtCmp.Columns.Add("Source", typeof(string));
            dtCmp.Columns.Add("Event ID", typeof(int));
            dtCmp.Columns.Add("Level", typeof(string));
            dtCmp.Columns.Add("Before", typeof(int));
            dtCmp.Columns.Add("After", typeof(int));
            dtCmp.Columns.Add("Change", typeof(int));
            dtCmp.Columns.Add("Status", typeof(string));
            Card gridCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(1) };
            gridCmp = Ui.Grid();
            gridCmp.DataSource = dtCmp;
            gridCard.Controls.Add(gridCmp);
            section.Controls.Add(gridCard);

            Panel bot = new Panel { Dock = DockStyle.Top, Height = 50 };
            section.Controls.Add(bot);
            Label lblP = Ui.Lbl("Something changed at:", Theme.FB, Theme.Text);
            lblP.Location = new Point(0, 14);
            bot.Controls.Add(lblP);
            cmpPivot = new DateTimePicker();
            cmpPivot.Format = DateTimePickerFormat.Custom;
            cmpPivot.CustomFormat = "yyyy-MM-dd  HH:mm:ss";
            cmpPivot.Width = 190;
            cmpPivot.Location = new Point(170, 10);
            cmpPivot.Font = Theme.F;
            bot.Controls.Add(cmpPivot);
            Button b1 = Ui.Btn("Use midpoint", false);
            b1.Width = 110;
            b1.Location = new Point(372, 8);
            // Both buttons end in SetPivot, which refreshes the comparison itself.
            b1.Click += delegate { SetPivotMid(); };
            bot.Controls.Add(b1);
            Button b2 = Ui.Btn("Use last restart", false);
            b2.Width = 130;
            b2.Location = new Point(490, 8);
            b2.Click += delegate { SetPivotRestart(); };
            bot.Controls.Add(b2);
            cmpInfo = new CheckBox { Text = "Include information events", AutoSize = true, Location = new Point(636, 13), Font = Theme.F, ForeColor = Theme.Text };
            bot.Controls.Add(cmpInfo);
            // Unchecked, only Critical, Error and Warning events are counted, so toggling the box
            // rebuilds every count.
            cmpInfo.CheckedChanged += delegate { UpdateCompare(); };
            // Changes made by code run with cmpBusy set and are ignored here. A user edit sets
            // cmpUserSet, which stops UpdateCompare from snapping the pivot back to the midpoint.
            cmpPivot.ValueChanged += delegate { if (!cmpBusy) { cmpUserSet = true; UpdateCompare(); } };

            Panel top = new Panel { Dock = DockStyle.Top, Height = 84 };
            section.Controls.Add(top);
            Label h1 = Ui.Lbl("Compare before and after", Theme.FH1, Theme.Text);
            h1.Location = new Point(0, 4);
            top.Controls.Add(h1);
            Label intro = Ui.Lbl("Pick the moment a problem started (an update, install or reboot). New and increased events after that moment are the likeliest culprits.", Theme.F, Theme.Muted);
            intro.Location = new Point(2, 42);
            top.Controls.Add(intro);
            lblCmpSummary = Ui.Lbl("", Theme.FSmallB, Theme.Accent);
            lblCmpSummary.Location = new Point(2, 62);
            top.Controls.Add(lblCmpSummary);

            // Draws the Status cell as a coloured pill. Header rows (index below 0) and other
            // columns keep default painting.
            gridCmp.CellPainting += delegate(object s, DataGridViewCellPaintingEventArgs e) {
                if (e.RowIndex < 0) return;
                if (gridCmp.Columns[e.ColumnIndex].Name != "Status") return;
                // The background is painted with selection so a selected row still looks selected
                // behind the pill.
                e.PaintBackground(e.CellBounds, true);
                string v = Convert.ToString(e.Value);
                Color border = Theme.Muted, bg = Theme.Bg;
                if (v == "New") { border = Theme.Err; bg = Theme.ErrTint; }
                else if (v == "Increased") { border = Theme.Warn; bg = Theme.WarnTint; }
                else if (v == "Gone") { border = Theme.Ok; bg = Theme.OkTint; }
                else if (v == "Decreased") { border = Theme.Info; bg = Theme.InfoTint; }
                Ui.PaintPill(e.Graphics, e.CellBounds, v, border, bg);
                // Marks the cell as painted, so the grid does not draw the plain text over the
                // pill.
                e.Handled = true;
            };
            // double-click a finding to list the actual events behind it, split by the pivot
            gridCmp.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) {
                if (e.RowIndex < 0) return;
                DataGridViewRow row = gridCmp.Rows[e.RowIndex];
                string log = Convert.ToString(row.Cells["Log"].Value);
                string src = Convert.ToString(row.Cells["Source"].Value);
                string comp = Convert.ToString(row.Cells["Computer"].Value);
                // Cast straight to int because the Event ID column is typed int.
                int id = (int)row.Cells["Event ID"].Value;
                DateTime pivot = cmpPivot.Value;
                string st = Convert.ToString(row.Cells["Status"].Value);
                // Gone and Decreased rows list the events before the pivot; New, Increased and
                // Same rows list those at or after it.
                bool before = (st == "Gone" || st == "Decreased");
                // A null Computer counts as "", the same as in UpdateCompare's grouping key, so a
                // double-click finds the same events.
                List<EvRow> subset = events.Where(x => x.Log == log && x.Source == src && x.Id == id
                    && (x.Computer ?? "") == comp && (before ? x.Time < pivot : x.Time >= pivot)).ToList();
                ShowEventSet(subset, src + " " + id + (before ? " before " : " after ") + pivot.ToString("yyyy-MM-dd HH:mm"));
            };
        }

        void SetPivotMid()
        {
            // With no events there is no range, so the pivot is left unchanged.
            if (events.Count == 0) return;
            // Events at DateTime.MinValue are left out of the low end. For events from 10:00 to
            // 14:00, the midpoint is 12:00.
            DateTime lo = events.Where(x => x.Time != DateTime.MinValue).Select(x => x.Time).DefaultIfEmpty(DateTime.Now).Min();
            DateTime hi = events.Max(x => x.Time);
            SetPivot(lo.AddTicks((hi - lo).Ticks / 2));
        }

        void SetPivotRestart()
        {
            // Event 6005 = event log service started (restart); Kernel-General 12 = boot
            EvRow boot = events.Where(x => x.Id == 6005 || (x.Id == 12 && x.Source == "Microsoft-Windows-Kernel-General"))
                               .OrderByDescending(x => x.Time).FirstOrDefault();
            // The message covers the case where neither startup event is present; otherwise the
            // newest match becomes the pivot.
            if (boot == null)
            {
                MessageBox.Show(this, "No startup event (6005) found in this scan. Pick a time manually.", "EventLens");
                return;
            }
            SetPivot(boot.Time);
        }

        void SetPivot(DateTime t)
        {
            // cmpBusy blocks the ValueChanged handler while the value is set, so UpdateCompare
            // runs only once, below.
            cmpBusy = true;
            try
            {
                // clamp into the control's range so setting the value never throws
                if (t < cmpPivot.MinDate) t = cmpPivot.MinDate;
                if (t > cmpPivot.MaxDate) t = cmpPivot.MaxDate;
                cmpPivot.Value = t;
            }
            catch { /* leave the existing pivot value in place */ }
            cmpBusy = false;
            // A pivot set by a button counts as the user's choice, so UpdateCompare later clamps
            // it rather than moving it to the midpoint.
            cmpUserSet = true;
            UpdateCompare();
        }

        void UpdateCompare()
        {
            // Does nothing until BuildCompare has created the table.
            if (dtCmp == null) return;
            // The table is cleared first, so an empty scan shows an empty grid.
            dtCmp.Clear();
            if (events.Count == 0) { lblCmpSummary.Text = "Run a scan first."; return; }
            DateTime pivot = cmpPivot.Value;
            DateTime lo = events.Where(x => x.Time != DateTime.MinValue).Select(x => x.Time).DefaultIfEmpty(DateTime.Now).Min();
            DateTime hi = events.Max(x => x.Time);

            // If the user hasn't explicitly picked a moment yet, snap the pivot to the
            // midpoint of the events; otherwise clamp it into the events' time range.
            if (!cmpUserSet)
            {
                DateTime mid = lo.AddTicks((hi - lo).Ticks / 2);
                if (mid != pivot)
                {
                    cmpBusy = true;
                    try { cmpPivot.Value = mid; } catch { }
                    cmpBusy = false;
                    // The pivot is read back from the control, because a failed assignment keeps
                    // the old value.
                    pivot = cmpPivot.Value;
                }
            }
            else
            {
                // A pivot outside the events' span is pulled to the nearest end, for example to hi
                // when it is later than every event.
                DateTime clamped = pivot < lo ? lo : (pivot > hi ? hi : pivot);
                if (clamped != pivot)
                {
                    cmpBusy = true;
                    try { cmpPivot.Value = clamped; } catch { }
                    cmpBusy = false;
                    pivot = cmpPivot.Value;
                }
            }

            bool info = cmpInfo.Checked;

            // group by log/source/id
            Dictionary<string, int[]> groups = new Dictionary<string, int[]>();
            Dictionary<string, string[]> meta = new Dictionary<string, string[]>();
            foreach (EvRow x in events)
            {
                // Without the info box only Critical, Error and Warning events are counted.
                if (!info && x.Level != "Critical" && x.Level != "Error" && x.Level != "Warning") continue;
                // The ID is the last part of the key, e.g. "PC1|System|Disk|7", so it can be
                // parsed back out below.
                string k = (x.Computer ?? "") + "|" + x.Log + "|" + x.Source + "|" + x.Id;
                int[] c;
                // Level and the other labels come from the first event seen for the key.
                if (!groups.TryGetValue(k, out c)) { c = new int[2]; groups[k] = c; meta[k] = new string[] { x.Log, x.Source, x.Level, x.Computer ?? "" }; }
                // An event exactly at the pivot counts as after, matching the >= used by the
                // double-click handler.
                if (x.Time < pivot) c[0]++; else c[1]++;
            }

            int added = 0, bumped = 0, gone = 0;
            // Each side lasts at least one hour, so a pivot at the edge of the range does not
            // divide by zero or inflate rates.
            double hoursBefore = Math.Max(1, (pivot - lo).TotalHours);
            double hoursAfter = Math.Max(1, (hi - pivot).TotalHours);
            dtCmp.BeginLoadData();
            foreach (var kv in groups)
            {
                int b = kv.Value[0], a = kv.Value[1];
                double rb = b / hoursBefore, ra = a / hoursAfter;
                string st;
                // Rates are compared per hour, and Increased or Decreased also needs a difference
                // of at least 2 events. Example: 2 events over 10 h (0.2/h) against 6 over 4 h
                // (1.5/h) gives Increased, since 1.5 > 0.3 and 6-2 = 4.
                if (b == 0 && a > 0) { st = "New"; added++; }
                else if (a == 0 && b > 0) { st = "Gone"; gone++; }
                else if (ra > rb * 1.5 && a - b >= 2) { st = "Increased"; bumped++; }
                else if (rb > ra * 1.5 && b - a >= 2) { st = "Decreased"; }
                else st = "Same";
                string[] m = meta[kv.Key];
                string[] parts = kv.Key.Split('|');
                // The ID is parsed from the key's last part, so a '|' inside the source name does
                // not shift it.
                dtCmp.Rows.Add(m[0], m[3], m[1], int.Parse(parts[parts.Length - 1]), m[2], b, a, a - b, st);
            }
            dtCmp.EndLoadData();
            DataView dv = dtCmp.DefaultView;
            // Sorting by Change descending puts the largest increases first and the Gone and
            // decreased groups last.
            dv.Sort = "Change DESC";
            gridCmp.DataSource = dv;
            // Widths are set only once the grid has created its columns from the bound view.
            if (gridCmp.Columns.Count > 0)
            {
                gridCmp.Columns["Status"].Width = 110;
                gridCmp.Columns["Log"].Width = 110;
                gridCmp.Columns["Computer"].Width = 120;
                gridCmp.Columns["Event ID"].Width = 80;
                gridCmp.Columns["Level"].Width = 90;
                gridCmp.Columns["Before"].Width = 80;
                gridCmp.Columns["After"].Width = 80;
                gridCmp.Columns["Change"].Width = 80;
                gridCmp.Columns["Source"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
            // Decreased and Same groups are not counted in the summary.
            lblCmpSummary.Text = added + " new problem type(s), " + bumped + " increased, " + gone + " gone since " + pivot.ToString("yyyy-MM-dd HH:mm") + ". Double-click a row to see those events.";
        }
    }
}
