/*
 * Builds the main window's header and status strip, switches between content pages, and runs
 * event-log scans on a BackgroundWorker. Rescan turns the scan settings into a config and runs
 * Reader.Load off the UI thread. ScanDone then passes the result to ApplyLoaded, which swaps in
 * the new event list and refreshes every view; saved snapshots and demo data go straight to
 * ApplyLoaded with isStatic set. The fields bw, silentScan, t0 and scanDescription carry state
 * from the start of a scan to its completion handler, so a second scan is refused while bw.IsBusy.
 * The auto-refresh choice, sidebar state and window size persist through Settings, which is
 * written on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

namespace EventLens
{
    partial class MainForm : Form
    {
        // ---- layout: header ----
        void BuildHeader()
        {
            header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 86;
            header.BackColor = Theme.Chrome;
            Controls.Add(header);

            // A one-pixel panel docked to the header's bottom edge serves as its border line.
            Panel headRule = new Panel();
            headRule.Dock = DockStyle.Bottom;
            headRule.Height = 1;
            headRule.BackColor = Theme.Border;
            header.Controls.Add(headRule);

            // sidebar collapse toggle (titles + dividers)
            NavItem navToggle = new NavItem();
            navToggle.Glyph = "\uE700"; navToggle.Fallback = "≡";
            navToggle.Size = new Size(44, 42); navToggle.Location = new Point(7, 14);
            // The toggle flips the state currently shown (navCollapsed), not the stored
            // preference, and records the result as the user's own choice. That way the next click
            // always reverses what is on screen.
            navToggle.Click += (s, e) =>
            {
                navUserCollapsed = !navCollapsed;
                Settings.SetBool("nav.collapsed", navUserCollapsed);
                UpdateNavState(true);
            };
            navTip.SetToolTip(navToggle, "Show or hide the menu names");
            header.Controls.Add(navToggle);

            LogoMark logo = new LogoMark();
            logo.Location = new Point(60, 14);
            header.Controls.Add(logo);

            Label title = Ui.Lbl("EventLens", Theme.FH1, Theme.Text);
            title.Location = new Point(108, 8);
            header.Controls.Add(title);

            Label tag = Ui.Lbl("Understand your Windows event logs", Theme.FSmall, Theme.Muted);
            header.Controls.Add(tag);
            // The tag is placed 14 px after the title and vertically centred on it, then nudged
            // down 3 px. For example, with a title 40 px high and a tag 16 px high, Top = 8 + 12 +
            // 3 = 23.
            tag.Location = new Point(title.Right + 14, title.Top + (title.Height - tag.Height) / 2 + 3);

            // clickable signature, opens the creator's site in the default browser
            string sig = "by ZaldaTec Valtaro  |  EvreBex Services LLP";
            // The whole signature text is one link, and any failure to launch the browser is
            // ignored so the click can never throw.
            LinkLabel credit = new LinkLabel();
            credit.Text = sig;
            credit.Font = Theme.FSmallB;
            credit.AutoSize = true;
            credit.BackColor = Color.Transparent;
            credit.LinkColor = Theme.Accent;
            credit.ActiveLinkColor = Theme.Text;
            credit.VisitedLinkColor = Theme.Accent;
            credit.LinkBehavior = LinkBehavior.HoverUnderline;
            credit.Cursor = Cursors.Hand;
            credit.Location = new Point(112, 40);
            header.Controls.Add(credit);
            credit.Links.Add(0, sig.Length, "https://evrebex.com/");
            credit.LinkClicked += (s, le) =>
            {
                try { Process.Start("https://evrebex.com/"); } catch { }
            };

            // AutoSize is switched off so the label keeps a fixed height and ellipsizes long
            // descriptions. Its width is recomputed by the resize handler below.
            lblScanInfo = Ui.Lbl("", Theme.FSmall, Theme.Muted);
            lblScanInfo.Location = new Point(112, 62);
            header.Controls.Add(lblScanInfo);
            lblScanInfo.AutoSize = false;
            lblScanInfo.Size = new Size(500, 18);
            lblScanInfo.AutoEllipsis = true;

            // With RightToLeft flow, the first control added sits at the far right. btnMore is
            // therefore rightmost and lblNew leftmost. GrowAndShrink lets the group's Left edge
            // move when Cancel appears or hides.
            FlowLayoutPanel right = new FlowLayoutPanel();
            right.Dock = DockStyle.Right;
            right.AutoSize = true;
            right.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            right.FlowDirection = FlowDirection.RightToLeft;
            right.WrapContents = false;
            right.Padding = new Padding(0, 18, 14, 0);
            header.Controls.Add(right);

            btnMore = Ui.Btn("More ▾", false);
            btnMore.Width = 84; btnMore.Click += (s, e) => ShowMoreMenu();
            btnOptions = Ui.Btn("Scan options...", true);
            btnOptions.Width = 126; btnOptions.Click += (s, e) => OpenOptions();
            btnRescan = Ui.Btn("Rescan", false);
            btnRescan.Width = 80; btnRescan.Click += (s, e) => Rescan(false);
            btnCancel = Ui.Btn("Cancel", false);
            btnCancel.Width = 76; btnCancel.Visible = false;
            // Cancel only requests cancellation. ScanDone reports the outcome once the worker
            // actually finishes.
            btnCancel.Click += (s, e) => { if (bw != null && bw.IsBusy) { bw.CancelAsync(); SetStatus("Cancelling ..."); } };

            cmbAuto = new ComboBox();
            cmbAuto.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAuto.Width = 84;
            cmbAuto.Margin = new Padding(3, 5, 3, 0);
            cmbAuto.Items.AddRange(new object[] { "Off", "15 s", "30 s", "1 min", "5 min" });
            // The stored index is clamped to 0..4 so a bad setting cannot select past the five
            // items. A missing setting gives 0, which is "Off".
            cmbAuto.SelectedIndex = Math.Max(0, Math.Min(4, Settings.GetInt("auto", 0)));
            // The handler is attached after the initial index is set, so loading the setting does
            // not fire it. SetAutoRefresh is called explicitly further down instead.
            cmbAuto.SelectedIndexChanged += (s, e) => SetAutoRefresh();
            Label la = Ui.Lbl("Auto-refresh", Theme.FSmall, Theme.Muted);
            la.Margin = new Padding(10, 9, 0, 0);
            la.AutoSize = false;
            la.TextAlign = ContentAlignment.MiddleRight;
            // keep the width and height matched to the current font so the text is never
            // cut off when the font changes
            Action sizeAuto = () =>
            {
                // The label is measured without padding on a single line, then given 10 px extra
                // width. Its height follows the font height plus 4.
                la.Width = TextRenderer.MeasureText("Auto-refresh", la.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 10;
                la.Height = la.Font.Height + 4;
            };
            sizeAuto();
            la.FontChanged += (s, e) => sizeAuto();
            lblNew = Ui.Lbl("", Theme.FSmallB, Theme.Accent);
            lblNew.Margin = new Padding(0, 9, 12, 0);
            lblNew.Visible = false;
            // lblNew shows or hides itself from its text, so callers only set Text, and an empty
            // string hides it.
            lblNew.TextChanged += (s, e) => lblNew.Visible = lblNew.Text.Length > 0;

            right.Controls.Add(btnMore);
            right.Controls.Add(btnOptions);
            right.Controls.Add(btnRescan);
            right.Controls.Add(btnCancel);
            right.Controls.Add(cmbAuto);
            right.Controls.Add(la);
            right.Controls.Add(lblNew);
            // Starts or stops autoTimer according to the restored selection, so the timer must
            // already exist when the header is built.
            SetAutoRefresh();

            // The tagline is hidden when the header is 1260 px wide or less. lblScanInfo stretches
            // to stop 12 px short of the button group, with a 120 px minimum. For example, if
            // right.Left is 900, the width is 900 - 112 - 12 = 776.
            EventHandler resize = (s, e) =>
            {
                tag.Visible = header.Width > 1260;
                lblScanInfo.Width = Math.Max(120, right.Left - lblScanInfo.Left - 12);
            };
            // The handler runs on header resize and on any size or position change of the button
            // group, because showing Cancel widens that group. It is also run once now to set the
            // initial layout.
            header.Resize += resize;
            right.SizeChanged += resize;
            right.LocationChanged += resize;
            resize(header, EventArgs.Empty);
        }

        void BuildStatus()
        {
            // The spring label takes all free width. The marquee bar stays hidden except while
            // SetBusy(true) is in effect.
            statusBar = new StatusStrip();
            statusBar.BackColor = Theme.Chrome;
            statusLbl = new ToolStripStatusLabel();
            statusLbl.Spring = true;
            statusLbl.TextAlign = ContentAlignment.MiddleLeft;
            statusLbl.ForeColor = Theme.Muted;
            prog = new ToolStripProgressBar();
            prog.Style = ProgressBarStyle.Marquee;
            prog.Visible = false;
            prog.Width = 140;
            statusBar.Items.Add(statusLbl);
            statusBar.Items.Add(prog);
            Controls.Add(statusBar);
        }

        void SetAutoRefresh()
        {
            // This array runs parallel to the combo items, mapping index to seconds. For example,
            // "1 min" is index 3, which gives 60, so Interval = 60000 ms. Math.Max guards against
            // SelectedIndex being -1.
            int[] secs = { 0, 15, 30, 60, 300 };
            int s = secs[Math.Max(0, cmbAuto.SelectedIndex)];
            Settings.Set("auto", cmbAuto.SelectedIndex.ToString());
            if (s == 0) { autoTimer.Stop(); return; }
            autoTimer.Interval = s * 1000;
            autoTimer.Start();
        }

        // ---- layout: navigation + content ----
        public void ShowPage(int i)
        {
            // The page counts as changing if it is a different page or if the target is hidden, so
            // reshowing a hidden current page also animates.
            bool pageChanges = (i != currentPage) || !pages[i].Visible;
            currentPage = i;
            Control pg = pages[i];
            content.SuspendLayout();
            // Every page is re-docked to Fill first, so a page left undocked by an interrupted
            // slide is restored.
            for (int k = 0; k < pages.Count; k++)
                if (pages[k].Dock != DockStyle.Fill) pages[k].Dock = DockStyle.Fill;
            // The slide runs only when it can be seen: the handle exists, the form is visible and
            // not minimized, and the content area is taller than 100 px.
            bool animate = pageChanges && IsHandleCreated && Visible && WindowState != FormWindowState.Minimized
                && content.ClientSize.Height > 100;
            if (animate)
            {
                // The new page is undocked and placed 22 px below its final position. The
                // animation then moves it up to 0.
                pg.Dock = DockStyle.None;
                pg.Bounds = new Rectangle(0, 22, content.ClientSize.Width, content.ClientSize.Height);
            }
            // Showing the new page and hiding the others inside SuspendLayout/ResumeLayout makes
            // the switch a single layout pass.
            pg.Visible = true;
            pg.BringToFront();
            for (int k = 0; k < pages.Count; k++)
                if (k != i) pages[k].Visible = false;
            content.ResumeLayout(true);

            if (animate)
            {
                Animator.Run(content, content, 190, t =>
                {
                    // If anything has re-docked the page (for example another ShowPage), the
                    // callback stops touching it. A finished animation, or a resize during the
                    // slide, snaps the page back to Fill.
                    if (pg.Dock != DockStyle.None) return;
                    if (t >= 1 || pg.Size != content.ClientSize) { pg.Dock = DockStyle.Fill; return; }
                    // The offset shrinks linearly with t. At t = 0.5, Top = round(22 × 0.5) = 11.
                    pg.Top = (int)Math.Round(22 * (1 - t));
                });
            }
            for (int k = 0; k < navButtons.Count; k++) navButtons[k].Selected = (k == i);
            if (i == 4) EnsureServices();   // lazy build: the Services page works the first time it is opened
        }

        // ---- status + scanning ----
        void SetStatus(string t) { statusLbl.Text = t; }

        void OnHotKey(object sender, KeyEventArgs e)
        {
            // F5 rescans and Ctrl+F jumps to the events page's search box. Ctrl+1..Ctrl+7 map to
            // page indexes 0..6 by subtracting D1; for example, Ctrl+3 gives D3 - D1 = 2.
            if (e.KeyCode == Keys.F5) { Rescan(false); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.F) { ShowPage(1); txtSearch.Focus(); txtSearch.SelectAll(); e.Handled = true; }
            else if (e.Control && e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D7) { ShowPage((int)e.KeyCode - (int)Keys.D1); e.Handled = true; }
        }

        void OnClosingMain(object sender, FormClosingEventArgs e)
        {
            // Closing asks a running scan to cancel and stops the timers. If a note edit is still
            // waiting on noteTimer, it is written for the event shown in the details first, so
            // typed text is not lost.
            if (bw != null && bw.IsBusy) bw.CancelAsync();
            autoTimer.Stop();
            searchTimer.Stop();
            if (noteTimer.Enabled)
            {
                noteTimer.Stop();
                if (detailEv != null) Bookmarks.Set(detailEv, txtNote.Text);
            }
            Settings.SetBool("win.max", WindowState == FormWindowState.Maximized);
            // Size is stored only in the Normal state, so a maximized or minimized size never
            // overwrites the restore size. Maximized is recorded separately.
            if (WindowState == FormWindowState.Normal)
            {
                Settings.Set("win.w", Width.ToString());
                Settings.Set("win.h", Height.ToString());
            }
            Settings.Save();
        }

        void OnShown(object sender, EventArgs e)
        {
            OnShownEvents();
            // A file given at startup takes the place of the first live scan. The .elsnap
            // extension opens a saved scan, and any other existing file is opened as an event log.
            if (!string.IsNullOrEmpty(startupFile) && File.Exists(startupFile))
            {
                if (startupFile.EndsWith(".elsnap", StringComparison.OrdinalIgnoreCase)) OpenSnapshot(startupFile);
                else OpenEvtx(startupFile);
                return;
            }
            Rescan(false);
        }

        bool ScanBusy()
        {
            // Returns true, and explains why in the status bar, when a scan is running. Callers
            // that would replace the events return early in that case.
            if (bw != null && bw.IsBusy) { SetStatus("A scan is running - cancel it or wait for it to finish first."); return true; }
            return false;
        }

        void OpenEvtx(string path)
        {
            if (ScanBusy()) return;
            // The scan settings are switched from live logs to this file before Rescan builds its
            // config from them.
            scan.Live = false;
            scan.FilePath = path;
            scan.TimeIndex = 6;
            Rescan(false);
        }

        void OpenOptions()
        {
            // Options are ignored during a scan. The auto-refresh timer is stopped so a tick
            // cannot start a scan while the dialog is open, and the finally block restarts it from
            // the combo even if the dialog throws.
            if (bw != null && bw.IsBusy) return;
            autoTimer.Stop();
            try
            {
                using (ScanOptionsForm f = new ScanOptionsForm(scan))
                    if (f.ShowDialog(this) == DialogResult.OK) Rescan(false);
            }
            finally { SetAutoRefresh(); }
        }

        void Rescan(bool silent)
        {
            if (bw != null && bw.IsBusy) return;
            LoadConfig cfg;
            // ToConfig can throw on invalid settings. A visible scan shows the message, while an
            // auto-refresh fails quietly.
            try { cfg = scan.ToConfig(); }
            catch (Exception ex) { if (!silent) MessageBox.Show(this, ex.Message, "EventLens"); return; }

            // These fields are read later by ScanDone and ApplyLoaded. isStatic is cleared because
            // the result comes from a real read.
            silentScan = silent;
            isStatic = false;
            scanDescription = cfg.Description;

            // A new worker is created for each scan. DoWork runs Reader.Load off the UI thread
            // with the config as its argument and hands it the worker.
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += (s, e) => e.Result = Reader.Load((LoadConfig)e.Argument, (BackgroundWorker)s);
            // ProgressChanged runs on the UI thread. UserState supplies the text and
            // ProgressPercentage carries an event count, not a percentage, giving text such as
            // "... (1200 events, 3s)".
            bw.ProgressChanged += (s, e) => SetStatus(string.Format("{0}   ({1} events, {2}s)", e.UserState, e.ProgressPercentage, (int)(DateTime.Now - t0).TotalSeconds));
            bw.RunWorkerCompleted += ScanDone;
            t0 = DateTime.Now;
            SetBusy(true);
            // Silent scans leave the current dashboard in place instead of showing the scanning
            // card.
            if (!silent) ShowScanning();
            bw.RunWorkerAsync(cfg);
        }

        void SetBusy(bool b)
        {
            btnOptions.Enabled = !b; btnRescan.Enabled = !b; btnMore.Enabled = !b;
            prog.Visible = b; btnCancel.Visible = b;
            // Buttons that would start another scan or change its settings are disabled while
            // busy. The "Scanning" text appears only for visible scans.
            if (b && !silentScan) lblScanInfo.Text = "Scanning ...";
        }

        void ScanDone(object sender, RunWorkerCompletedEventArgs e)
        {
            SetBusy(false);
            // A failure is handled before the cancel case. A visible scan shows the error and
            // redraws the dashboard, which ShowScanning had cleared.
            if (e.Error != null)
            {
                SetStatus("Error: " + e.Error.Message);
                if (!silentScan) { MessageBox.Show(this, e.Error.Message, "EventLens"); UpdateDashboard(); }
                return;
            }
            LoadResult res = e.Cancelled ? null : e.Result as LoadResult;
            // A cancelled scan and a result of the wrong type are both reported as cancelled.
            if (e.Cancelled || res == null)
            {
                SetStatus("Scan cancelled.");
                if (!silentScan) UpdateDashboard();
                return;
            }
            ApplyLoaded(res.Events, scanDescription, res.Errors, silentScan);
        }

        void ApplyLoaded(List<EvRow> list, string desc, List<string> errors, bool silent)
        {
            // prevMax is the latest time in the old list. DateTime.MinValue means nothing was
            // loaded before, which disables both filter keeping and the "new events" count.
            DateTime prevMax = events.Count == 0 ? DateTime.MinValue : events.Max(x => x.Time);
            // remember which event is selected so a background refresh does not bounce the view
            string keepKey = null; EvRow cur = CurrentEvent();
            if (cur != null) keepKey = Bookmarks.Key(cur);
            // remember an active incident set (from Logon Trail / Compare) so it survives the refresh
            HashSet<string> keepSet = null;
            string keepLabel = setLabel;
            // Only a silent refresh keeps the incident set. Its row indexes are turned into keys
            // using the old list, because the indexes may not match in the new one.
            if (silent && setIdx != null)
            {
                keepSet = new HashSet<string>();
                HashSet<int> idxs = new HashSet<int>(setIdx);
                foreach (EvRow x in events) if (idxs.Contains(x.Idx)) keepSet.Add(Bookmarks.Key(x));
            }
            events = list;
            scanDescription = desc;
            BuildTypeCounts();
            lblScanInfo.Text = desc + "   •   " + events.Count.ToString("N0") + " events" + (isStatic ? "   •   not live" : "");
            SetStatus("Building views ...");
            statusBar.Refresh();
            // Filters are kept only while FillEvents runs during a silent refresh over earlier
            // data, then the flag is reset.
            keepFilters = silent && prevMax > DateTime.MinValue;
            FillEvents();
            keepFilters = false;
            // restore the incident set that was open before the background auto-refresh
            if (keepSet != null && keepSet.Count > 0)
            {
                // The saved keys are mapped back to rows of the new list. If none of them survive,
                // the set is dropped and the normal filters stay.
                List<int> ix = new List<int>();
                foreach (EvRow x in events) if (keepSet.Contains(Bookmarks.Key(x))) ix.Add(x.Idx);
                if (ix.Count > 0) { setIdx = ix.ToArray(); setLabel = keepLabel; ApplyFilters(); }
            }
            UpdateDashboard();
            UpdateTimeline();
            UpdateLogons();
            UpdateCompare();
            ServicesScanChanged(silent);
            // The previously selected event is refocused by key, taking the first row that
            // matches.
            if (keepKey != null)
                foreach (EvRow x in events) if (Bookmarks.Key(x) == keepKey) { FocusEvent(x); break; }

            string msg = string.Format("Scanned {0:N0} events in {1:0.0} s.", events.Count, (DateTime.Now - t0).TotalSeconds);
            if (silent && prevMax > DateTime.MinValue)
            {
                // For example, if prevMax is 10:00 and three newer rows include one Error, the
                // label shows "+3 new (1 errors!)" in the error colour.
                List<EvRow> newer = events.Where(x => x.Time > prevMax).ToList();
                int newErr = newer.Count(x => x.Level == "Critical" || x.Level == "Error");
                lblNew.ForeColor = newErr > 0 ? Theme.Err : Theme.Accent;
                lblNew.Text = newer.Count == 0 ? "No new events"
                    : "+" + newer.Count + " new" + (newErr > 0 ? " (" + newErr + " errors!)" : "");
                msg = "Auto-refresh at " + DateTime.Now.ToString("HH:mm:ss") + ": " + lblNew.Text + ".";
            }
            else lblNew.Text = "";

            // Unreadable logs are counted in the status text. Only a visible scan lists them in a
            // dialog, separated by blank lines.
            if (errors != null && errors.Count > 0)
            {
                msg += "  " + errors.Count + " log(s) could not be read.";
                if (!silent)
                    MessageBox.Show(this, string.Join("\r\n\r\n", errors.ToArray()), "Some logs could not be read");
            }
            // An empty result replaces the whole message with a hint to widen the time range.
            if (events.Count == 0) msg = "No events matched. Try Scan options with a wider time range.";
            SetStatus(msg);
        }

        // ---- navigation between pages (from the dashboard) ----
        public void SelectEvent(EvRow ev)
        {
            ShowPage(1);
            // Filters are cleared first so the chosen event is guaranteed to be in the list
            // FocusEvent searches.
            ClearEventFilters();
            FocusEvent(ev);
        }
        public void ShowEventSet(List<EvRow> set, string label)
        {
            ShowPage(1);
            FilterToSet(set, label);
        }
        public void ShowEventsLevel(string level)
        {
            ShowPage(1);
            ClearEventFilters();
            // An unrecognised level maps to lvAll, which leaves the events page with its filters
            // simply cleared.
            RadioButton r = level == "Critical" ? chkCrit : level == "Error" ? chkErr : level == "Warning" ? chkWarn : level == "Information" ? chkInfo : lvAll;
            if (r != lvAll) { SetLevelTab(r); ApplyFilters(); }
        }

        public void ShowFix(string fixKey, string context)
        {
            FixGuide g = Kb.Guide(fixKey);
            // Kb.Guide returns null for keys without a guide, and the user is told so instead of
            // being shown an empty form.
            if (g == null) { MessageBox.Show(this, "No step-by-step guide is available for this yet.", "EventLens"); return; }
            using (FixForm f = new FixForm(g, context)) f.ShowDialog(this);
        }

        // ---- More menu ----
        void ShowMoreMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Closed += (s, e) =>
            {
                // If the dashboard is showing and an event is highlighted, it is redrawn when the
                // menu closes.
                if (currentPage == 0 && HighlightedEvent() != null) UpdateDashboard();
                // Released once the chosen item has run; each click builds a new menu.
                BeginInvoke((Action)m.Dispose);
            };
            m.Items.Add("Open .evtx file...", null, (s, e) =>
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Filter = "Event log files (*.evtx)|*.evtx|All files|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK) OpenEvtx(d.FileName);
                }
            });
            m.Items.Add("Open saved scan (.elsnap)...", null, (s, e) =>
            {
                using (OpenFileDialog d = new OpenFileDialog())
                {
                    d.Filter = "EventLens scan (*.elsnap)|*.elsnap|All files|*.*";
                    if (d.ShowDialog(this) == DialogResult.OK) OpenSnapshot(d.FileName);
                }
            });
            ToolStripItem miSave = m.Items.Add("Save this scan as a file...", null, (s, e) => SaveSnapshot());
            // Saving and exporting need events, so those items are disabled on an empty list.
            miSave.Enabled = events.Count > 0;
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Load demo data (explore without a real problem)", null, (s, e) => LoadDemo());
            ToolStripItem miExp = m.Items.Add("Export HTML / PDF report...", null, (s, e) => ExportHtml());
            miExp.Enabled = events.Count > 0;
            m.Items.Add("Schedule a daily report...", null, (s, e) => ShowScheduleHelp());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Settings (theme, text size)...", null, (s, e) => ShowSettings());
            m.Items.Add("About EventLens", null, (s, e) =>
                MessageBox.Show(this, "EventLens 4.0\r\nA free, portable Windows Event Log explorer for IT admins.\r\n\r\nKnowledge base: " + Kb.EntryCount + " event types.\r\nIt only reads logs; it never changes them.", "About EventLens"));
            // The menu opens directly below the More button.
            m.Show(btnMore, new Point(0, btnMore.Height));
        }

        // ---- saved scans (.elsnap) ----
        void SaveSnapshot()
        {
            string path;
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "EventLens scan (*.elsnap)|*.elsnap";
                // The suggested name combines the machine name and the current time, down to the
                // minute.
                d.FileName = "EventLens_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".elsnap";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
            try
            {
                // The wait cursor is restored in finally, even if the save throws.
                Cursor = Cursors.WaitCursor;
                SnapshotIO.Save(path, events, scanDescription);
                SetStatus("Saved " + events.Count.ToString("N0") + " events to " + path + ". Anyone with EventLens can open it.");
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not save: " + ex.Message, "EventLens"); }
            finally { Cursor = Cursors.Default; }
        }

        void OpenSnapshot(string path)
        {
            if (ScanBusy()) return;
            try
            {
                Cursor = Cursors.WaitCursor;
                Snapshot s = SnapshotIO.Open(path);
                // isStatic is set before ApplyLoaded so the info line says "not live". t0 is reset
                // so the "Scanned in" time measures this load, and the null error list and
                // non-silent mode make it behave like a fresh visible scan.
                isStatic = true;
                t0 = DateTime.Now;
                ApplyLoaded(s.Events, s.Description + "  (saved scan from " + s.Machine + ", " + s.Created.ToString("yyyy-MM-dd HH:mm") + ")", null, false);
                ShowPage(0);
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not open that file: " + ex.Message, "EventLens"); }
            finally { Cursor = Cursors.Default; }
        }

        void LoadDemo()
        {
            if (ScanBusy()) return;
            // Demo data takes the same path as a saved scan: it is static, goes through non-silent
            // ApplyLoaded, and opens on the dashboard.
            isStatic = true;
            t0 = DateTime.Now;
            ApplyLoaded(SampleData.Generate(), "DEMO DATA - fake events for exploring EventLens", null, false);
            ShowPage(0);
            SetStatus("Demo data loaded. These events are fake. Click 'Rescan' to return to your real logs.");
        }

        void ShowSettings()
        {
            using (SettingsForm f = new SettingsForm())
            {
                f.ShowDialog(this);
                // Changed settings are saved first, then the app restarts so they take effect from
                // startup.
                if (f.Changed)
                {
                    Settings.Save();
                    Application.Restart();
                }
            }
        }

        // ---- schedule a daily report (runs without the window; see the /report switch) ----
        void ShowScheduleHelp()
        {
            // The help reuses the guide form, with commands built from this executable's path. In
            // the schtasks line, the inner quotes are backslash-escaped so the quoted path
            // survives inside the quoted /tr value.
            string me = Application.ExecutablePath;
            FixGuide g = new FixGuide(
                "Schedule a daily health report",
                "EventLens can run without a window and save an HTML health report. Windows Task Scheduler can run it every morning, so you open a fresh report instead of scanning by hand.",
                new string[] {
                    "Open Task Scheduler (taskschd.msc) and choose Create Task. Tick 'Run with highest privileges' so the Security log is readable.",
                    "On Triggers, add a Daily trigger (for example 07:30).",
                    "On Actions, choose Start a program, and set Program to the EventLens.exe path shown below.",
                    "Set Arguments to the report command below. It writes a new report each day and exits.",
                    "Exit code 3 means at least one critical health check, so monitoring tools can alert on it.",
                    "Open the HTML file in a browser; use Print > Save as PDF if you need a PDF to email."
                },
                new string[] {
                    "\"" + me + "\" /report C:\\Reports\\EventLens_daily.html /hours 24",
                    "\"" + me + "\" /report C:\\Reports\\servers.html /hours 24 /computer SRV1,SRV2 /logs System,Application,Security",
                    "schtasks /create /tn \"EventLens daily\" /tr \"\\\"" + me + "\\\" /report C:\\Reports\\EventLens_daily.html /hours 24\" /sc daily /st 07:30 /rl highest"
                });
            using (FixForm f = new FixForm(g, "Command-line mode")) f.ShowDialog(this);
        }

        // ---- dashboard layout ----
        void BuildDashboard(Panel host)
        {
            // The dashboard is a single vertical, non-wrapping, scrolling column of cards that
            // refits their widths whenever it resizes.
            dashFlow = new FlowLayoutPanel();
            dashFlow.Dock = DockStyle.Fill;
            dashFlow.FlowDirection = FlowDirection.TopDown;
            dashFlow.WrapContents = false;
            dashFlow.AutoScroll = true;
            dashFlow.Padding = new Padding(24, 20, 24, 20);
            dashFlow.BackColor = Theme.Bg;
            dashFlow.Resize += (s, e) => FitFullWidth();
            host.Controls.Add(dashFlow);
        }

        void FitFullWidth()
        {
            // Room is always kept for a vertical scrollbar, even when none is shown. For example,
            // a client width of 1000 with a 17 px scrollbar gives 1000 - 48 - 4 - 17 = 931. Widths
            // under 300 are left unchanged.
            int w = dashFlow.ClientSize.Width - dashFlow.Padding.Horizontal - 4 - SystemInformation.VerticalScrollBarWidth;
            if (w < 300) return;
            // Nested flow panels get a maximum width (height unbounded) so their own contents wrap
            // at the card width.
            foreach (Control c in fullWidth) { if (c is FlowLayoutPanel) ((FlowLayoutPanel)c).MaximumSize = new Size(w, 0); c.Width = w; }
        }

        /// <summary>Removes and disposes all dashboard cards.</summary>
        void ClearDash()
        {
            fullWidth.Clear();
            // The controls are copied to a list first, because removing from the collection while
            // enumerating it would fail.
            foreach (Control ch in dashFlow.Controls.Cast<Control>().ToList()) { dashFlow.Controls.Remove(ch); ch.Dispose(); }
        }

        /// <summary>Replaces the dashboard with a "scanning" card while a scan runs.</summary>
        void ShowScanning()
        {
            // There is nothing to replace before BuildDashboard has run. Suspending layout makes
            // the clear and the add a single layout pass.
            if (dashFlow == null) return;
            dashFlow.SuspendLayout();
            ClearDash();
            Card box = new Card(); box.Height = 130; box.Stripe = Theme.Accent;
            // Registering the card in fullWidth lets FitFullWidth, and later resizes, stretch it
            // across the column.
            fullWidth.Add(box);
            Label t = Ui.Lbl("Scanning your event logs ...", Theme.FH2, Theme.Text);
            t.Location = new Point(26, 30); box.Controls.Add(t);
            Label s = Ui.Lbl("This usually takes a few seconds. Results appear here automatically. You can press Cancel at the top.", Theme.F, Theme.Muted);
            s.Location = new Point(27, 66); box.Controls.Add(s);
            dashFlow.Controls.Add(box);
            FitFullWidth();
            dashFlow.ResumeLayout();
        }
    }
}
