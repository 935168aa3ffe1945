/*
 * Builds and drives the logon page, which lists Security log sign-in successes and failures in a
 * filterable grid with summary tiles above it. BuildLogons creates the table, view, grid and
 * controls once. UpdateLogons refills the table from the scanned events after each scan. Every
 * checkbox, tile click, debounced search and reset ends in ApplyLogonFilter, which rewrites the
 * view's row filter and recomputes the tiles. The shared logBulk flag lets several filter controls
 * change while producing a single re-filter, and ShowAccountsList feeds a chosen account back into
 * the search box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;

namespace EventLens
{
    partial class MainForm
    {
        // ---------- Logon events (Security 4624 / 4625) --------
        void BuildLogons(Panel host)
        {
            // Panels are docked in reverse order of addition, so the hero added last ends up
            // topmost, then the tiles, then the filter bar. The grid and the empty-state card both
            // fill what remains, and only one of them is visible at a time.
            Panel body = new Panel(); body.Dock = DockStyle.Fill;
            body.Padding = new Padding(22, 16, 22, 16); host.Controls.Add(body);

            // Hidden helper columns support filtering and navigation: Idx points back into events,
            // TypeNum holds the numeric logon type and IsSystem holds the system-account flag.
            // RowFilter expressions and ShowAccountsList read these by name.
            dtLog = new DataTable();
            dtLog.Columns.Add("Idx", typeof(int));
            dtLog.Columns.Add("Time", typeof(DateTime));
            dtLog.Columns.Add("Result", typeof(string));
            dtLog.Columns.Add("Account", typeof(string));
            dtLog.Columns.Add("Type", typeof(string));
            dtLog.Columns.Add("TypeNum", typeof(int));
            dtLog.Columns.Add("IP", typeof(string));
            dtLog.Columns.Add("Workstation", typeof(string));
            dtLog.Columns.Add("Package", typeof(string));
            dtLog.Columns.Add("Reason", typeof(string));
            dtLog.Columns.Add("IsSystem", typeof(bool));
            // The grid binds to this view rather than to the table, so grid row indexes are view
            // indexes; the cell handlers below rely on that.
            viewLog = new DataView(dtLog); viewLog.Sort = "Time DESC";

            logGridCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(1) };
            gridLog = Ui.Grid();
            gridLog.DataSource = viewLog;
            logGridCard.Controls.Add(gridLog);
            body.Controls.Add(logGridCard);

            // Shown instead of the grid when a scan yields no logon rows; SetLogonEmptyText fills
            // in the explanation.
            logEmptyCard = new Card { Dock = DockStyle.Fill, Stripe = Theme.Warn, Visible = false };
            logEmptyTitle = Ui.Lbl("No logon events in this scan", Theme.FH2, Theme.Text);
            logEmptyTitle.Location = new Point(26, 24); logEmptyCard.Controls.Add(logEmptyTitle);
            logEmptyBody = Ui.Lbl("", Theme.F, Theme.Muted);
            logEmptyBody.AutoSize = false; logEmptyBody.Location = new Point(27, 58);
            logEmptyBody.Size = new Size(760, 44); logEmptyCard.Controls.Add(logEmptyBody);
            Button fixBtn = Ui.Btn("How to enable auditing", true);
            fixBtn.Location = new Point(26, 112); fixBtn.Width = 180;
            fixBtn.Click += (s, e) => ShowFix("audit_off", "Logon auditing");
            logEmptyCard.Controls.Add(fixBtn);
            Button optBtn = Ui.Btn("Scan options...", false);
            optBtn.Location = new Point(216, 112); optBtn.Width = 130;
            optBtn.Click += (s, e) => OpenOptions();
            logEmptyCard.Controls.Add(optBtn);
            body.Controls.Add(logEmptyCard);

            // filter bar
            Panel fbar = new Panel(); fbar.Dock = DockStyle.Top; fbar.Height = 46; body.Controls.Add(fbar);

            // plain search box with a placeholder
            txtLogSearch = new TextBox();
            txtLogSearch.Location = new Point(0, 10); txtLogSearch.Width = 240;
            txtLogSearch.BackColor = Theme.Input; txtLogSearch.ForeColor = Theme.Text;
            fbar.Controls.Add(txtLogSearch);
            // Reading Handle creates the native control if needed. Any failure of this native call
            // is swallowed, leaving a working box without the hint text.
            try { SendMessage(txtLogSearch.Handle, 0x1501, (IntPtr)1, "Search account, address, computer..."); } catch { }

            chkOkOnly = FilterChk("Successful only", 256, fbar);
            chkFailedOnly = FilterChk("Failed only", 382, fbar);
            chkHideSys = FilterChk("Hide system accounts", 488, fbar);
            chkRemoteOnly = FilterChk("Remote (network / RDP) only", 662, fbar);
            // System accounts start hidden; SetLogonFilters' reset restores this same default.
            chkHideSys.Checked = true;
            // the two outcome boxes are mutually exclusive
            chkOkOnly.CheckedChanged += (s, e) => { if (chkOkOnly.Checked && chkFailedOnly.Checked && !logBulk) { logBulk = true; chkFailedOnly.Checked = false; logBulk = false; ApplyLogonFilter(); } };
            chkFailedOnly.CheckedChanged += (s, e) => { if (chkFailedOnly.Checked && chkOkOnly.Checked && !logBulk) { logBulk = true; chkOkOnly.Checked = false; logBulk = false; ApplyLogonFilter(); } };

            lblLogShown = Ui.Lbl("", Theme.FSmall, Theme.Muted);
            lblLogShown.AutoSize = false; lblLogShown.Size = new Size(230, 20);
            lblLogShown.TextAlign = ContentAlignment.MiddleRight;
            btnLogReset = Ui.Btn("✕ Reset filters", true); btnLogReset.Height = 28; btnLogReset.Width = 120;
            btnLogReset.Visible = false;
            // Reset restores the defaults: no outcome or remote filter, system accounts hidden,
            // empty search.
            btnLogReset.Click += (s, e) => SetLogonFilters(false, false, false, true, "");
            fbar.Controls.Add(lblLogShown);
            fbar.Controls.Add(btnLogReset);
            // The reset button is pinned to the right edge and the count label sits 8 pixels to
            // its left. Math.Max stops either going to a negative x when the bar is narrower than
            // they need.
            fbar.Resize += (s, e) =>
            {
                btnLogReset.Location = new Point(Math.Max(0, fbar.Width - btnLogReset.Width), 8);
                lblLogShown.Location = new Point(Math.Max(0, btnLogReset.Left - lblLogShown.Width - 8), 12);
            };

            ToolTip tip = new ToolTip();

            // Debounce for the search box: each keystroke restarts the 300 ms timer, so filtering
            // runs once, 300 ms after typing pauses.
            logTimer.Interval = 300;
            logTimer.Tick += (s, e) => { logTimer.Stop(); ApplyLogonFilter(); };
            txtLogSearch.TextChanged += (s, e) => { logTimer.Stop(); logTimer.Start(); };

            // metric tiles across the top
            FlowLayoutPanel tiles = new FlowLayoutPanel();
            tiles.Dock = DockStyle.Top; tiles.Height = 104; tiles.WrapContents = false;
            body.Controls.Add(tiles);
            tileOk = NewTile("Successful logons", Theme.Ok);
            tileFail = NewTile("Failed logons", Theme.Err);
            tileAcc = NewTile("Distinct accounts", Theme.Info);
            tileRemote = NewTile("Remote logons", Theme.Purple);
            tiles.Controls.AddRange(new Control[] { tileOk, tileFail, tileAcc, tileRemote });
            Ui.FluidTiles(tiles);
            // Tile clicks toggle the matching checkbox, and that checkbox's CheckedChanged handler
            // does the filtering.
            tileOk.Click += (s, e) => { chkOkOnly.Checked = !chkOkOnly.Checked; };
            tileFail.Click += (s, e) => { chkFailedOnly.Checked = !chkFailedOnly.Checked; };
            tileRemote.Click += (s, e) => { chkRemoteOnly.Checked = !chkRemoteOnly.Checked; };
            tileAcc.Click += (s, e) => { ShowAccountsList(); };
            tip.SetToolTip(tileOk, "Show only successful logons. Click again to clear.");
            tip.SetToolTip(tileFail, "Show only failed logons. Click again to clear.");
            tip.SetToolTip(tileRemote, "Show only network / remote desktop logons. Click again to clear.");
            tip.SetToolTip(tileAcc, "List every account with its successful and failed counts.");

            // title above the tiles
            Panel hero = new Panel(); hero.Dock = DockStyle.Top; hero.Height = 78; body.Controls.Add(hero);
            Label h1 = Ui.Lbl("Logon activity", Theme.FH1, Theme.Text);
            h1.Location = new Point(0, 4); hero.Controls.Add(h1);
            Label h2 = Ui.Lbl("Who signed in, from where, and how. Failed attempts are highlighted. Double-click a row for the full event.", Theme.F, Theme.Muted);
            h2.Location = new Point(2, 42); hero.Controls.Add(h2);
            lblLogTop = Ui.Lbl("", Theme.FSmallB, Theme.Err);
            lblLogTop.Location = new Point(2, 60); hero.Controls.Add(lblLogTop);

            // result as a coloured pill, failed rows tinted red
            gridLog.CellPainting += (s, e) =>
            {
                // Header cells (RowIndex below 0) and all columns other than Result keep default
                // painting.
                if (e.RowIndex < 0 || gridLog.Columns[e.ColumnIndex].Name != "Result") return;
                // The background is painted with selection colours so a selected row still looks
                // selected behind the pill. Setting Handled then stops the grid drawing the plain
                // text over it.
                e.PaintBackground(e.CellBounds, true);
                string t = Convert.ToString(e.Value);
                if (t == "Failed") Ui.PaintPill(e.Graphics, e.CellBounds, t, Theme.Err, Theme.ErrTint);
                else Ui.PaintPill(e.Graphics, e.CellBounds, t, Theme.Ok, Theme.OkTint);
                e.Handled = true;
            };
            gridLog.CellFormatting += (s, e) =>
            {
                // The bounds check guards against grid rows that have no matching view row. Failed
                // rows get the critical tint on every cell, not only on the Result pill.
                if (e.RowIndex < 0 || e.RowIndex >= viewLog.Count) return;
                if (viewLog[e.RowIndex]["Result"] as string == "Failed") e.CellStyle.BackColor = Theme.RowCrit;
            };
            gridLog.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= viewLog.Count) return;
                object iv = viewLog[e.RowIndex]["Idx"];
                // Idx is checked against the current events list before use, so a stale row whose
                // index no longer exists is ignored.
                if (iv != null && !(iv is DBNull) && (int)iv >= 0 && (int)iv < events.Count) SelectEvent(events[(int)iv]);
            };

            // Index 0 is the front of the z-order, which is docked last, so the grid takes
            // whatever space the top panels leave.
            body.Controls.SetChildIndex(logGridCard, 0); // fills the remaining space
        }

        /// <summary>
        /// Hover only flips Hot and forces a repaint; StatTile's own painting decides how a hot
        /// tile looks.
        /// </summary>
        StatTile NewTile(string caption, Color col)
        {
            StatTile t = new StatTile(); t.Caption = caption; t.Col = col; t.Margin = new Padding(0, 0, 12, 0);
            t.MouseEnter += (s, e) => { t.Hot = true; t.Invalidate(); };
            t.MouseLeave += (s, e) => { t.Hot = false; t.Invalidate(); };
            return t;
        }

        /// <summary>
        /// Checkboxes sit on one row at y 13, with x chosen by the caller. Each one re-filters on
        /// change, and callers may add further handlers, such as the mutual exclusion for the
        /// outcome boxes.
        /// </summary>
        CheckBox FilterChk(string text, int x, Panel parent)
        {
            CheckBox c = new CheckBox();
            c.Text = text; c.AutoSize = true; c.Location = new Point(x, 13);
            c.ForeColor = Theme.Text; c.Font = Theme.F;
            c.CheckedChanged += (s, e) => ApplyLogonFilter();
            parent.Controls.Add(c);
            return c;
        }

        // Built-in and machine accounts that churn constantly; hidden by default.
        static bool IsSystemAccount(string user, string domain)
        {
            // A missing user name counts as a system account. Examples: "PC01$" or "dwm-3" is a
            // system account by name; "alice" in domain "NT AUTHORITY" is one by domain; "alice"
            // in domain "OFFICE" is not.
            if (string.IsNullOrEmpty(user)) return true;
            string u = user.ToUpperInvariant();
            if (u.EndsWith("$") || u == "SYSTEM" || u == "LOCAL SERVICE" || u == "NETWORK SERVICE"
                || u == "ANONYMOUS LOGON" || u.StartsWith("DWM-") || u.StartsWith("UMFD-")) return true;
            string d = (domain ?? "").ToUpperInvariant();
            return d == "NT AUTHORITY" || d == "WINDOW MANAGER" || d == "FONT DRIVER HOST";
        }

        /// <summary>
        /// Rebuilds the logon table from the current events. It does nothing until BuildLogons has
        /// created the table, and it ends by re-applying the current filters to the new rows.
        /// </summary>
        void UpdateLogons()
        {
            if (dtLog == null) return;
            dtLog.Clear();
            // BeginLoadData suspends notifications and index upkeep while rows are bulk-added;
            // EndLoadData below restores them.
            dtLog.BeginLoadData();
            int n = 0;
            foreach (EvRow r in events) {
                if (r.Log != "Security" || (r.Id != 4624 && r.Id != 4625)) continue;
                // Only matching Security 4624/4625 events are counted, so at most 20000 logon rows
                // are kept, taken in the order they appear in events.
                if (++n > 20000) break; // keep filtering and sorting instant on a busy server
                List<KeyValuePair<string, string>> d = ParseData(r.Xml);
                string user = GetField(d, "TargetUserName") ?? "";
                string domain = GetField(d, "TargetDomainName") ?? "";
                // A missing LogonType becomes "0", which gets no numeric suffix in the Type column
                // and parses to TypeNum 0.
                string type = GetField(d, "LogonType") ?? "0";
                string typeName;
                if (!LogonShort.TryGetValue(type, out typeName)) typeName = "Other";

                string reason = "";
                if (r.Id == 4625) {
                    // SubStatus is tried before Status, so the more specific code wins. Codes are
                    // lower-cased for lookup, and the first one found in Kb.FailStatus sets the
                    // reason. With no match, the reason stays empty.
                    foreach (string key in new[] { "SubStatus", "Status" }) {
                        string code = GetField(d, key);
                        if (code == null) continue;
                        string why;
                        if (Kb.FailStatus.TryGetValue(code.ToLowerInvariant(), out why)) { reason = why; break; }
                    }
                }
                // If the type is not numeric, TryParse leaves tn at 0, so such rows never count as
                // remote.
                int tn; int.TryParse(type, out tn);
                // Only non-system accounts with a domain get a prefix: user "alice", domain
                // "OFFICE" gives "OFFICE\alice", while "SYSTEM" stays bare. A type of "10" shows
                // as its short name followed by " (10)".
                dtLog.Rows.Add(new object[] {
                    r.Idx, r.Time, r.Id == 4625 ? "Failed" : "Success",
                    (domain.Length > 0 && !IsSystemAccount(user, domain) ? domain + "\\" : "") + user,
                    typeName + (type != "0" ? " (" + type + ")" : ""),
                    tn,
                    GetField(d, "IpAddress") ?? "",
                    GetField(d, "WorkstationName") ?? "",
                    GetField(d, "AuthenticationPackageName") ?? "",
                    reason, IsSystemAccount(user, domain)
                });
            }
            dtLog.EndLoadData();
            bool any = dtLog.Rows.Count > 0;
            logGridCard.Visible = any;
            logEmptyCard.Visible = !any;
            if (!any) SetLogonEmptyText();
            // Column layout is reapplied on every refill because the grid generates its columns
            // from the bound table. Setting them here keeps the widths and headers in place.
            gridLog.Columns["Idx"].Visible = false;
            gridLog.Columns["TypeNum"].Visible = false;
            gridLog.Columns["IsSystem"].Visible = false;
            gridLog.Columns["Time"].Width = 150;
            gridLog.Columns["Time"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
            gridLog.Columns["Result"].Width = 100;
            gridLog.Columns["Account"].Width = 200;
            gridLog.Columns["Type"].Width = 170;
            gridLog.Columns["IP"].Width = 130;
            gridLog.Columns["Workstation"].Width = 130;
            gridLog.Columns["Package"].Width = 100;
            gridLog.Columns["Reason"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridLog.Columns["IP"].HeaderText = "From address";
            gridLog.Columns["Workstation"].HeaderText = "From computer";
            gridLog.Columns["Package"].HeaderText = "Protocol";
            gridLog.Columns["Reason"].HeaderText = "Why it failed";
            ApplyLogonFilter();
        }

        /// <summary>
        /// Applies the filters to the grid and recomputes the tiles and the most-failures warning.
        /// It returns early during a bulk change or before BuildLogons has created the controls it
        /// touches.
        /// </summary>
        void ApplyLogonFilter()
        {
            if (logBulk || viewLog == null || tileRemote == null || lblLogTop == null
                || txtLogSearch == null || chkRemoteOnly == null || chkOkOnly == null || lblLogShown == null || btnLogReset == null) return;
            List<string> baseParts = LogonBaseFilter();
            List<string> parts = new List<string>(baseParts);
            if (chkFailedOnly.Checked) parts.Add("Result = 'Failed'");
            if (chkOkOnly.Checked) parts.Add("Result = 'Success'");
            // Logon types 3, 10 and 12 are the ones this page treats as remote; the tile counts
            // below use the same set.
            if (chkRemoteOnly.Checked) parts.Add("TypeNum IN (3,10,12)");
            // If the expression is rejected, the exception is swallowed and the previous row
            // filter stays in effect.
            try { viewLog.RowFilter = string.Join(" AND ", parts.ToArray()); } catch { }
            tileOk.Stripe = chkOkOnly.Checked ? Theme.Ok : Color.Empty;
            tileFail.Stripe = chkFailedOnly.Checked ? Theme.Err : Color.Empty;
            tileRemote.Stripe = chkRemoteOnly.Checked ? Theme.Purple : Color.Empty;
            tileOk.Invalidate(); tileFail.Invalidate(); tileRemote.Invalidate();
            lblLogShown.Text = viewLog.Count.ToString("N0") + " of " + dtLog.Rows.Count.ToString("N0") + " logons shown";
            // The reset button appears whenever any filter differs from its default; for system
            // accounts, the default is hidden.
            btnLogReset.Visible = chkFailedOnly.Checked || chkOkOnly.Checked || chkRemoteOnly.Checked || !chkHideSys.Checked || txtLogSearch.Text.Trim().Length > 0;

            DataRow[] all;
            // Tile figures use only the base filter (hidden system accounts and the search text).
            // Toggling the outcome or remote boxes changes the grid but not the tile counts.
            try { all = dtLog.Select(string.Join(" AND ", baseParts.ToArray())); }
            catch { all = new DataRow[0]; }
            int ok = 0, fail = 0, remote = 0;
            HashSet<string> accounts = new HashSet<string>();
            Dictionary<string, int> fromIp = new Dictionary<string, int>();
            Dictionary<string, int> toAccount = new Dictionary<string, int>();
            foreach (DataRow r in all) {
                bool f = (string)r["Result"] == "Failed";
                if (f) fail++; else ok++;
                int t = (int)r["TypeNum"];
                if (t == 3 || t == 10 || t == 12) remote++;
                accounts.Add((string)r["Account"]);
                if (f) {
                    string ip = (string)r["IP"];
                    // Empty and loopback addresses are left out of the per-address failure counts.
                    // The failed-account counts include every failed row.
                    if (ip.Length > 0 && ip != "::1" && ip != "127.0.0.1") fromIp[ip] = (fromIp.ContainsKey(ip) ? fromIp[ip] : 0) + 1;
                    string acct = (string)r["Account"]; toAccount[acct] = (toAccount.ContainsKey(acct) ? toAccount[acct] : 0) + 1;
                }
            }
            // Shares are fractions of all logons in the base set: 30 successes and 10 failures
            // give total 40, with shares 0.75 and 0.25. With no rows, Math.Max keeps total at 1,
            // so every share is 0 instead of dividing by zero.
            int total = Math.Max(1, ok + fail);
            tileOk.Count = ok; tileOk.Share = (double)ok / total;
            tileFail.Count = fail; tileFail.Share = (double)fail / total;
            tileAcc.Count = accounts.Count; tileAcc.Share = accounts.Count > 0 ? 1 : 0;
            tileRemote.Count = remote; tileRemote.Share = (double)remote / total;
            foreach (StatTile x in new[] { tileOk, tileFail, tileAcc, tileRemote }) x.Invalidate();

            // A non-empty fromIp implies toAccount is non-empty too, because every address count
            // comes from a failed row that also counted its account. So both First calls have an
            // element.
            if (fail > 0 && fromIp.Count > 0) {
                KeyValuePair<string, int> topIp = fromIp.OrderByDescending(k => k.Value).First();
                KeyValuePair<string, int> topAcct = toAccount.OrderByDescending(k => k.Value).First();
                lblLogTop.Text = "⚠  Most failures from " + topIp.Key + " (" + topIp.Value + " attempts); most targeted account: " + topAcct.Key + " (" + topAcct.Value + ").";
            } else lblLogTop.Text = "";
        }

        // Set all filters in one step and apply them once.
        void SetLogonFilters(bool failed, bool ok, bool remote, bool hideSys, string search)
        {
            // While logBulk is set, each checkbox change skips its own filtering. Changing the
            // search text still restarts the debounce timer, which the Stop below cancels.
            logBulk = true;
            chkFailedOnly.Checked = failed;
            chkOkOnly.Checked = ok;
            chkRemoteOnly.Checked = remote;
            chkHideSys.Checked = hideSys;
            txtLogSearch.Text = search ?? "";
            logBulk = false;
            logTimer.Stop(); // so a pending debounce from the search box cannot filter a second time
            ApplyLogonFilter();
        }

        /// <summary>
        /// Returns the filter clauses shared by the grid, the tiles and the accounts dialog. Idx
        /// &gt;= 0 keeps the joined expression from ever being empty.
        /// </summary>
        List<string> LogonBaseFilter()
        {
            List<string> parts = new List<string>();
            parts.Add("Idx >= 0");
            if (chkHideSys.Checked) parts.Add("IsSystem = False");
            string s = txtLogSearch.Text.Trim();
            if (s.Length > 0) {
                // The search text is escaped before it goes into the LIKE expression.
                string esc = EscLike(s);
                // The search matches as a substring in any of the account, address or computer
                // columns.
                parts.Add("(Account LIKE '%" + esc + "%' OR IP LIKE '%" + esc + "%' OR Workstation LIKE '%" + esc + "%')");
            }
            return parts;
        }

        // Every account in the scan with how many times it succeeded and failed.
        void ShowAccountsList()
        {
            // Uses the base filter only, so the list respects the search text and the hide-system
            // setting but not the outcome or remote boxes.
            DataRow[] all;
            try { all = dtLog.Select(string.Join(" AND ", LogonBaseFilter().ToArray())); }
            catch { all = new DataRow[0]; }
            DataTable t = new DataTable();
            t.Columns.Add("Account", typeof(string));
            t.Columns.Add("Successful", typeof(int));
            t.Columns.Add("Failed", typeof(int));
            t.Columns.Add("Last seen", typeof(DateTime));
            // Each distinct account string becomes one row with its success count, failure count
            // and latest time. Any result other than "Failed" counts as successful.
            foreach (IGrouping<string, DataRow> g in all.GroupBy(r => (string)r["Account"])) {
                t.Rows.Add(new object[] { g.Key, g.Count(r => (string)r["Result"] != "Failed"),
                    g.Count(r => (string)r["Result"] == "Failed"), g.Max(r => (DateTime)r["Time"]) });
            }
            DataView v = new DataView(t); v.Sort = "Failed DESC, Successful DESC";
            using (Form f = new Form()) {
                f.Text = "Accounts (" + t.Rows.Count + ")  -  double-click one to show only its logons";
                f.Font = Theme.F; f.BackColor = Theme.Bg; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(720, 520); f.MinimizeBox = false; f.ShowInTaskbar = false;
                BufferedGrid grid = Ui.Grid();
                grid.DataSource = v;
                f.Controls.Add(grid);
                string picked = null;
                grid.DataBindingComplete += (s, e) =>
                {
                    // Binding may complete before the columns exist, so layout waits until all
                    // four are present.
                    if (grid.Columns.Count < 4) return;
                    grid.Columns["Account"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    grid.Columns["Successful"].Width = 110;
                    grid.Columns["Failed"].Width = 90;
                    grid.Columns["Last seen"].Width = 160;
                    grid.Columns["Last seen"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
                };
                grid.CellFormatting += (s, e) =>
                {
                    if (e.RowIndex < 0 || e.RowIndex >= v.Count) return;
                    if ((int)v[e.RowIndex]["Failed"] > 0) e.CellStyle.BackColor = Theme.RowCrit;
                };
                grid.CellDoubleClick += (s, e) =>
                {
                    if (e.RowIndex < 0 || e.RowIndex >= v.Count) return;
                    picked = v[e.RowIndex]["Account"] as string;
                    // Setting DialogResult closes the modal form, which returns to the ShowDialog
                    // call below with the picked account.
                    f.DialogResult = DialogResult.OK;
                };
                Theme.Skin(f);
                if (f.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(picked)) {
                    // Setting the text fires TextChanged, which restarts the debounce timer. The
                    // second Stop cancels that, so the filter is applied once, immediately.
                    logTimer.Stop(); txtLogSearch.Text = picked;
                    logTimer.Stop(); ApplyLogonFilter();
                }
            }
        }

        /// <summary>
        /// Picks the empty-state message by checking causes in order: not elevated, then a static
        /// or non-live scan (which keeps the generic text), then the Security log missing from the
        /// scan, then a remote target, and finally the local audit policy.
        /// </summary>
        void SetLogonEmptyText()
        {
            logEmptyTitle.Text = "No logon events in this scan";
            logEmptyBody.Text = "This page needs the Security log. Make sure it is included in Scan options, EventLens runs as Administrator, and Logon auditing is enabled on the PC.";
            if (!isAdmin) {
                logEmptyBody.Text = "EventLens is not running as Administrator, so it cannot read the Security log where logons are recorded. Close it and run it as Administrator.";
                return;
            }
            if (isStatic || !scan.Live) return;
            if (!scan.Logs.Contains("Security")) {
                logEmptyBody.Text = "The Security log is not included in this scan. Open Scan options and tick 'Security'.";
                return;
            }
            // A remote computer with no logon events most likely has auditing turned off.
            bool local = scan.Targets().All(c => c == null);
            if (!local) {
                logEmptyBody.Text = "No logon events were found on the remote computer(s). Logon auditing is probably turned off there. Run 'auditpol /get /subcategory:\"{0CCE9215-69AE-11D9-BED3-505054503030}\"' on that computer to check.";
                return;
            }
            // Local scan: check the audit policy.
            int f = AuditCheck.Query(AuditCheck.Logon);
            string st = AuditCheck.State(f, true, true);
            // Only the Off and partly-on states replace the title. Any other state keeps the
            // generic text set above.
            if (st == "Off" || st == "Partly on") {
                logEmptyTitle.Text = "⚠  Logon auditing is " + (st == "Off" ? "not enabled" : "only partly enabled") + " on this PC";
                // Per this text, a flags value of 2 means successful sign-ins are not being
                // recorded and 1 means failed ones are not. Any other value names neither.
                logEmptyBody.Text = "'Audit Logon' is set to " + AuditCheck.FlagsText(f)
                    + ", so Windows is not recording " + (f == 2 ? "successful " : f == 1 ? "failed " : "") + "sign-ins (events 4624 and 4625). Click 'How to enable auditing' for the steps, then Rescan.";
            }
        }

        RoleDef SvcRole
        {
            // svcTab is clamped into the catalog's index range: with five roles, -1 selects role 0
            // and 99 selects role 4.
            get { return RoleCatalog.All[Math.Max(0, Math.Min(RoleCatalog.All.Count - 1, svcTab))]; }
        }

        int SvcTileCount
        {
            // Tiles holds two entries per tile, and at most four tiles are used: 10 entries give 4
            // tiles, and 3 entries give 1.
            get { return Math.Min(4, SvcRole.Tiles.Length / 2); }
        }

        static Color ColorOf(string name)
        {
            // Unknown or null names fall back to the info colour.
            switch (name) { case "ok": return Theme.Ok; case "warn": return Theme.Warn; case "err": return Theme.Err; case "purple": return Theme.Purple; default: return Theme.Info; }
        }

        static bool TagMatches(string tileTags, string tag)
        {
            // Tags are '|'-separated and compared exactly, including case: "a|b" contains "b" but
            // not "B" or "a|".
            foreach (string t in tileTags.Split('|')) if (t == tag) return true;
            return false;
        }

    }

}
