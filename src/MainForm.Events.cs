using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace EventLens
{
    partial class MainForm : Form
    {
        // ---------------- Events page ----------------
        void BuildEvents(Panel host)
        {
            Panel root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 16) };
            host.Controls.Add(root);

            // One row per event; Idx is its place in events. Mark holds ★ for a bookmark, Message the
            // whole text (searched; the grid shows its first line), Explanation the knowledge-base
            // title and Topics the tags that Topics.FilterFor matches.
            dt = new DataTable();
            foreach (string c in new[] { "Idx", "Mark", "Time", "Level", "Id", "Source", "Explanation", "Message", "Log", "Computer", "Topics" })
                dt.Columns.Add(c, c == "Idx" || c == "Id" ? typeof(int) : c == "Time" ? typeof(DateTime) : typeof(string));
            dt.PrimaryKey = new[] { dt.Columns["Idx"] };
            view = new DataView(dt);

            // Docking runs from the last control added: the detail card takes the right, the
            // splitter sits beside it, and the grid fills what is left under the top rows.
            Card gridCard = new Card { Dock = DockStyle.Fill, Padding = new Padding(1) };
            grid = Ui.Grid();
            grid.DataSource = view;
            gridCard.Controls.Add(grid);
            root.Controls.Add(gridCard);
            root.Controls.Add(new Splitter { Dock = DockStyle.Right, Width = 10, BackColor = Theme.Bg });
            Card detCard = new Card { Dock = DockStyle.Right, Width = 470, Padding = new Padding(1) };
            root.Controls.Add(detCard);

            root.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });

            // Says why the list is narrowed (UpdateCount); hidden while nothing filters it.
            filterBar = new Panel { Dock = DockStyle.Top, Height = 34, Visible = false, BackColor = Theme.AccentTint };
            lblFilterInfo = Ui.Lbl("", Theme.FSmallB, Theme.Accent);
            lblFilterInfo.AutoSize = false; lblFilterInfo.AutoEllipsis = true; lblFilterInfo.Dock = DockStyle.Fill;
            lblFilterInfo.TextAlign = ContentAlignment.MiddleLeft; lblFilterInfo.Padding = new Padding(10, 0, 0, 0);
            Button clear = Ui.Btn("✕ Clear filters", true); clear.Dock = DockStyle.Right; clear.Width = 124;
            clear.Click += (s, e) => ClearEventFilters();
            filterBar.Controls.Add(lblFilterInfo);
            filterBar.Controls.Add(clear);
            root.Controls.Add(filterBar);

            // search box and level tabs
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 46 };
            root.Controls.Add(bar);
            txtSearch = new TextBox { Location = new Point(0, 10), Width = 300, BackColor = Theme.Input, ForeColor = Theme.Text };
            bar.Controls.Add(txtSearch);
            // 0x1501 is EM_SETCUEBANNER; failing only loses the placeholder.
            try { SendMessage(txtSearch.Handle, 0x1501, (IntPtr)1, "Search: disk, id:4625, src:..., -word to hide"); } catch { }
            searchTimer.Interval = 300;
            searchTimer.Tick += (s, e) => { searchTimer.Stop(); ApplyFilters(); };
            // Each keystroke restarts the 300 ms wait, so the filter runs once typing pauses; Enter
            // runs it at once.
            txtSearch.TextChanged += (s, e) => { searchTimer.Stop(); searchTimer.Start(); };
            txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { searchTimer.Stop(); ApplyFilters(); e.SuppressKeyPress = true; } };
            FlowLayoutPanel tabs = new FlowLayoutPanel { Location = new Point(312, 7), AutoSize = true, WrapContents = false };
            bar.Controls.Add(tabs);
            lvAll = LevelTab(null, tabs);
            chkCrit = LevelTab("Critical", tabs);
            chkErr = LevelTab("Error", tabs);
            chkWarn = LevelTab("Warning", tabs);
            chkInfo = LevelTab("Information", tabs);

            // title, count line and the quick-question and saved-search menus
            Panel head = new Panel { Dock = DockStyle.Top, Height = 52 };
            root.Controls.Add(head);
            Label title = Ui.Lbl("Events", Theme.FH1, Theme.Text); title.Location = new Point(0, 4);
            head.Controls.Add(title);
            lblCount = Ui.Lbl("", Theme.F, Theme.Muted); lblCount.Location = new Point(title.Right + 14, 16);
            head.Controls.Add(lblCount);
            FlowLayoutPanel menus = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            Button bSaved = Ui.Btn("Saved searches ▾", false); bSaved.Width = 146;
            bSaved.Click += (s, e) => SavedMenu().Show(bSaved, new Point(0, bSaved.Height));
            Button bQuick = Ui.Btn("Quick questions ▾", false); bQuick.Width = 150;
            bQuick.Click += (s, e) => QuickMenu().Show(bQuick, new Point(0, bQuick.Height));
            menus.Controls.Add(bSaved); menus.Controls.Add(bQuick);
            head.Controls.Add(menus);

            // Columns come from the bound view. They are set up the first time only, so widths
            // the user drags stay through later filters.
            grid.DataBindingComplete += (s, e) =>
            {
                DataGridViewColumn idx = grid.Columns["Idx"];
                if (idx == null || !idx.Visible) return;
                idx.Visible = false; grid.Columns["Topics"].Visible = false;
                grid.Columns["Mark"].HeaderText = "★"; grid.Columns["Mark"].Width = 30;
                grid.Columns["Time"].Width = 136; grid.Columns["Time"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm:ss";
                grid.Columns["Level"].Width = 108;
                grid.Columns["Id"].HeaderText = "ID"; grid.Columns["Id"].Width = 58;
                grid.Columns["Source"].Width = 170;
                grid.Columns["Explanation"].HeaderText = "What it means"; grid.Columns["Explanation"].Width = 200;
                grid.Columns["Message"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; grid.Columns["Message"].MinimumWidth = 220;
                grid.Columns["Log"].Width = 90;
                grid.Columns["Computer"].Width = 100;
            };
            // the level as a coloured pill
            grid.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Level") return;
                e.PaintBackground(e.CellBounds, true);
                string lv = Convert.ToString(e.Value);
                if (lv.Length > 0) Ui.PaintPill(e.Graphics, e.CellBounds, lv, Theme.LevelColor(lv), Theme.LevelTint(lv));
                e.Handled = true;
            };
            grid.CellFormatting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.RowIndex >= view.Count) return;
                if (view[e.RowIndex]["Level"] as string == "Critical") e.CellStyle.BackColor = Theme.RowCrit;
                string col = grid.Columns[e.ColumnIndex].Name;
                if (col == "Mark") e.CellStyle.ForeColor = Theme.Warn;
                // The message cell shows the first line; the detail panel has the whole text.
                string m = col == "Message" ? e.Value as string : null;
                if (m != null && m.IndexOf('\n') >= 0) { e.Value = m.Substring(0, m.IndexOf('\n')).Trim(); e.FormattingApplied = true; }
            };
            grid.SelectionChanged += (s, e) => { if (!suppressDetail) ShowDetail(); };
            // right-click: 'show only' and 'hide' shortcuts that add to the search
            grid.CellMouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells["Time"];
                EvRow ev = CurrentEvent();
                if (ev != null) RowMenu(ev).Show(grid, grid.PointToClient(Cursor.Position));
            };

            BuildDetail(detCard);
            SetLevelTab(lvAll);
            UpdateLevelCounts(new List<string>());
            UpdateCount();
        }

        // The right-click menu of an event row.
        ContextMenuStrip RowMenu(EvRow ev)
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("Show only Event ID " + ev.Id, null, (a, b) => AddSearch("id:" + ev.Id));
            m.Items.Add("Hide this Event ID", null, (a, b) => AddSearch("-id:" + ev.Id));
            m.Items.Add("Show only source " + ev.Source, null, (a, b) => AddSearch("src:\"" + ev.Source + "\""));
            m.Items.Add("Hide this source", null, (a, b) => AddSearch("-src:\"" + ev.Source + "\""));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Bookmarks.Has(ev) ? "Remove bookmark" : "Bookmark this event", null, (a, b) => ToggleBookmark(ev));
            return m;
        }

        RadioButton LevelTab(string level, Control parent)
        {
            // Drawn as a button; SetLevelTab alone checks it, so AutoCheck is off.
            RadioButton r = new RadioButton { Appearance = Appearance.Button, AutoCheck = false, AutoSize = true, FlatStyle = FlatStyle.Flat, Tag = level };
            r.Font = Theme.FSmallB; r.MinimumSize = new Size(60, 28); r.TextAlign = ContentAlignment.MiddleCenter;
            r.Margin = new Padding(0, 0, 6, 0); r.Cursor = Cursors.Hand;
            r.Click += (s, e) => { SetLevelTab(r); ApplyFilters(); };
            parent.Controls.Add(r);
            return r;
        }

        // Checks one level tab and colours it in its level's colour; it does not filter by itself.
        void SetLevelTab(RadioButton r)
        {
            foreach (RadioButton t in new[] { lvAll, chkCrit, chkErr, chkWarn, chkInfo })
            {
                t.Checked = t == r;
                string lv = t.Tag as string;
                t.ForeColor = !t.Checked ? Theme.Muted : lv == null ? Theme.Accent : Theme.LevelColor(lv);
                t.BackColor = !t.Checked ? Theme.Surface : lv == null ? Theme.AccentTint : Theme.LevelTint(lv);
                t.FlatAppearance.CheckedBackColor = t.BackColor;
                t.FlatAppearance.BorderColor = t.Checked ? t.ForeColor : Theme.Border;
            }
        }

        // The tabs sort levels as the timeline does: audit failures with errors, audit successes
        // and anything unknown with information, so the four tabs add up to All.
        static int LevelTabIndex(string level)
        {
            return level == "Critical" ? 1 : level == "Error" || level == "Audit Failure" ? 2 : level == "Warning" ? 3 : 4;
        }

        // The selected tab as a predicate on the view, or null for All.
        string LevelFilter()
        {
            if (chkCrit.Checked) return "Level = 'Critical'";
            if (chkErr.Checked) return "Level IN ('Error','Audit Failure')";
            if (chkWarn.Checked) return "Level = 'Warning'";
            if (chkInfo.Checked) return "Level NOT IN ('Critical','Error','Audit Failure','Warning')";
            return null;
        }

        string LevelName()
        {
            return chkCrit.Checked ? "Critical" : chkErr.Checked ? "Error and Audit Failure" : chkWarn.Checked ? "Warning"
                : chkInfo.Checked ? "Information and Audit Success" : "All";
        }

        // Counts on the tabs, from the search and set predicates (hard) without the level tab.
        void UpdateLevelCounts(List<string> hard)
        {
            DataRow[] rows;
            try { rows = dt.Select(string.Join(" AND ", hard.ToArray())); }
            catch { rows = new DataRow[0]; }
            int[] n = new int[5];
            foreach (DataRow r in rows) n[LevelTabIndex(r["Level"] as string)]++;
            n[0] = rows.Length;
            lvAll.Text = "All  " + n[0].ToString("N0");
            chkCrit.Text = "Critical  " + n[1].ToString("N0");
            chkErr.Text = "Errors  " + n[2].ToString("N0");
            chkWarn.Text = "Warnings  " + n[3].ToString("N0");
            chkInfo.Text = "Info  " + n[4].ToString("N0");
        }

        bool HasEventFilters() { return setIdx != null || txtSearch.Text.Trim().Length > 0 || !lvAll.Checked; }

        // Refills the table after each load. A silent refresh (keepFilters) keeps the search and
        // level tab; anything else starts unfiltered.
        void FillEvents()
        {
            HashSet<string> marks = Bookmarks.AllKeys();
            suppressDetail = true;
            dt.BeginLoadData();
            dt.Clear();
            foreach (EvRow e in events)
            {
                KbEntry kb = Kb.Lookup(e.Log, e.Source, e.Id);
                dt.Rows.Add(e.Idx, marks.Contains(Bookmarks.Key(e)) ? "★" : "", e.Time, e.Level, e.Id, e.Source,
                    kb != null ? kb.Title : "", e.Message, e.Log, e.Computer, Topics.TagsFor(e));
            }
            dt.EndLoadData();
            // The linked set named rows of the old list; ApplyLoaded brings it back when it should.
            setIdx = null; setLabel = "";
            suppressDetail = false;
            if (keepFilters) ApplyFilters(); else ClearEventFilters();
            ShowDetail();
        }

        // Adds a term to the search (the right-click shortcuts), unless it is there, and filters at once.
        void AddSearch(string term)
        {
            if (!(" " + txtSearch.Text + " ").Contains(" " + term + " ")) txtSearch.Text = (txtSearch.Text.Trim() + " " + term).Trim();
            searchTimer.Stop();
            ApplyFilters();
        }

        // The ★ of one event's row, after its bookmark changed.
        void RefreshMark(EvRow ev)
        {
            DataRow r = dt.Rows.Find(ev.Idx);
            if (r != null) r["Mark"] = Bookmarks.Has(ev) ? "★" : "";
        }

        // Bookmarks the event (with the note being typed, if it is the one shown) or removes its
        // bookmark and note.
        void ToggleBookmark(EvRow ev)
        {
            bool shown = ReferenceEquals(ev, detailEv), on = !Bookmarks.Has(ev);
            if (shown) noteTimer.Stop();
            if (on) Bookmarks.Set(ev, shown ? txtNote.Text : ""); else Bookmarks.Remove(ev);
            RefreshMark(ev);
            if (shown) { loadingNote = true; chkMark.Checked = on; if (!on) txtNote.Text = ""; loadingNote = false; }
            SetStatus(on ? "Event bookmarked." : "Bookmark removed.");
        }

        // Quick questions (Presets.All): each shows the events it matches as a set.
        ContextMenuStrip QuickMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            foreach (Preset p in Presets.All())
            {
                m.Items.Add(p.Name, null, (s, e) => FilterToSet(events.Where(p.Match).ToList(), p.Name)).ToolTipText = p.Description;
            }
            return m;
        }

        // Saved searches: run one, save the current search under a name, or remove one.
        ContextMenuStrip SavedMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            List<KeyValuePair<string, string>> saved = Presets.Saved();
            ToolStripMenuItem remove = new ToolStripMenuItem("Remove a saved search");
            foreach (KeyValuePair<string, string> kv in saved)
            {
                string name = kv.Key, q = kv.Value;
                m.Items.Add(name, null, (s, e) => { ClearEventFilters(); AddSearch(q); }).ToolTipText = q;
                remove.DropDownItems.Add(name, null, (s, e) => Presets.RemoveSaved(name));
            }
            if (saved.Count == 0) m.Items.Add("(no saved searches yet)").Enabled = false;
            m.Items.Add(new ToolStripSeparator());
            string cur = txtSearch.Text.Trim();
            m.Items.Add("Save this search...", null, (s, e) =>
            {
                using (PromptForm f = new PromptForm("Save search", "A name for \"" + cur + "\":", ""))
                    if (f.ShowDialog(this) == DialogResult.OK && f.Value.Length > 0) { Presets.AddSaved(f.Value, cur); SetStatus("Search saved as '" + f.Value + "'."); }
            }).Enabled = cur.Length > 0;
            if (saved.Count > 0) m.Items.Add(remove);
            return m;
        }

        // Once the window has its real size, the detail panel takes about a third of the page.
        void OnShownEvents()
        {
            detHeader.Parent.Width = Math.Max(470, Math.Min(620, content.ClientSize.Width / 3));
        }

        // The event behind the row picked in the dashboard's "Most frequent problems", or null.
        EvRow HighlightedEvent()
        {
            Control[] found = dashFlow == null ? new Control[0] : dashFlow.Controls.Find("topProblems", true);
            DataGridView g = found.Length > 0 ? found[0] as DataGridView : null;
            // Tag is set once the user clicks a row, so the grid's own first-row selection is no pick.
            if (g == null || g.Tag == null || g.CurrentRow == null || !g.CurrentRow.Selected) return null;
            List<EvRow> set = g.CurrentRow.Tag as List<EvRow>;
            return set != null && set.Count > 0 ? set[0] : null;
        }

        // ---------------- Dashboard: most frequent problems ----------------
        // Critical, error and warning events grouped by log, ID and source, most first (as in the
        // HTML report). A double-click shows a group's events.
        Control MakeTopProblems()
        {
            Card c = new Card(); c.Padding = new Padding(1);
            c.Margin = new Padding(0, 0, 0, 14); fullWidth.Add(c);
            var top = events.Where(x => x.Level == "Critical" || x.Level == "Error" || x.Level == "Warning")
                .GroupBy(x => new { x.Log, x.Id, x.Source }).OrderByDescending(g => g.Count()).Take(15).ToList();
            if (top.Count == 0)
            {
                Label none = Ui.Lbl("No critical, error or warning events in this scan.", Theme.F, Theme.Muted);
                none.Location = new Point(20, 18); c.Controls.Add(none);
                c.Height = 56;
                return c;
            }
            BufferedGrid grd = Ui.Grid(); grd.Name = "topProblems";
            grd.Columns.Add("Times", "Times"); grd.Columns.Add("Level", "Level"); grd.Columns.Add("Log", "Log");
            grd.Columns.Add("Id", "ID"); grd.Columns.Add("Src", "Source"); grd.Columns.Add("Meaning", "What it means");
            grd.Columns["Times"].Width = 70; grd.Columns["Level"].Width = 110; grd.Columns["Log"].Width = 110;
            grd.Columns["Id"].Width = 70; grd.Columns["Src"].Width = 240;
            grd.Columns["Meaning"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            foreach (var grp in top)
            {
                List<EvRow> set = grp.ToList();
                // The most severe level in the group.
                string worst = set.Any(x => x.Level == "Critical") ? "Critical" : set.Any(x => x.Level == "Error") ? "Error" : "Warning";
                KbEntry kb = Kb.Lookup(grp.Key.Log, grp.Key.Source, grp.Key.Id);
                int i = grd.Rows.Add(set.Count, worst, grp.Key.Log, grp.Key.Id, grp.Key.Source, kb != null ? kb.Title : "");
                grd.Rows[i].Tag = set;
            }
            grd.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
                e.PaintBackground(e.CellBounds, true);
                string lv = Convert.ToString(e.Value);
                Ui.PaintPill(e.Graphics, e.CellBounds, lv, Theme.LevelColor(lv), Theme.LevelTint(lv));
                e.Handled = true;
            };
            grd.CellMouseDown += (s, e) => grd.Tag = "picked";
            grd.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                List<EvRow> set = grd.Rows[e.RowIndex].Tag as List<EvRow>;
                if (set != null && set.Count > 0) ShowEventSet(set, "Event " + set[0].Id + " from " + set[0].Source);
            };
            // A 36 px header plus 32 px a row, as on the computers card.
            grd.Height = 36 + 32 * top.Count + 2;
            c.Height = grd.Height + 2;
            c.Controls.Add(grd);
            return c;
        }

        // ---------------- HTML report ----------------
        // The events the Events page shows, scored over all events, with a note of the filters.
        void ExportHtml()
        {
            if (events.Count == 0) return;
            string path;
            using (SaveFileDialog d = new SaveFileDialog())
            {
                d.Filter = "Web page (*.html)|*.html";
                d.FileName = "EventLens_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
            List<EvRow> shown = new List<EvRow>();
            for (int i = 0; i < view.Count; i++) shown.Add(events[(int)view[i]["Idx"]]);
            List<string> note = new List<string>();
            if (setIdx != null) note.Add(setLabel);
            if (txtSearch.Text.Trim().Length > 0) note.Add("search \"" + txtSearch.Text.Trim() + "\"");
            if (!lvAll.Checked) note.Add("level: " + LevelName());
            try
            {
                File.WriteAllText(path, ReportBuilder.BuildHtml(shown, events, scanDescription, string.Join(", ", note.ToArray())), new UTF8Encoding(true));
                SetStatus("Report saved to " + path + ". Print it from the browser to get a PDF.");
            }
            catch (Exception ex) { MessageBox.Show(this, "Could not save the report: " + ex.Message, "EventLens"); return; }
            // Opens in the default browser; a failure to start it is ignored.
            try { Process.Start(path); } catch { }
        }
    }
}
