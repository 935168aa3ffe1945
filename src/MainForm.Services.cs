/*
 * Builds and runs the Services page of the main window. One DataTable holds the log entries of
 * every server role, and a DataView sorted newest-first shows a slice of it chosen by the role
 * tab, an optional tile tag and the search box. Entries come from one of three places: a
 * background read of the live scan's machines, a single DHCP or NPS text file, or, for saved and
 * non-live scans, the loaded events. Each of these ends in FillServices, which reloads the table,
 * rebuilds the tabs and calls ApplySvcTab to set titles, tiles and headers and reapply the filter.
 * svcStale marks data that needs rereading, svcFilling mutes the tab handler while tabs are
 * rebuilt, and svcBw is shared by both loaders so a new read is refused while one is busy.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EventLens
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Must run before the other methods here do anything: they return early while dtSvc,
        /// btnSvcLoad, svcTiles[3] or the grid columns are still missing.
        /// </summary>
        void BuildServices(Panel host)
        {
            Panel pad = new Panel(); pad.Dock = DockStyle.Fill; pad.Padding = new Padding(22, 16, 22, 16);
            host.Controls.Add(pad);

            // One table for every service. "Service" is hidden and only used as a
            // row filter, so switching tabs does not throw the whole grid away.
            dtSvc = new DataTable();
            // Idx is filled in FillServices with the entry's position in svcData.Rows. Tag is
            // stored as "" rather than null.
            dtSvc.Columns.Add("Idx", typeof(int)); dtSvc.Columns.Add("Service", typeof(string)); dtSvc.Columns.Add("Tag", typeof(string));
            dtSvc.Columns.Add("Time", typeof(DateTime)); dtSvc.Columns.Add("Result", typeof(string));
            dtSvc.Columns.Add("Action", typeof(string)); dtSvc.Columns.Add("Who", typeof(string));
            dtSvc.Columns.Add("Address", typeof(string)); dtSvc.Columns.Add("Detail", typeof(string));
            dtSvc.Columns.Add("Computer", typeof(string)); dtSvc.Columns.Add("Origin", typeof(string));
            // Starts on the DHCP slice. ApplySvcFilter later replaces this filter, but the Time
            // DESC sort stays.
            viewSvc = new DataView(dtSvc); viewSvc.Sort = "Time DESC"; viewSvc.RowFilter = "Service = 'DHCP'";

            svcGridCard = new Card(); svcGridCard.Dock = DockStyle.Fill; svcGridCard.Padding = new Padding(1);
            // The grid is bound to the view, not the table, so changing RowFilter re-slices the
            // rows without refilling dtSvc.
            gridSvc = Ui.Grid(); gridSvc.DataSource = viewSvc;
            svcGridCard.Controls.Add(gridSvc);
            pad.Controls.Add(svcGridCard);

            // Shown instead of the grid when there are no service logs at all.
            svcEmptyCard = new Card(); svcEmptyCard.Dock = DockStyle.Fill;
            // Hidden at first. This card and the grid card are both Fill-docked in the same panel.
            svcEmptyCard.Stripe = Theme.Warn; svcEmptyCard.Visible = false;
            svcEmptyTitle = Ui.Lbl("", Theme.FH2, Theme.Text); svcEmptyTitle.Location = new Point(26, 24);
            svcEmptyCard.Controls.Add(svcEmptyTitle);
            svcEmptyBody = Ui.Lbl("", Theme.F, Theme.Muted); svcEmptyBody.AutoSize = false;
            svcEmptyBody.Location = new Point(27, 58); svcEmptyBody.Size = new Size(800, 118);
            svcEmptyCard.Controls.Add(svcEmptyBody);
            Button bHow = Ui.Btn("How to turn on logging", true); bHow.Location = new Point(26, 184); bHow.Width = 200;
            bHow.Click += delegate { ShowSvcGuide(); };
            svcEmptyCard.Controls.Add(bHow);
            svcEmptyHow = bHow;
            // Shortcuts that search the Events page by role.
            svcRoleSearch = new FlowLayoutPanel();
            svcRoleSearch.Location = new Point(26, 232); svcRoleSearch.Size = new Size(840, 84);
            svcRoleSearch.WrapContents = true; svcRoleSearch.Visible = false;
            Label rsLbl = Ui.Lbl("Search the Events page:", Theme.FB, Theme.Text);
            rsLbl.Margin = new Padding(0, 8, 10, 0);
            svcRoleSearch.Controls.Add(rsLbl);
            // Each button's text is also the search text it puts on the Events page.
            foreach (string s in new[] { "role:dhcp", "role:dns", "role:file", "role:nps", "role:ad", "role:iis", "role:print", "role:hyperv" }) {
                Button rb = Ui.Btn(s, false); rb.Width = 110; rb.Margin = new Padding(0, 0, 8, 6);
                // Since C# 5 a foreach variable is fresh on each pass, so every button captures
                // its own string, for example "role:dns". The filters are cleared before the text
                // is set, so the role search is not narrowed by earlier filters.
                rb.Click += delegate { ShowPage(1); ClearEventFilters(); txtSearch.Text = s; txtSearch.Focus(); };
                svcRoleSearch.Controls.Add(rb);
            }
            svcEmptyCard.Controls.Add(svcRoleSearch);
            Button bOpts = Ui.Btn("Scan options...", false); bOpts.Location = new Point(236, 184); bOpts.Width = 130;
            bOpts.Click += delegate { OpenOptions(); };
            svcEmptyCard.Controls.Add(bOpts);
            Button bAgain = Ui.Btn("Reload", false); bAgain.Location = new Point(376, 184); bAgain.Width = 90;
            bAgain.Click += delegate { StartServiceLoad(); };
            svcEmptyCard.Controls.Add(bAgain);
            pad.Controls.Add(svcEmptyCard);

            // Gap between the grid and the detail box.
            Panel gap = new Panel(); gap.Dock = DockStyle.Bottom; gap.Height = 10; pad.Controls.Add(gap);

            svcDetailCard = new Card(); svcDetailCard.Dock = DockStyle.Bottom; svcDetailCard.Height = 190;
            svcDetailCard.Padding = new Padding(16, 10, 12, 10);
            rtSvc = Ui.ReadBox();
            svcDetailCard.Controls.Add(rtSvc);
            pad.Controls.Add(svcDetailCard);

            // --- Filter bar: search on the left, actions on the right
            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 46;
            // The top-docked panels are added from the bottom up. WinForms docks the last-added
            // control first, so headStats, added last, sits at the very top and this bar sits
            // lowest, just above the grid.
            pad.Controls.Add(bar);
            svcFilterBar = bar;
            txtSvcSearch = new TextBox(); txtSvcSearch.Location = new Point(0, 10); txtSvcSearch.Width = 260;
            txtSvcSearch.BackColor = Theme.Input; txtSvcSearch.ForeColor = Theme.Text;
            bar.Controls.Add(txtSvcSearch);
            // Touching Handle forces the native text box to be created. Any exception from the
            // native call is swallowed, so the search box still works without the hint text.
            try { SendMessage(txtSvcSearch.Handle, 0x1501, (IntPtr)1, "Search name, user, IP, MAC, share..."); } catch { }
            chkSvcProblems = new CheckBox(); chkSvcProblems.Text = "Problems only";
            chkSvcProblems.AutoSize = true; chkSvcProblems.Location = new Point(276, 13);
            chkSvcProblems.ForeColor = Theme.Text; chkSvcProblems.Font = Theme.F;
            // The check box filters straight away; only typing goes through the timer.
            chkSvcProblems.CheckedChanged += delegate { ApplySvcFilter(); };
            bar.Controls.Add(chkSvcProblems);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Right; actions.Width = 470;
            // Flowing right to left puts the first-added button, btnSvcLoad, at the far right,
            // with bGuide leftmost.
            actions.FlowDirection = FlowDirection.RightToLeft; actions.WrapContents = false;
            actions.Padding = new Padding(0, 4, 0, 0);
            bar.Controls.Add(actions);
            btnSvcLoad = Ui.Btn("Reload service logs", true); btnSvcLoad.Width = 160;
            btnSvcLoad.Click += delegate { StartServiceLoad(); };
            btnSvcFile = Ui.Btn("Open log file...", false); btnSvcFile.Width = 130;
            btnSvcFile.Click += delegate { OpenSvcFile(); };
            Button bGuide = Ui.Btn("How to turn on", false); bGuide.Width = 130;
            bGuide.Click += delegate { ShowSvcGuide(); };
            actions.Controls.Add(btnSvcLoad); actions.Controls.Add(btnSvcFile); actions.Controls.Add(bGuide);

            svcTimer.Interval = 300;
            // The timer stops itself on Tick, so each pause in typing filters only once.
            svcTimer.Tick += delegate { svcTimer.Stop(); ApplySvcFilter(); };
            txtSvcSearch.TextChanged += delegate { svcTimer.Stop(); svcTimer.Start(); };

            // --- Summary tiles
            FlowLayoutPanel tilesRow = new FlowLayoutPanel(); tilesRow.Dock = DockStyle.Top; tilesRow.Height = 104;
            tilesRow.WrapContents = false;
            pad.Controls.Add(tilesRow);
            svcTilesPanel = tilesRow;
            for (int i = 0; i < 4; i++) {
                // A for-loop variable is shared by all passes. Without this copy every tile's
                // handler would see i after the loop ends, which is 4, and ToggleSvcTile would
                // ignore the click.
                int keep = i;
                svcTiles[i] = NewTile("", Theme.Accent);
                svcTiles[i].Click += delegate { ToggleSvcTile(keep); };
                tilesRow.Controls.Add(svcTiles[i]);
            }
            Ui.FluidTiles(tilesRow);
            Panel gAudit = new Panel(); gAudit.Dock = DockStyle.Top; gAudit.Height = 10; pad.Controls.Add(gAudit);

            // --- "can't see everything" card, between the tiles and the grid
            svcAuditCard = new Card();
            svcAuditCard.Dock = DockStyle.Top; svcAuditCard.Height = 66;
            svcAuditCard.Stripe = Theme.Warn; svcAuditCard.BackColor = Theme.WarnTint;
            lblSvcAuditTitle = Ui.Lbl("", Theme.FB, Theme.Warn); lblSvcAuditTitle.Location = new Point(18, 9);
            svcAuditCard.Controls.Add(lblSvcAuditTitle);
            lblSvcAuditBody = Ui.Lbl("", Theme.FSmall, Theme.Text);
            lblSvcAuditBody.AutoSize = false; lblSvcAuditBody.AutoEllipsis = true;
            lblSvcAuditBody.Location = new Point(19, 31); lblSvcAuditBody.Size = new Size(600, 30);
            lblSvcAuditBody.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            svcAuditCard.Controls.Add(lblSvcAuditBody);
            Button bEnable = Ui.Btn("How to enable", true); bEnable.Width = 140;
            bEnable.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bEnable.Click += delegate { ShowSvcGuide(); };
            svcAuditCard.Controls.Add(bEnable);
            // Keeps the button 16 px from the right edge and ends the label 30 px before the
            // button, but never narrower than 200. Example: card width 900 and button width 140
            // put the button at x 744 and make the label 714 wide.
            svcAuditCard.Resize += delegate {
                bEnable.Location = new Point(svcAuditCard.Width - bEnable.Width - 16, 17);
                lblSvcAuditBody.Width = Math.Max(200, bEnable.Left - 30);
            };
            svcAuditCard.Visible = false;
            gAudit.Visible = false;
            // The spacer is kept with the card so both can be shown or hidden together.
            svcAuditGap = gAudit;
            pad.Controls.Add(svcAuditCard);

            // Gap above the tabs.
            Panel gTabs = new Panel(); gTabs.Dock = DockStyle.Top; gTabs.Height = 12;
            pad.Controls.Add(gTabs);
            svcTabGap = gTabs;

            // --- Tabs: one per service in the last scan.
            svcTabs = new TabStrip();
            svcTabs.Dock = DockStyle.Top;
            svcTabs.Items = new string[0];
            // The strip's index is a position among the visible tabs, not a catalog index.
            svcTabs.SelectedChanged += delegate(int i)
            {
                // Set by FillServices while it replaces Items and Selected, so a rebuild does not
                // count as a user choice.
                if (svcFilling) { return; }
                // svcVisible maps tab position to catalog index. If the scan found catalog roles 0
                // and 3, svcVisible is [0, 3], and picking the second tab sets svcTab to 3.
                // Out-of-range indexes leave svcTab as it was.
                if (i >= 0 && i < svcVisible.Count) { svcTab = svcVisible[i]; }
                // A tile tag belongs to one role, so any tab change drops it.
                svcTileTag = null;
                ApplySvcTab();
            };
            pad.Controls.Add(svcTabs);

            // --- Status bar + title, above the tabs
            Panel headStats = new Panel(); headStats.Dock = DockStyle.Top; headStats.Height = 98;
            pad.Controls.Add(headStats);
            Label hTitle = Ui.Lbl("Service logs", Theme.FH1, Theme.Text);
            hTitle.Location = new Point(0, 4);
            headStats.Controls.Add(hTitle);
            lblSvcSub = Ui.Lbl("", Theme.F, Theme.Muted); lblSvcSub.Location = new Point(2, 42);
            headStats.Controls.Add(lblSvcSub);
            lblSvcStatus = Ui.Lbl("Open this page to see the logs of the server roles installed on the scanned computers.", Theme.FSmall, Theme.Muted);
            lblSvcStatus.Location = new Point(2, 62);
            headStats.Controls.Add(lblSvcStatus);
            // ShowSvcNotes does nothing when there are no notes, so the click only acts once
            // FillServices has marked the label as clickable.
            lblSvcStatus.Click += delegate { ShowSvcNotes(); };
            lblSvcTop = Ui.Lbl("", Theme.FSmallB, Theme.Err); lblSvcTop.Location = new Point(2, 79);
            headStats.Controls.Add(lblSvcTop);

            // Colour the Result column as pills.
            gridSvc.CellPainting += delegate(object s, DataGridViewCellPaintingEventArgs e) {
                // Header cells (index -1) and every column but Result keep the default painting.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 ||
                    gridSvc.Columns[e.ColumnIndex].Name != "Result") { return; }
                // The background is painted with selection state first, so selected rows still
                // highlight around the pill. Handled stops the default text from being drawn over
                // it.
                e.PaintBackground(e.CellBounds, true);
                string rv = Convert.ToString(e.Value);
                Ui.PaintPill(e.Graphics, e.CellBounds, rv, SvcResultColor(rv), SvcResultTint(rv));
                e.Handled = true;
            };
            gridSvc.CellFormatting += delegate(object s, DataGridViewCellFormattingEventArgs e) {
                // Rows are read from viewSvc because the grid is bound to it. The bound check
                // skips indexes past the view's end.
                if (e.RowIndex < 0 || e.RowIndex >= viewSvc.Count) { return; }
                string r = viewSvc[e.RowIndex]["Result"] as string;
                // Every cell of a Problem or Denied row gets the critical background, in addition
                // to the red pill.
                if (r == "Problem" || r == "Denied") { e.CellStyle.BackColor = Theme.RowCrit; }
            };
            gridSvc.SelectionChanged += delegate { ShowSvcDetail(); };

            // Dock order: the Fill card goes to the front so it takes what the docked panels leave.
            pad.Controls.SetChildIndex(svcGridCard, 0);
            // Sets headers, tiles and the filter once every control exists.
            ApplySvcTab();
        }

        // Pill colours for the Result column.
        static Color SvcResultColor(string v)
        {
            // Any value other than the four named ones, including an empty string, falls back to
            // the Info colour.
            switch (v)
            {
                case "OK":      return Theme.Ok;
                case "Warning": return Theme.Warn;
                case "Problem":
                case "Denied":  return Theme.Err;
                default:        return Theme.Info;
            }
        }
        /// <summary>
        /// Uses the same four cases as SvcResultColor, so a pill's text colour and fill always come
        /// from the same family.
        /// </summary>
        static Color SvcResultTint(string v)
        {
            switch (v)
            {
                case "OK":      return Theme.OkTint;
                case "Warning": return Theme.WarnTint;
                case "Problem":
                case "Denied":  return Theme.ErrTint;
                default:        return Theme.InfoTint;
            }
        }

        // The selected role's tile colours.
        Color[] SvcTileColors()
        {
            RoleDef d = SvcRole;
            Color[] cs = new Color[4];
            // Roles with fewer than four tile colours are padded with "info". A role listing two
            // colours gets info for tiles 2 and 3.
            for (int i = 0; i < 4; i++)
                cs[i] = ColorOf(i < d.TileColors.Length ? d.TileColors[i] : "info");
            return cs;
        }

        void EnsureServices()
        {
            // Only reloads when the data is marked stale and no read is running, so opening the
            // page again does not restart a read that is still going.
            if (svcStale)
            {
                if (svcBw == null || !svcBw.IsBusy) { StartServiceLoad(); }
            }
        }

        // Called when a new scan is loaded/finished. The Events page is usable straight
        // away; the service entries are an extra query, so read them when someone is
        // actually looking at the page - unless they already are.
        void ServicesScanChanged(bool silent)
        {
            // A silent change only marks the data stale. The read then waits for a later
            // EnsureServices call or the check at the end of a running load.
            svcStale = true;
            if (!silent && currentPage == 4) { StartServiceLoad(); }
        }

        void StartServiceLoad()
        {
            // Returns before the page is built or while any read, including a file read, is busy.
            // In that case svcStale is left as it was.
            if (btnSvcLoad == null || (svcBw != null && svcBw.IsBusy)) { return; }
            // Cleared before the read starts, so a scan change during the read sets it true again,
            // and the completion handler sees this and reads once more.
            svcStale = false;
            // Start time for the elapsed seconds shown in progress and final status text.
            svcT0 = DateTime.Now;

            if (isStatic || !scan.Live)
            {
                // Saved scans and sample data have no live machines.
                bool demo = isStatic && scanDescription != null && scanDescription.StartsWith("DEMO");
                // Both paths here run on the UI thread without a worker. A missing event list is
                // treated as empty.
                svcData = demo ? ServiceLogs.Demo() : ServiceLogs.FromEvents(events ?? new List<EvRow>(), scanDescription ?? "");
                FillServices(demo
                    ? "Demo data: fake DHCP, DNS, file server, NPS and Active Directory entries for exploring this page."
                    : "Built from the loaded " + (isStatic ? "saved scan" : "event file") + ". Only events inside it are shown; log files are not read.");
                return;
            }

            // The config is built here on the UI thread and handed to the worker as its argument,
            // so the worker does not read scan itself.
            SvcConfig cfg = ServiceLogs.ConfigFrom(scan);

            svcBw = new BackgroundWorker();
            svcBw.WorkerReportsProgress = true;
            svcBw.WorkerSupportsCancellation = true;
            svcBw.DoWork += delegate(object s, DoWorkEventArgs e) {
                // Runs on the worker thread. Load gets the worker so it can report progress and
                // check for cancellation.
                e.Result = ServiceLogs.Load((SvcConfig)e.Argument, (BackgroundWorker)s);
            };
            svcBw.ProgressChanged += delegate(object s, ProgressChangedEventArgs e) {
                // ProgressPercentage carries an entry count, not a percentage. A state of "Reading
                // DHCP" with 1234 entries after 7 s shows "Reading DHCP   (1,234 entries, 7 s)".
                lblSvcStatus.Text = Convert.ToString(e.UserState) + "   (" + e.ProgressPercentage.ToString("N0") + " entries, " +
                                    ((int)(DateTime.Now - svcT0).TotalSeconds).ToString() + " s)";
            };
            svcBw.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
                // The buttons are re-enabled on every outcome: error, cancel or success.
                btnSvcLoad.Enabled = true; btnSvcFile.Enabled = true;
                lblSvcStatus.ForeColor = Theme.Muted;
                if (e.Error != null)
                {
                    // On error svcData keeps the previous result.
                    lblSvcStatus.Text = "Could not read service logs: " + e.Error.Message;
                    svcStale = true;        // try again next time the page is opened
                    return;
                }
                SvcResult r = e.Result as SvcResult;
                // A null result is treated as a cancel, and the data is marked stale so opening
                // the page again retries.
                if (r == null) { lblSvcStatus.Text = "Cancelled."; svcStale = true; return; }
                svcData = r;
                FillServices(null);
                // Picks up a scan change that arrived while the read was running.
                if (svcStale && currentPage == 4) { StartServiceLoad(); }
            };
            // Both loaders are disabled while this read runs; the completion handler turns them
            // back on.
            btnSvcLoad.Enabled = false; btnSvcFile.Enabled = false;
            lblSvcStatus.ForeColor = Theme.Muted;
            lblSvcStatus.Text = "Reading service logs from " + cfg.Description + " ...";
            svcBw.RunWorkerAsync(cfg);
        }

        // Open a single DHCP audit log or an NPS log without scanning. Picking one of
        // these switches the page to that file: it only holds that role's entries, so
        // that tab is selected on the way in and the tile filter is cleared.
        void OpenSvcFile()
        {
            // Refuses while a live read or another file read is running.
            if (svcBw != null && svcBw.IsBusy) return;
            string file;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Open a DHCP audit log or NPS log file";
                dlg.Filter = "DHCP / NPS log files (*.log)|*.log|All files|*.*";
                // Cancelling the dialog leaves the page and its data untouched.
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                file = dlg.FileName;
            }
            svcT0 = DateTime.Now;
            // No progress reporting, so the status shows only the starting text until the read
            // ends.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += delegate(object s, DoWorkEventArgs e) {
                e.Result = ServiceLogs.FromTextFile(Convert.ToString(e.Argument), (BackgroundWorker)s);
            };
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
                btnSvcLoad.Enabled = true; btnSvcFile.Enabled = true; Cursor = Cursors.Default;
                if (e.Error != null)
                {
                    lblSvcStatus.Text = "Could not read the file.";
                    MessageBox.Show(this, "Could not read the file: " + e.Error.Message, "EventLens");
                    return;
                }
                SvcResult r = e.Result as SvcResult;
                if (r == null) { lblSvcStatus.Text = "Cancelled."; return; }
                svcData = r;
                svcStale = false;
                // The file holds exactly one service, so open the tab that shows it.
                svcTab = Math.Max(0, RoleCatalog.IndexOf(Path.GetFileName(file).StartsWith("dhcp", StringComparison.OrdinalIgnoreCase) ? "DHCP" : "NPS"));
                svcTileTag = null;
                FillServices("Showing the file " + Path.GetFileName(file) + ". Click Reload service logs to go back to live logs.");
            };
            // Stored in svcBw so StartServiceLoad and a second OpenSvcFile wait for this read.
            svcBw = worker;
            btnSvcLoad.Enabled = false; btnSvcFile.Enabled = false; Cursor = Cursors.WaitCursor;
            lblSvcStatus.ForeColor = Theme.Muted;
            lblSvcStatus.Text = "Reading " + Path.GetFileName(file) + " ...";
            worker.RunWorkerAsync(file);
        }

        void FillServices(string note)
        {
            // Nothing to show before the page is built or before the first load.
            if (dtSvc == null || svcData == null) { return; }
            dtSvc.Clear();
            // BeginLoadData suspends notifications and index upkeep during the bulk add;
            // EndLoadData turns them back on.
            dtSvc.BeginLoadData();
            for (int i = 0; i < svcData.Rows.Count; i++)
            {
                SvcRow r = svcData.Rows[i];
                dtSvc.Rows.Add(i, r.Service, r.Tag ?? "", r.Time, r.Result, r.Action, r.Who, r.Address, r.Detail, r.Computer, r.Origin);
            }
            dtSvc.EndLoadData();

            // One tab per service the scan found, in catalog order. If the one that was
            // open has nothing, go back to the first that does.
            svcVisible.Clear();
            List<string> tabLabels = new List<string>();
            // Walking the catalog keeps the tabs in catalog order, whatever order svcData.Roles is
            // in.
            for (int i = 0; i < RoleCatalog.All.Count; i++)
            {
                string key = RoleCatalog.All[i].Key;
                if (!svcData.Roles.Contains(key)) { continue; }
                svcVisible.Add(i);
                // Each label shows the role's entry count, for example "DHCP  (1,204)". The count
                // scans every row once per role found.
                tabLabels.Add(RoleCatalog.All[i].Name + "  (" + svcData.Rows.Count(x => x.Service == key).ToString("N0") + ")");
            }
            // When no role was found, svcTab and the tile tag are left unchanged.
            if (svcVisible.Count > 0 && !svcVisible.Contains(svcTab)) { svcTab = svcVisible[0]; svcTileTag = null; }
            svcFilling = true;
            // The finally block resets svcFilling even if setting the strip throws. With no
            // visible tabs, IndexOf returns -1 and Selected becomes 0.
            try { svcTabs.Items = tabLabels.ToArray(); svcTabs.Selected = Math.Max(0, svcVisible.IndexOf(svcTab)); }
            finally { svcFilling = false; }
            svcTabs.Invalidate();

            // A caller's note replaces the default text, for example "Read 5,000 entries from the
            // scan in 2.3 s."
            string status = note ?? ("Read " + svcData.Rows.Count.ToString("N0") + " entries from " + svcData.Description +
                                     " in " + (DateTime.Now - svcT0).TotalSeconds.ToString("0.0") + " s.");
            // Notes make the label look clickable through the hand cursor and accent colour;
            // without notes both are reset.
            if (svcData.Notes.Count > 0) { status += "   ⓘ " + svcData.Notes.Count + " message(s) - click to read"; lblSvcStatus.Cursor = Cursors.Hand; lblSvcStatus.ForeColor = Theme.Accent; }
            else { lblSvcStatus.Cursor = Cursors.Default; lblSvcStatus.ForeColor = Theme.Muted; }
            lblSvcStatus.Text = status;
            ApplySvcTab();
        }

        void ShowSvcNotes()
        {
            if (svcData == null || svcData.Notes.Count == 0) { return; }
            // Repeated notes are shown once, with a blank line between messages.
            MessageBox.Show(this, string.Join("\r\n\r\n", svcData.Notes.Distinct().ToArray()), "Service logs - messages");
        }

        void ShowSvcGuide()
        {
            // svcData may still be null here when no load has finished.
            FixGuide g = ServiceLogs.EnableGuide(SvcRole.Key, svcData);
            using (FixForm f = new FixForm(g, SvcRole.Name + " logs on the Services page")) { f.ShowDialog(this); }
        }

        // Rebuild the titles, the summary tiles and the columns for the
        // selected service. The grid shows every service; this only changes the view.
        void ApplySvcTab()
        {
            // Returns until BuildServices has created the tiles and the subtitle label.
            if (svcTiles[3] == null || lblSvcSub == null) { return; }
            // The subtitle is left blank when the last load found no roles.
            lblSvcSub.Text = svcVisible.Count > 0 ? SvcRole.Sub : "";
            Color[] cols = SvcTileColors();
            string[] tiles = SvcRole.Tiles;
            // Tiles holds caption and tag pairs: tile k uses Tiles[2k] as its caption and
            // Tiles[2k+1] as its filter tag. Tile 1 uses Tiles[2] and Tiles[3].
            int n = SvcTileCount;
            for (int i = 0; i < 4; i++)
            {
                // Tiles past the role's count are hidden, not removed, so their click handlers
                // stay in place.
                svcTiles[i].Visible = i < n;
                if (i < n) { svcTiles[i].Caption = tiles[i * 2]; svcTiles[i].Col = cols[i]; }
            }
            // Headers are set before filtering, so the rows that show already carry the new role's
            // headers.
            SetupSvcColumns();
            ApplySvcFilter();
        }

        // Idx, Service and Tag are only used for filtering; the other headers
        // come from the selected service.
        void SetupSvcColumns()
        {
            // The bound grid makes its columns from the table, so this returns until those columns
            // exist.
            if (gridSvc == null || gridSvc.Columns.Count == 0 || gridSvc.Columns["Idx"] == null) { return; }
            foreach (string hide in new[] { "Idx", "Service", "Tag" })
                gridSvc.Columns[hide].Visible = false;
            // Only Time gets a fixed display format.
            gridSvc.Columns["Time"].Width = 150;            gridSvc.Columns["Time"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
            gridSvc.Columns["Result"].Width = 96;
            gridSvc.Columns["Action"].Width = 230;
            gridSvc.Columns["Who"].Width = 190;
            gridSvc.Columns["Address"].Width = 150;
            // Detail takes whatever width the fixed columns leave, down to 160.
            gridSvc.Columns["Detail"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; gridSvc.Columns["Detail"].MinimumWidth = 160;
            gridSvc.Columns["Computer"].Width = 110;
            gridSvc.Columns["Origin"].Width = 120;
            // What the column is called depends on the service.
            gridSvc.Columns["Action"].HeaderText = "What happened";
            // Cols holds three headers in order: Who, Address, Detail.
            gridSvc.Columns["Who"].HeaderText = SvcRole.Cols[0];
            gridSvc.Columns["Address"].HeaderText = SvcRole.Cols[1];
            gridSvc.Columns["Detail"].HeaderText = SvcRole.Cols[2];
            gridSvc.Columns["Origin"].HeaderText = "Source";
        }

        void ToggleSvcTile(int k)
        {
            // Ignores clicks on tiles the selected role does not use.
            if (k >= SvcTileCount) { return; }
            string tag = SvcRole.Tiles[k * 2 + 1];
            // Clicking the active tile clears the tag; clicking a different tile replaces it.
            svcTileTag = svcTileTag == tag ? null : tag;   // click again to clear
            ApplySvcFilter();
        }
    }
}
