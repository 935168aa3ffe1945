/*
 * Narrows the event grid's DataView from the search box, a linked event set and the level tab, and
 * builds and fills the detail panel for the selected row. ClearEventFilters and FilterToSet reset
 * or set the shared filter state (setIdx, setLabel, the search text and the level tab) and then
 * call ApplyFilters. ApplyFilters turns that state into a RowFilter through BuildFilter and
 * refreshes the level counts and the count and filter bar. BuildDetail creates the detail controls
 * once, and ShowDetail refills them for whichever grid row is current. Notes are saved after a
 * typing pause under detailEv, the event the note was typed on. BuildTypeCounts must run over the
 * loaded events before SameCount is asked for repeat counts.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Data;

namespace EventLens
{
    internal partial class MainForm : Form
    {
        // The count line, plus a bar that says why the list is narrowed or
        // empty and which filters are active.
        private void UpdateCount()
        {
            // The first number is rows passing the view's current RowFilter and the second is all
            // rows in the table; "N0" adds group separators, so 12345 shows as "12,345" under an
            // English culture.
            lblCount.Text = view.Count.ToString("N0") + " of " + dt.Rows.Count.ToString("N0")
                          + " events shown.   Click a row for a full explanation.";

            // The count label is updated even before the filter bar exists; only the bar part is
            // skipped.
            if (filterBar == null) return;
            // When no event filter is active the bar is hidden and its text is left as it was.
            bool filtering = HasEventFilters();
            filterBar.Visible = filtering;
            if (!filtering) return;

            var active = new List<string>();
            if (setIdx != null) active.Add(setLabel);
            // What the text box *means* — which can differ from a literal
            // substring match (topic keywords)
            var topics = Topics.Find(txtSearch.Text);
            // Topics are looked up before this check, so the no-match tip can still use them. A
            // search of only spaces adds no entry to the list.
            if (txtSearch.Text.Trim().Length > 0)
            {
                string qd = "search \"" + txtSearch.Text.Trim() + "\"";
                // Lists the matched topic names, so the user can see why rows appear that do not
                // contain the typed text.
                if (topics.Count > 0)
                    qd += " (also matched topic: " + string.Join(", ",
                        topics.Select(t => t.Name).ToArray()) + ")";
                active.Add(qd);
            }
            // The level is only named when a tab other than "all" is checked.
            if (lvAll != null && !lvAll.Checked) active.Add("level: " + LevelName());

            // Example: 0 of 1,200 shown gives the error colour and "No events match.  search
            // "disk"  •  level: Error" followed by a tip. That tip comes from the first matched
            // topic if its Tip is non-empty, otherwise it is the time-range hint. With 37 rows the
            // text starts "Showing 37 of 1,200:  " in the accent colour and has no tip.
            bool none = view.Count == 0;
            lblFilterInfo.ForeColor = none ? Theme.Err : Theme.Accent;
            lblFilterInfo.Text = (none
                ? "No events match.  "
                : "Showing " + view.Count.ToString("N0") + " of " + dt.Rows.Count.ToString("N0") + ":  ")
                + string.Join("  •  ", active.ToArray())
                + (none ? "     " + ((topics.Count > 0 && topics[0].Tip.Length > 0)
                    ? "Tip: " + topics[0].Tip
                    : "Tip: the scan may not reach back that far - widen the time range in Scan options.") : "");
            filterBar.BackColor = none ? Theme.ErrTint : Theme.AccentTint;
        }

        // Drops every event filter: the linked set, the search text and the level tab.
        public void ClearEventFilters()
        {
            // suppressDetail stays raised while the set, the text box and the level tab are reset,
            // and is lowered before the single ApplyFilters call at the end.
            setIdx = null;
            setLabel = "";
            suppressDetail = true;
            txtSearch.Text = "";
            // Stopping the timer after the text change cancels any tick still pending from earlier
            // typing.
            searchTimer.Stop();
            SetLevelTab(lvAll);
            suppressDetail = false;
            ApplyFilters();
        }

        // Targeted handoff: shows exactly these rows and clears any stale
        // search and level state.
        private void FilterToSet(List<EvRow> set, string label)
        {
            // Search text and level are cleared first, so the new set is the only narrowing, and
            // the filter is applied once at the end.
            suppressDetail = true;
            txtSearch.Text = "";
            searchTimer.Stop();
            SetLevelTab(lvAll);
            // The IN list is capped at 5,000 indices in the caller's order. For example, a set of
            // 7,200 keeps its first 5,000 and the label gains " (first 5,000)".
            setIdx = set.Take(5000).Select(x => x.Idx).ToArray();
            setLabel = label + (set.Count > 5000 ? " (first 5,000)" : "");
            suppressDetail = false;
            ApplyFilters();
        }

        // Select (and reveal) the grid row that shows exactly this event —
        // searching by message text is ambiguous when many events share
        // identical text.
        private void FocusEvent(EvRow ev)
        {
            // Grid row i and view row i are walked together, bounded by both counts. The match is
            // on the Idx column, so events with identical messages cannot be confused. If no row
            // matches, the selection is left unchanged.
            for (int i = 0; i < view.Count && i < grid.Rows.Count; i++)
            {
                object o = view[i]["Idx"];
                // Rows whose Idx is null or DBNull are skipped; the cast needs the column to hold
                // an int.
                if (o == null || o is DBNull || (int)o != ev.Idx) continue;
                grid.ClearSelection();
                // Setting CurrentCell moves the current row as well as the focus.
                grid.CurrentCell = grid.Rows[i].Cells["Time"];
                grid.Rows[i].Selected = true;
                // Scrolls so the row sits about three rows below the top; Math.Max clamps this for
                // the first rows. A scrolling error is ignored and the selection still stands.
                try { grid.FirstDisplayedScrollingRowIndex = Math.Max(0, i - 3); } catch { }
                break;
            }
        }

        // --------------------------------------------------------
        // Filtering targets the view's columns. Search text is escaped before
        // it goes into LIKE, so a user typing %  [ * or ' matches them
        // literally. The level filter is ANDed with the rest; the level
        // counts are computed from the other predicates only.
        // --------------------------------------------------------
        private void ApplyFilters()
        {
            // Before any data is loaded there is no view, so there is nothing to filter or count.
            if (view == null) return;

            // The search and set predicates are kept apart from the level predicate, because
            // UpdateLevelCounts must count each level with only these applied.
            var hard = new List<string>();
            string txt = BuildFilter(txtSearch.Text);
            if (txt.Length > 0) hard.Add("(" + txt + ")");
            // Example: setIdx {4, 17, 90} becomes "Idx IN (4,17,90)". An empty set becomes "Idx =
            // -1" in place of an IN list with no items.
            if (setIdx != null)
                hard.Add(setIdx.Length > 0
                    ? "Idx IN (" + string.Join(",", setIdx.Select(i => i.ToString()).ToArray()) + ")"
                    : "Idx = -1");

            var pred = new List<string>(hard);
            string lev = LevelFilter();
            if (lev != null) pred.Add(lev);

            // With no predicates the joined string is empty, which clears the RowFilter and shows
            // every row. If the expression cannot be parsed, the status bar shows the error and
            // the level counts are not recomputed.
            try { view.RowFilter = string.Join(" AND ", pred.ToArray()); }
            catch (Exception ex)
            {
                UpdateCount();
                SetStatus("Invalid filter: " + ex.Message);
                return;
            }

            UpdateLevelCounts(hard);
            UpdateCount();
        }

        // ---------- filter text construction --------
        // Escape a LITERAL for safe embedding inside LIKE '...%...%'.
        private static string EscLike(string s)
        {
            // Quotes are doubled so the literal cannot close the string. '[' is replaced before
            // '*' and '%', because those replacements add brackets of their own. Example: 50%[x]
            // becomes 50[%][[]x].
            return s.Replace("'", "''").Replace("[", "[[]")
                    .Replace("*", "[*]").Replace("%", "[%]");
        }

        // Parses the search box into ANDed predicates over the view.
        // Supported atoms: bare words (and-ed), quoted phrases with
        // spaces, and -negation of any atom.  `field:value` narrows to one
        // column: id:, src|source:, log:, lvl|level:, pc|computer:, role: — other
        // prefixes stay literal text.
        private static string BuildFilter(string q)
        {
            // Each search term adds one condition, and all of them are ANDed together.
            var preds = new List<string>();
            // A token is an optional '-', an optional "word:" prefix, then a quoted phrase;
            // otherwise it is any run of non-spaces. Example: -src:"Service Control" disk gives
            // two tokens. A quote with no closing quote falls back to the non-space form.
            foreach (Match m in Regex.Matches(q ?? "", @"-?(?:\w+:)?""[^""]*""|\S+"))
            {
                string term = m.Value;
                bool neg = false;
                // The Length check means a lone "-" is searched as literal text.
                if (term.Length > 1 && term.StartsWith("-")) { neg = true; term = term.Substring(1); }
                string fld = "";
                string word = term;
                // The prefix is matched without regard to case and then lowercased; an unlisted
                // prefix such as user: stays part of the searched word.
                Match fm = Regex.Match(term, @"^(id|src|source|log|lvl|level|pc|computer|role):(.*)$",
                                       RegexOptions.IgnoreCase);
                if (fm.Success) { fld = fm.Groups[1].Value.ToLowerInvariant(); word = fm.Groups[2].Value; }
                // Trim removes every leading and trailing quote, so "" ends up empty and the term
                // is skipped.
                word = word.Trim('"');      // strip the quote tokens
                if (word.Length == 0) continue;
                string w = EscLike(word);
                string cond;
                // Computed from the unescaped word for every term, but only used in the
                // unqualified branch.
                string roleFilter = RoleCatalog.PlainFor(word);   // semantic boost (unqualified only)
                // Field branches: role: uses RoleCatalog's expression as given. id: accepts only 1
                // to 9 digits, so the number fits an int; any other value becomes "Id = -1". lvl:
                // matches by prefix, so lvl:err finds Error. src:, log: and pc: are substring
                // matches on one column.
                if (fld == "role") cond = RoleCatalog.SearchFor(word);
                else if (fld == "id") cond = Regex.IsMatch(word, @"^[0-9]{1,9}$") ? "Id = " + word : "Id = -1";
                else if (fld == "src" || fld == "source") cond = "Source LIKE '%" + w + "%'";
                else if (fld == "log") cond = "Log LIKE '%" + w + "%'";
                else if (fld == "pc" || fld == "computer") cond = "Computer LIKE '%" + w + "%'";
                else if (fld == "lvl" || fld == "level") cond = "Level LIKE '" + w + "%'";
                else
                {
                    // An unqualified word matches if it appears in any of these four columns.
                    cond = "(Message LIKE '%" + w + "%' OR Source LIKE '%" + w
                        + "%' OR Explanation LIKE '%" + w + "%' OR Computer LIKE '%" + w + "%')";
                    if (fld == "" && roleFilter != null) cond = "(" + cond + " OR " + roleFilter + ")";
                }
                // Negation wraps the whole condition, including any role boost, so -disk drops
                // rows matching disk in any searched column.
                if (neg) cond = "NOT (" + cond + ")";
                preds.Add(cond);
            }
            // Example: "disk -warning" gives (disk in any column) AND NOT (warning in any column).
            string result = string.Join(" AND ", preds.ToArray());
            // Topic search: a topic match widens the result, it never
            // narrows it below the plain text match.
            string tf = Topics.FilterFor(q);
            // The topic filter is ORed with the whole text result, so it can only add rows; with
            // no text terms it stands alone.
            if (tf != null) result = result.Length > 0 ? "(" + result + " OR " + tf + ")" : tf;
            return result;
        }

        // --------------------------------------------------------
        // Detail panel — independent tabs, so Raw XML, Fields, Related events and
        // Notes each have their own scrollbar instead of fighting for one space.
        // --------------------------------------------------------
        private void BuildDetail(Panel host)
        {
            // A height of 134 fits the title (y 12 to 38), the meta line (42 to 60), the pills (68
            // to 90) and the button row (96 to 130).
            detHeader = new Panel { Dock = DockStyle.Top, Height = 134, BackColor = Theme.Surface };
            lblDTitle = Ui.Lbl("Select an event", Theme.FH2, Theme.Text);
            lblDTitle.AutoSize = false; lblDTitle.AutoEllipsis = true;
            lblDTitle.Location = new Point(16, 12); lblDTitle.Size = new Size(420, 26);
            lblDTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblDMeta = Ui.Lbl("Click any row on the left to see what it means, what to do, and related activity.", Theme.FSmall, Theme.Muted);
            lblDMeta.AutoSize = false; lblDMeta.AutoEllipsis = true;
            lblDMeta.Location = new Point(17, 42); lblDMeta.Size = new Size(420, 18);
            lblDMeta.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            pillLevel = new StatusPill { Location = new Point(16, 68), Size = new Size(100, 22), Visible = false };
            // x 124 is the level pill's 16 plus its width of 100 plus an 8 gap. ShowDetail moves
            // it again once the level pill has been sized to its text.
            pillTag = new StatusPill { Location = new Point(124, 68), Size = new Size(80, 22), Visible = false };

            var actRow = new FlowLayoutPanel { Location = new Point(12, 96), Size = new Size(430, 34),
                                               WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Hidden until ShowDetail finds a fix guide for the selected event.
            btnFix = Ui.Btn("How to fix", true); btnFix.Height = 28; btnFix.Width = 100; btnFix.Visible = false;
            btnWeb = Ui.Btn("Search web", false); btnWeb.Height = 28; btnWeb.Width = 104;
            btnCopy = Ui.Btn("Copy", false); btnCopy.Height = 28; btnCopy.Width = 70;
            btnAI = Ui.Btn("Ask AI", false); btnAI.Height = 28; btnAI.Width = 82;
            actRow.Controls.AddRange(new Control[] { btnFix, btnWeb, btnCopy, btnAI });

            var tip = new ToolTip();
            tip.SetToolTip(btnAI, "Copies a ready-made question about this event to your clipboard. Paste it into Claude or ChatGPT.");
            tip.SetToolTip(btnCopy, "Copy a short text summary of this event.");
            detHeader.Controls.AddRange(new Control[] { lblDTitle, lblDMeta, pillLevel, pillTag, actRow });

            detTabs = new TabStrip();
            detTabs.Dock = DockStyle.Top;
            detTabs.Items = new[] { "Overview", "Fields explained", "Related", "Notes", "Raw" };

            var tabBody = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            // The five panels match the five tab items by index. All of them fill tabBody, and
            // only the visible one shows.
            detPanels = new Panel[5];
            for (int i = 0; i < detPanels.Length; i++)
            {
                detPanels[i] = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = (i == 0) };
                tabBody.Controls.Add(detPanels[i]);
            }
            detPanels[0].Padding = new Padding(12, 6, 8, 6);
            detPanels[4].Padding = new Padding(12, 6, 8, 6);

            // Overview
            rtOver = Ui.ReadBox();
            // Overview text is written by FillOverview and the Head, Body and BodyB helpers.
            detPanels[0].Controls.Add(rtOver);

            // Fields explained — cells wrap and rows autosize to their
            // content, so long values stay readable.
            gridFields = Ui.Grid();
            gridFields.Columns.Add("Field", "Field");
            gridFields.Columns.Add("Value", "Value");
            gridFields.Columns.Add("Help", "What it means");
            gridFields.Columns["Field"].Width = 150;
            gridFields.Columns["Value"].Width = 170;
            gridFields.Columns["Help"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            gridFields.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            gridFields.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            detPanels[1].Controls.Add(gridFields);

            // Related
            lblRelInfo = Ui.Lbl("", Theme.F, Theme.Text);
            // Fixed height of 76 for the summary text above the related-events grid.
            lblRelInfo.AutoSize = false; lblRelInfo.Dock = DockStyle.Top; lblRelInfo.Height = 76; lblRelInfo.Padding = new Padding(12, 10, 12, 4);
            gridRel = Ui.Grid();
            gridRel.Columns.Add("Time", "Time"); gridRel.Columns.Add("Level", "Level"); gridRel.Columns.Add("Id", "ID");
            gridRel.Columns.Add("Src", "Source"); gridRel.Columns.Add("Sum", "Message");
            gridRel.Columns["Time"].Width = 80; gridRel.Columns["Level"].Width = 108; gridRel.Columns["Id"].Width = 58; gridRel.Columns["Src"].Width = 130;
            gridRel.Columns["Sum"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            detPanels[2].Controls.Add(gridRel);
            detPanels[2].Controls.Add(lblRelInfo);
            gridRel.CellPainting += (s, e) =>
            {
                // Only data cells of column 1 (Level) are custom-painted; header cells have
                // RowIndex -1. Handled stops the default text from drawing over the pill, and an
                // empty level gets background only.
                if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
                e.PaintBackground(e.CellBounds, true);
                string lv = Convert.ToString(e.Value);
                if (lv.Length > 0) Ui.PaintPill(e.Graphics, e.CellBounds, lv, Theme.LevelColor(lv), Theme.LevelTint(lv));
                e.Handled = true;
            };
            gridRel.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0) return;
                // Each related row carries its EvRow in Tag, and rows without one are ignored.
                EvRow jump = gridRel.Rows[e.RowIndex].Tag as EvRow;
                if (jump != null) SelectEvent(jump);
            };

            // Notes
            chkMark = new CheckBox();
            chkMark.Text = "★  Bookmark this event"; chkMark.Font = Theme.FB; chkMark.AutoSize = true;
            chkMark.Location = new Point(16, 14); chkMark.ForeColor = Theme.Text;
            var noteLbl = Ui.Lbl("Your notes (kept on this PC and included in exported reports):", Theme.FSmall, Theme.Muted);
            noteLbl.Location = new Point(18, 46);
            txtNote = new TextBox();
            txtNote.Multiline = true;
            txtNote.ScrollBars = ScrollBars.Vertical;
            txtNote.Location = new Point(16, 68);
            txtNote.Size = new Size(380, 200);
            txtNote.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtNote.BackColor = Theme.Input; txtNote.ForeColor = Theme.Text; txtNote.Font = Theme.F;
            detPanels[3].Controls.Add(chkMark);
            detPanels[3].Controls.Add(noteLbl);
            detPanels[3].Controls.Add(txtNote);
            // Click is used rather than CheckedChanged, so the code that sets Checked in
            // ShowDetail and in the note timer does not toggle the bookmark.
            chkMark.Click += delegate { EvRow ev = CurrentEvent(); if (ev != null) ToggleBookmark(ev); };
            // Each keystroke restarts this timer (see the TextChanged handler below), so a save
            // happens 600 ms after the last keystroke.
            noteTimer.Interval = 600;
            noteTimer.Tick += delegate {
                noteTimer.Stop();
                EvRow ev = detailEv;
                if (ev != null)
                {
                    // Saved under the event the note was typed on, not
                    // whatever happens to be selected in the grid.
                    Bookmarks.Set(ev, txtNote.Text);
                    // RefreshMark runs for the event the note belongs to, which is not necessarily
                    // the current grid row.
                    RefreshMark(ev);
                    loadingNote = true; chkMark.Checked = true; loadingNote = false;
                }
            };
            // loadingNote is raised while notes are loaded or cleared in code, so only user edits
            // start a save.
            txtNote.TextChanged += delegate { if (!loadingNote) { noteTimer.Stop(); noteTimer.Start(); } };

            // Raw
            rtRaw = Ui.ReadBox();
            // A monospace font keeps the indented XML aligned.
            rtRaw.Font = Theme.FMono;
            detPanels[4].Controls.Add(rtRaw);

            // Docking runs from the last control added to the first. The header takes the top, the
            // tabs sit under it, and tabBody fills what is left, so the Fill panel must be added
            // first.
            host.Controls.Add(tabBody);
            host.Controls.Add(detTabs);
            host.Controls.Add(detHeader);

            detTabs.SelectedChanged += (idx) =>
            {
                // Shows only the panel whose index matches the chosen tab.
                for (int i = 0; i < detPanels.Length; i++) detPanels[i].Visible = (i == idx);
            };

            btnFix.Click += delegate
            {
                EvRow ev = CurrentEvent(); if (ev == null) return;
                // The button only acts when a knowledge-base entry with a FixKey exists for this
                // log, source and ID.
                KbEntry kb = Kb.Lookup(ev.Log, ev.Source, ev.Id);
                if (kb != null && kb.FixKey != null) ShowFix(kb.FixKey, "Event " + ev.Id + " - " + ev.Source);
            };
            btnWeb.Click += delegate
            {
                EvRow ev = CurrentEvent(); if (ev == null) return;
                // Example query: "Windows event ID 7000 Service Control Manager", escaped for the
                // URL. A failure to start the browser is ignored.
                try { Process.Start("https://www.bing.com/search?q=" + Uri.EscapeDataString("Windows event ID " + ev.Id + " " + ev.Source)); } catch { }
            };
            btnCopy.Click += delegate
            {
                EvRow ev = CurrentEvent(); if (ev == null) return;
                KbEntry kb = Kb.Lookup(ev.Log, ev.Source, ev.Id);
                // Three lines: time, level, log, ID and source; then the knowledge-base title and
                // tip, empty if there is no entry; then the full message.
                string s = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1} | {2} | Event {3} | {4}\r\n{5}\r\n{6}",
                    ev.Time, ev.Level, ev.Log, ev.Id, ev.Source, kb != null ? kb.Title + " - " + kb.Tip : "", ev.Message);
                // Clipboard errors are ignored, and the status is only set when the copy succeeds.
                try { Clipboard.SetText(s); SetStatus("Event summary copied to clipboard."); } catch { }
            };
            btnAI.Click += delegate
            {
                EvRow ev = CurrentEvent();
                if (ev != null) CopyAiPrompt(ev);
            };

            // Runs last because ShowDetail touches every control created above; it shows the empty
            // "Select an event" state.
            ShowDetail();
        }

        // Copies a ready-made question to the clipboard for pasting into any AI.
        private void CopyAiPrompt(EvRow ev)
        {
            var sb = new StringBuilder();
            sb.AppendLine("I am a junior IT admin. Please explain this Windows event in plain English, tell me the most likely causes in order, and give step-by-step troubleshooting I can follow (with exact commands where useful).");
            sb.AppendLine();
            sb.AppendLine("Event ID: " + ev.Id + "   Level: " + ev.Level + "   Log: " + ev.Log);
            sb.AppendLine("Source: " + ev.Source + "   Computer: " + ev.Computer + "   Time: " + ev.Time.ToString("yyyy-MM-dd HH:mm:ss"));
            // Needs typeStats from BuildTypeCounts; an event type missing from it counts as 1.
            int same = SameCount(ev);
            sb.AppendLine("It occurred " + same + " time(s) in my scan.");
            sb.AppendLine();
            sb.AppendLine("Message:");
            sb.AppendLine(ev.Message);
            // At most 25 fields are listed, and values over 200 characters are cut.
            var data = ParseData(ev.Xml);
            if (data.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Fields:");
                // At most 25 fields are listed. Values longer than 200 characters are cut and marked
                // with "...".
                foreach (var kv in data.Take(25))
                    sb.AppendLine("  " + kv.Key + " = " + (kv.Value.Length > 200 ? kv.Value.Substring(0, 200) + "..." : kv.Value));
            }
            // The window runs from 5 minutes before to 2 minutes after, so an event at 10:00:00
            // covers 09:55:00 to 10:02:00. The MinValue check avoids the out-of-range error that
            // subtracting from the earliest DateTime would throw.
            DateTime lo = ev.Time > DateTime.MinValue.AddMinutes(5) ? ev.Time.AddMinutes(-5) : DateTime.MinValue, hi = ev.Time.AddMinutes(2);
            // Leaves out the event itself and Information and Audit Success entries, then keeps
            // the 10 earliest by time.
            var nearby = events.Where(e => e.Idx != ev.Idx && e.Time >= lo && e.Time <= hi && e.Level != "Information" && e.Level != "Audit Success")
                               .OrderBy(e => e.Time).Take(10).ToList();
            if (nearby.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Other warnings/errors just before and after:");
                foreach (EvRow n in nearby)
                    sb.AppendLine("  " + n.Time.ToString("HH:mm:ss") + " " + n.Level + " ID " + n.Id + " " + n.Source + ": " + n.Summary);
            }
            // The status message only appears if the clipboard write succeeds.
            try { Clipboard.SetText(sb.ToString()); SetStatus("AI prompt copied. Paste it into Claude or ChatGPT."); }
            catch { }
        }

        // ---- helpers ----
        // "how many times has THIS exact event (log+source+id) happened"
        private class TypeStat { public int Count; public DateTime First; public DateTime Last; }

        /// <summary>
        /// The \x01 separator keeps keys distinct where plain joining would not, so source "AB"
        /// with id 1 cannot collide with source "A" and id "B1".
        /// </summary>
        private static string TypeKey(EvRow e) { return e.Log + "\x01" + e.Source + "\x01" + e.Id; }
        /// <summary>
        /// Rebuilds the whole dictionary from events, so it has to run again after events change.
        /// First and Last hold the earliest and latest times whatever order the events arrive in.
        /// </summary>
        private void BuildTypeCounts()
        {
            typeStats = new Dictionary<string, TypeStat>();
            foreach (var e in events)
            {
                string k = TypeKey(e);
                TypeStat st;
                if (!typeStats.TryGetValue(k, out st)) { st = new TypeStat { First = e.Time, Last = e.Time }; typeStats[k] = st; }
                st.Count++;
                if (e.Time < st.First) st.First = e.Time;
                if (e.Time > st.Last) st.Last = e.Time;
            }
        }
        /// <summary>
        /// Falls back to 1, which counts only the event itself, when its type is not in the
        /// dictionary.
        /// </summary>
        private int SameCount(EvRow ev) { TypeStat st; return typeStats.TryGetValue(TypeKey(ev), out st) ? st.Count : 1; }

        /// <summary>
        /// Maps the current grid row to an event through its Idx cell as a position in events; a
        /// missing cell value or an out-of-range index gives null.
        /// </summary>
        private EvRow CurrentEvent()
        {
            if (grid == null || grid.CurrentRow == null) return null;
            object o = grid.CurrentRow.Cells["Idx"].Value;
            if (o == null || o is DBNull) return null;
            int i = (int)o;
            return (i >= 0 && i < events.Count) ? events[i] : null;
        }

        // Pull <Data Name="...">value</Data> pairs out of the event XML (names vary by logging provider).
        private static List<KeyValuePair<string, string>> ParseData(string xml)
        {
            // An empty or null payload returns an empty list, and any parse error returns whatever
            // was collected before it.
            var list = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(xml)) return list;
            try
            {
                var doc = new XmlDocument();
                // With no resolver, external DTDs and entities in the event XML are not fetched.
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                XmlNode holder = null;
                // EventData is preferred; otherwise the first child of UserData is used as the
                // element whose children are the fields.
                XmlNodeList ed = doc.GetElementsByTagName("EventData");
                if (ed.Count > 0) holder = ed[0];
                else { XmlNodeList ud = doc.GetElementsByTagName("UserData"); if (ud.Count > 0 && ud[0].FirstChild != null) holder = ud[0].FirstChild; }
                if (holder == null) return list;
                int unnamed = 0;
                foreach (XmlNode item in holder.ChildNodes)
                {
                    string name = item.Name;
                    if (item.Attributes != null && item.Attributes["Name"] != null) name = item.Attributes["Name"].Value;
                    // The counter grows for every child, named or not. For example, an unnamed
                    // third child becomes "Data2".
                    if (string.IsNullOrEmpty(name) || name == "Data") name = "Data" + unnamed;
                    unnamed++;
                    string val = item.InnerText;
                    // Empty values, "-" and repeated names are dropped; when a name repeats, the
                    // first value wins.
                    if (!string.IsNullOrEmpty(val) && val != "-" && !list.Any(k => k.Key == name))
                        list.Add(new KeyValuePair<string, string>(name, val));
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Linear lookup that returns the first value with this key, or null if none matches.
        /// </summary>
        private static string GetField(List<KeyValuePair<string, string>> d, string key)
        {
            foreach (var kv in d) if (kv.Key == key) return kv.Value;
            return null;
        }

        /// <summary>
        /// Re-indents the XML without a declaration; empty input shows "(not available)" and
        /// unparsable input is returned unchanged.
        /// </summary>
        private static string PrettyXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return "(not available)";
            try
            {
                var doc = new XmlDocument(); doc.XmlResolver = null; doc.LoadXml(xml);
                var sb = new StringBuilder();
                var st = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                using (XmlWriter xw = XmlWriter.Create(sb, st)) doc.Save(xw);
                return sb.ToString();
            }
            catch { return xml; }
        }

        /// <summary>
        /// Refills every detail control for the current grid row; it does nothing until BuildDetail
        /// has run.
        /// </summary>
        private void ShowDetail()
        {
            if (detTabs == null) return;
            EvRow ev = CurrentEvent();

            // Save a pending note under the event it was typed on before
            // switching away; `ev` is the event about to be shown.
            if (noteTimer.Enabled)
            {
                noteTimer.Stop();
                EvRow dev = detailEv;
                // When switching to another event the pending note is always saved. When staying
                // on the same event, it is saved only if that event already has a bookmark entry.
                if (dev != null && (!ReferenceEquals(dev, ev) || Bookmarks.Has(dev)))
                {
                    Bookmarks.Set(dev, txtNote.Text);
                    // The mark is refreshed only while dev is still the object stored at its Idx
                    // in events.
                    if (dev.Idx >= 0 && dev.Idx < events.Count && ReferenceEquals(events[dev.Idx], dev))
                        RefreshMark(dev);
                }
            }
            detailEv = ev;

            rtOver.Clear(); rtRaw.Clear(); gridFields.Rows.Clear(); gridRel.Rows.Clear();
            // loadingNote keeps this clearing from starting a note save for the new event.
            loadingNote = true; txtNote.Text = ""; chkMark.Checked = false; loadingNote = false;
            if (ev == null)
            {
                lblDTitle.Text = "Select an event"; lblDMeta.Text = "Click any row on the left to see what it means, what to do, and related activity.";
                pillLevel.Visible = false; pillTag.Visible = false; btnFix.Visible = false; lblRelInfo.Text = ""; return;
            }
            KbEntry kb = Kb.Lookup(ev.Log, ev.Source, ev.Id);
            lblDTitle.Text = "Event " + ev.Id + (kb != null ? "  -  " + kb.Title : "");
            lblDMeta.Text = ev.Time.ToString("yyyy-MM-dd HH:mm:ss") + "   |   " + ev.Source + "   |   " + ev.Log + "   |   " + ev.Computer;
            pillLevel.Label = ev.Level; pillLevel.Fore = Theme.LevelColor(ev.Level); pillLevel.Back = Theme.LevelTint(ev.Level);
            // Each pill is 22 px wider than its text measured in the small bold font.
            pillLevel.Width = TextRenderer.MeasureText(ev.Level, Theme.FSmallB).Width + 22; pillLevel.Visible = true; pillLevel.Invalidate();
            if (kb != null)
            {
                pillTag.Label = kb.Tag; pillTag.Fore = Theme.TagColor(kb.Tag); pillTag.Back = Theme.TagBack;
                // The tag pill sits 8 px to the right of the level pill, whose width was just set.
                pillTag.Left = pillLevel.Right + 8;
                pillTag.Width = TextRenderer.MeasureText(kb.Tag, Theme.FSmallB).Width + 22; pillTag.Visible = true; pillTag.Invalidate();
            }
            else
            {
                pillTag.Visible = false;
            }
            // The button is shown only when the fix key resolves to a guide, so a dangling key
            // shows no button.
            btnFix.Visible = (kb != null && kb.FixKey != null && Kb.Guide(kb.FixKey) != null);

            // The flag is raised while loading, so the note shown here is not saved back straight
            // away.
            loadingNote = true; chkMark.Checked = Bookmarks.Has(ev); txtNote.Text = Bookmarks.Note(ev); loadingNote = false;

            // Parsed once and shared by the Overview and Fields tabs.
            var data = ParseData(ev.Xml);
            FillOverview(ev, kb, data);
            FillFields(data);
            FillRelated(ev);
            // Raw tab: original message + XML payload from the event log.
            Ui.Rt(rtRaw, "MESSAGE\r\n", Theme.FMono, Theme.Accent);
            Ui.Rt(rtRaw, ev.Message + "\r\n\r\n", Theme.FMono, Theme.Text);
            Ui.Rt(rtRaw, "XML\r\n", Theme.FMono, Theme.Accent);
            Ui.Rt(rtRaw, PrettyXml(ev.Xml), Theme.FMono, Theme.Text);
            // Moves the caret to the start, so the Raw tab opens at the top rather than at the end
            // of the appended text.
            rtRaw.SelectionStart = 0; rtRaw.ScrollToCaret();
        }

        // ----- small formatting helpers for the Overview tab -----
        private void Head(string t) { Ui.Rt(rtOver, "\r\n" + t + "\r\n", Theme.FSmallB, Theme.Accent); }
        /// <summary>
        /// Head adds a blank line before each heading; Body and BodyB write one line each, in
        /// regular or bold text.
        /// </summary>
        private void Body(string t) { Ui.Rt(rtOver, t + "\r\n", Theme.F, Theme.Text); }
        private void BodyB(string t) { Ui.Rt(rtOver, t + "\r\n", Theme.FB, Theme.Text); }
    }
}
