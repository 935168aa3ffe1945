/*
 * Dialog that edits a caller-owned ScanState in place: the constructor copies the state into radio
 * buttons, text boxes, a log checklist, a time-range combo with custom pickers, severity boxes, an
 * id filter and an event cap. Buttons reshape the log checklist, and Load log list replaces it
 * with the logs the target computer reports through Reader.ListLogs. Only when the form closes
 * with OK does OnClosing write every control back into the state and persist it with
 * Settings.SaveScan; the Credentials button stores its result in the state as soon as that dialog
 * returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EventLens
{
    /// <summary>Where should the events come from?  Live logs or a saved .evtx file.</summary>
    internal class ScanOptionsForm : Form
    {
        /// <summary>
        /// The same object the caller passed in; changes made here are visible to the caller
        /// without being returned.
        /// </summary>
        private ScanState st;
        private RadioButton rbLive;
        private RadioButton rbFile;
        private TextBox txtComp;
        private TextBox txtFile;
        private TextBox txtIds;
        private CheckedListBox clb;
        private ComboBox cmbTime;
        private DateTimePicker dtpFrom;
        private DateTimePicker dtpTo;
        private CheckBox chkCrit, chkErr, chkWarn, chkInfo;
        private NumericUpDown nudMax;
        private CheckBox chkExtras;
        private Label lblCred;

        public ScanOptionsForm(ScanState state)
        {
            st = state;
            Text = "Scan options";
            Font = Theme.F;
            BackColor = Theme.Bg;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 560);

            // ---------------- source
            int y = 14;
            Label head = Ui.Lbl("Where should EventLens read events from?", Theme.FH2, Theme.Text);
            head.Location = new Point(18, y);
            Controls.Add(head);
            y += 38;
            rbLive = new RadioButton();
            rbLive.Text = "Live logs on a computer";
            rbLive.Location = new Point(20, y);
            rbLive.AutoSize = true;
            // Both radio buttons sit directly on the form, so they are mutually exclusive and
            // exactly one reflects st.Live.
            rbLive.Checked = st.Live;
            Controls.Add(rbLive);
            rbFile = new RadioButton();
            rbFile.Text = "A saved .evtx file";
            rbFile.Location = new Point(250, y);
            rbFile.AutoSize = true;
            rbFile.Checked = !st.Live;
            Controls.Add(rbFile);
            y += 30;

            Label lbComp = Ui.Lbl("Computers (comma-separated, empty = this PC)", Theme.FSmall, Theme.Muted);
            lbComp.Location = new Point(20, y);
            Controls.Add(lbComp);
            Label lbFile = Ui.Lbl(".evtx file", Theme.FSmall, Theme.Muted);
            lbFile.Location = new Point(340, y);
            Controls.Add(lbFile);
            y += 18;
            txtComp = new TextBox();
            txtComp.Location = new Point(20, y);
            txtComp.Width = 200;
            txtComp.Text = st.Computer;
            Controls.Add(txtComp);
            Button bCred = Ui.Btn("Credentials...", false);
            bCred.Location = new Point(226, y - 4);
            bCred.Width = 100;
            Controls.Add(bCred);
            txtFile = new TextBox();
            txtFile.Location = new Point(340, y);
            txtFile.Width = 210;
            // Read-only, so the path only changes through Browse; a null FilePath shows as an
            // empty box.
            txtFile.ReadOnly = true;
            txtFile.Text = st.FilePath ?? "";
            Controls.Add(txtFile);
            Button bBrowse = Ui.Btn("Browse", false);
            bBrowse.Location = new Point(556, y - 4);
            bBrowse.Width = 70;
            Controls.Add(bBrowse);
            y += 34;
            // Reflects the credentials already in the state; the Credentials button later rewrites
            // this text.
            lblCred = Ui.Lbl(st.Cred != null ? "Using credentials for " + st.Cred.User : "Using your current Windows login", Theme.FSmall, Theme.Muted);
            lblCred.Location = new Point(20, y);
            Controls.Add(lblCred);
            y += 28;

            // ---------------- logs
            Label lbLogs = Ui.Lbl("Logs to include", Theme.FB, Theme.Text);
            lbLogs.Location = new Point(20, y);
            Controls.Add(lbLogs);
            Button bLoad = Ui.Btn("Load log list", false);
            bLoad.Location = new Point(130, y - 6);
            bLoad.Width = 110;
            bLoad.Height = 28;
            Controls.Add(bLoad);
            Button bCore = Ui.Btn("Core 3", false);
            bCore.Location = new Point(250, y - 6);
            bCore.Width = 70;
            bCore.Height = 28;
            Controls.Add(bCore);
            Button bAll = Ui.Btn("All", false);
            bAll.Location = new Point(326, y - 6);
            bAll.Width = 50;
            bAll.Height = 28;
            Controls.Add(bAll);
            Button bNone = Ui.Btn("None", false);
            bNone.Location = new Point(382, y - 6);
            bNone.Width = 56;
            bNone.Height = 28;
            Controls.Add(bNone);
            y += 28;
            clb = new CheckedListBox();
            clb.Location = new Point(20, y);
            clb.Size = new Size(260, 200);
            clb.CheckOnClick = true;
            clb.IntegralHeight = false;
            // The three core logs are always listed, checked only if the state already selects
            // them; any other saved log is appended checked, e.g. st.Logs of System plus one extra
            // log shows System checked, Application and Security unchecked and the extra log
            // checked at the bottom.
            string[] defs = new string[] { "System", "Application", "Security" };
            foreach (string d in defs)
            {
                clb.Items.Add(d, st.Logs.Contains(d));
            }
            // show any selected logs that were not in the default list
            foreach (string l in st.Logs)
            {
                // Skips names already listed, so a selected default log is not added a second
                // time.
                if (!clb.Items.Contains(l)) clb.Items.Add(l, true);
            }
            Controls.Add(clb);

            int x2 = 300;
            int y2 = y - 2;

            // ---------------- time
            Label lbTime = Ui.Lbl("Time range", Theme.FB, Theme.Text);
            lbTime.Location = new Point(x2, y2);
            Controls.Add(lbTime);
            y2 += 22;
            cmbTime = new ComboBox();
            cmbTime.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTime.Location = new Point(x2, y2);
            cmbTime.Width = 320;
            cmbTime.Items.AddRange(ScanState.TimeNames);
            // The combo holds ScanState.TimeNames in order, so TimeIndex is used directly as the
            // selected index and must lie within that array.
            cmbTime.SelectedIndex = st.TimeIndex;
            Controls.Add(cmbTime);
            y2 += 30;

            dtpFrom = new DateTimePicker();
            dtpFrom.Format = DateTimePickerFormat.Custom;
            dtpFrom.CustomFormat = "yyyy-MM-dd HH:mm";
            dtpFrom.Value = st.From;
            dtpFrom.Location = new Point(x2, y2);
            dtpFrom.Width = 154;
            dtpTo = new DateTimePicker();
            dtpTo.Format = DateTimePickerFormat.Custom;
            dtpTo.CustomFormat = "yyyy-MM-dd HH:mm";
            dtpTo.Value = st.To;
            dtpTo.Location = new Point(x2 + 166, y2);
            dtpTo.Width = 154;
            // The From and To pickers are only shown for index 7; the handler below applies the
            // same test on every selection change, so both places must use the same index.
            dtpFrom.Visible = dtpTo.Visible = (st.TimeIndex == 7);
            Controls.Add(dtpFrom);
            Controls.Add(dtpTo);
            y2 += 34;

            cmbTime.SelectedIndexChanged += delegate
            {
                dtpFrom.Visible = dtpTo.Visible = (cmbTime.SelectedIndex == 7);
            };

            // ---------------- severity
            Label lbSev = Ui.Lbl("Severity levels", Theme.FB, Theme.Text);
            lbSev.Location = new Point(x2, y2);
            Controls.Add(lbSev);
            y2 += 22;
            chkCrit = Chk("Critical", st.Crit, x2, y2);
            chkErr = Chk("Error", st.Err, x2 + 100, y2);
            y2 += 24;
            chkWarn = Chk("Warning", st.Warn, x2, y2);
            chkInfo = Chk("Info / Audit", st.Info, x2 + 100, y2);
            y2 += 34;

            // ---------------- ids and count
            Label lbIds = Ui.Lbl("Only these Event IDs (optional)", Theme.FB, Theme.Text);
            lbIds.Location = new Point(x2, y2);
            Controls.Add(lbIds);
            y2 += 22;
            txtIds = new TextBox();
            txtIds.Location = new Point(x2, y2);
            txtIds.Width = 320;
            txtIds.Text = st.Ids;
            Controls.Add(txtIds);
            ToolTip tt = new ToolTip();
            tt.SetToolTip(txtIds, "Examples: 4624,4625  |  1000-1010  |  -4634 (exclude)");
            y2 += 26;
            Label lbMax = Ui.Lbl("Max events per log", Theme.FB, Theme.Text);
            lbMax.Location = new Point(x2, y2 + 4);
            Controls.Add(lbMax);
            nudMax = new NumericUpDown();
            nudMax.Minimum = 100;
            nudMax.Maximum = 100000;
            nudMax.Increment = 1000;
            // Clamped into the control's 100 to 100000 range first, because assigning a
            // NumericUpDown Value outside Minimum and Maximum throws; e.g. a saved 50 becomes 100
            // and 250000 becomes 100000.
            nudMax.Value = Math.Min(100000, Math.Max(100, st.Max));
            nudMax.Location = new Point(x2 + 150, y2);
            nudMax.Width = 100;
            Controls.Add(nudMax);

            chkExtras = new CheckBox();
            chkExtras.Text = "Also read topic logs (printers, USB, Wi-Fi, scheduled tasks, Remote Desktop, Defender, Group Policy ...)";
            chkExtras.Checked = st.Extras;
            chkExtras.AutoSize = true;
            // Placed at fixed coordinates rather than from y or y2, below both columns.
            chkExtras.Location = new Point(20, 472);
            Controls.Add(chkExtras);
            ToolTip tt2 = new ToolTip();
            tt2.SetToolTip(chkExtras, "Lets you search plain words like printer, usb or wifi. Logs that do not exist or are switched off are skipped.");

            Label lbTip = Ui.Lbl("Tip: start with the default (last 7 days, 3 core logs). Widen only if you need older events.", Theme.FSmall, Theme.Muted);
            lbTip.Location = new Point(20, 500);
            Controls.Add(lbTip);

            Button bOk = Ui.Btn("Scan now", true);
            bOk.Location = new Point(430, 512);
            bOk.Width = 110;
            // A button with a DialogResult closes the form with that result when clicked, and
            // AcceptButton and CancelButton map Enter and Escape to these two buttons.
            bOk.DialogResult = DialogResult.OK;
            Controls.Add(bOk);
            Button bCancel = Ui.Btn("Cancel", false);
            bCancel.Location = new Point(546, 512);
            bCancel.Width = 80;
            bCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(bCancel);
            AcceptButton = bOk;
            CancelButton = bCancel;

            // ---------------- events
            bCred.Click += delegate
            {
                using (CredForm f = new CredForm())
                {
                    if (f.ShowDialog(this) == DialogResult.OK && f.Result != null)
                    {
                        // The chosen credentials go into the state immediately, so they stay set
                        // even if this scan dialog is then cancelled.
                        st.Cred = f.Result;
                        lblCred.Text = "Using credentials for " + st.Cred.User;
                    }
                }
            };
            bBrowse.Click += delegate
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = "Event log files (*.evtx)|*.evtx|All files|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        txtFile.Text = dlg.FileName;
                        // Picking a file also switches the source to file mode.
                        rbFile.Checked = true;
                    }
                }
            };
            bLoad.Click += delegate { LoadLogs(); };
            bCore.Click += delegate
            {
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    string l = (string)clb.Items[i];
                    // Checks exactly the three core names and unchecks everything else, including
                    // logs added by Load log list.
                    clb.SetItemChecked(i, l == "System" || l == "Application" || l == "Security");
                }
            };
            bAll.Click += delegate
            {
                for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, true);
            };
            bNone.Click += delegate
            {
                for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, false);
            };

            // OnClosing runs on every close, whichever way the form is closed, and decides itself
            // whether to save.
            FormClosing += OnClosing;
            Theme.Skin(this);
        }

        private CheckBox Chk(string text, bool on, int x, int y)
        {
            CheckBox c = new CheckBox();
            c.Text = text;
            c.Checked = on;
            c.Location = new Point(x, y);
            c.AutoSize = true;
            Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Fetches the log names of one computer and rebuilds the checklist, keeping a check on
        /// each previously checked name the new list still contains; checked names it lacks are
        /// dropped.
        /// </summary>
        private void LoadLogs()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                string comp = null;
                // Only the first name is used. The text is trimmed and split on commas, semicolons
                // and spaces: "srv1, srv2" gives srv1; an empty box or "." gives null; " ,srv1"
                // trims to ",srv1", whose first piece is empty, so it also gives null.
                string[] names = Regex.Split(txtComp.Text.Trim(), @"[,; ]+");
                if (names.Length > 0 && names[0].Length > 0 && names[0] != ".") comp = names[0];
                List<string> keep = new List<string>();
                foreach (object o in clb.CheckedItems) keep.Add((string)o);
                // ListLogs runs before the list is cleared, so if it throws, the existing items
                // and checks stay as they were.
                List<string> logs = Reader.ListLogs(comp, st.Cred);
                clb.Items.Clear();
                foreach (string l in logs) clb.Items.Add(l, keep.Contains(l));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not list logs: " + ex.Message, "EventLens");
            }
            // Restored after the catch, which takes any Exception, so the wait cursor is reset on
            // success and failure alike.
            Cursor = Cursors.Default;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel, Escape or the window close button leave the state untouched here.
            if (DialogResult != DialogResult.OK) return;
            st.Live = rbLive.Checked;
            st.Computer = txtComp.Text.Trim();
            // An empty path is stored as null, the reverse of the null-to-empty mapping in the
            // constructor.
            st.FilePath = txtFile.Text.Length > 0 ? txtFile.Text : null;
            // The log list is rebuilt from the checked items only, so unchecked entries leave the
            // state.
            st.Logs.Clear();
            foreach (object o in clb.CheckedItems) st.Logs.Add((string)o);
            st.TimeIndex = cmbTime.SelectedIndex;
            // From and To are saved whatever time index is selected, so the pickers come back with
            // these values next time.
            st.From = dtpFrom.Value;
            st.To = dtpTo.Value;
            st.Crit = chkCrit.Checked;
            st.Err = chkErr.Checked;
            st.Warn = chkWarn.Checked;
            st.Info = chkInfo.Checked;
            st.Ids = txtIds.Text.Trim();
            st.Max = (int)nudMax.Value;
            st.Extras = chkExtras.Checked;
            // Persists only after every field has been copied back into the state.
            Settings.SaveScan(st);
        }
    }
}
