/*
 * Drives ScanOptionsForm through a real modal dialog. It checks what OK and Cancel do to a
 * ScanState, to the saved settings and to the LoadConfig built from the state. Private controls
 * are reached by field name through reflection, so renaming a control field breaks these tests.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EventLens.Tests
{
    public class ScanOptionsFormTests
    {
        static T Field<T>(object o, string name)
        {
            // An unknown field name makes GetField return null, and the call then fails with a
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Opens the dialog, lets edit change its controls, then closes it with OK or Cancel.
        static DialogResult Close(ScanState st, bool ok, Action<ScanOptionsForm> edit)
        {
            using (var f = new ScanOptionsForm(st))
            {
                // ShowDialog blocks until the form closes. The edits and the button click
                // therefore run from the Shown handler, inside the dialog's own message loop.
                f.Shown += delegate { edit(f); ((Button)(ok ? f.AcceptButton : f.CancelButton)).PerformClick(); };
                return f.ShowDialog();
            }
        }

        static void Edit(ScanOptionsForm f)
        {
            Field<TextBox>(f, "txtIds").Text = "4624-4625,-4634";
            Field<CheckBox>(f, "chkInfo").Checked = false;
            Field<CheckBox>(f, "chkExtras").Checked = false;
            Field<NumericUpDown>(f, "nudMax").Value = 700;
            // Index 2 of the time list is expected to mean the last 24 hours, as the Start check
            // below shows.
            Field<ComboBox>(f, "cmbTime").SelectedIndex = 2;
            var clb = Field<CheckedListBox>(f, "clb");
            // Leaves Application as the only checked log.
            for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, (string)clb.Items[i] == "Application");
        }

        [Fact]
        public void OkWritesTheChoicesBackAndToConfigBuildsThem()
        {
            TestLogs.Root();
            // TestLogs.Root runs first, so its static constructor has already moved HOME before
            // Settings reads it.
            Settings.Load();
            var st = new ScanState(false);
            Assert.Equal(DialogResult.OK, Close(st, true, Edit));
            Assert.Equal(new[] { "Application" }, st.Logs.ToArray());
            Assert.Equal("4624-4625,-4634", st.Ids);

            var saved = new ScanState(false);
            // Reloading settings into a new ScanState shows that OK saved the choices and did not
            // just change st.
            Settings.Load();
            Settings.LoadScan(saved);
            Assert.Equal(new[] { "Application" }, saved.Logs.ToArray());
            Assert.Equal(700, saved.Max);
            Assert.False(saved.Info);

            LoadConfig cfg = st.ToConfig();
            Assert.Equal(new[] { "Application" }, cfg.Logs.ToArray());
            // With Information unchecked, the levels are 1 to 3 and AllLevels is off.
            Assert.Equal(new[] { 1, 2, 3 }, cfg.LevelCodes.ToArray());
            Assert.False(cfg.AllLevels);
            Assert.Equal(700, cfg.Max);
            Assert.Equal(new[] { 4624, 4625 }, cfg.IdRanges.Single());
            Assert.Equal(new[] { 4634 }, cfg.IdExcludes.ToArray());
            // Start must fall within a minute of 24 hours before now.
            Assert.InRange((DateTime.Now.AddHours(-24) - cfg.Start.Value).TotalMinutes, -1, 1);
        }

        [Fact]
        public void CancelLeavesStateAndSettingsAsTheyWere()
        {
            TestLogs.Root();
            Settings.Load();
            // The stored max is 3000, yet the new ScanState below starts at 5000, so the
            // constructor is not expected to read it.
            Settings.Set("scan.max", "3000");
            var st = new ScanState(false);
            Assert.Equal(DialogResult.Cancel, Close(st, false, Edit));
            Assert.Equal(new[] { "System", "Application" }, st.Logs.ToArray());
            Assert.Equal(5000, st.Max);
            Assert.True(st.Info);
            // Cancel must not write back, so the stored value stays 3000.
            Assert.Equal("3000", Settings.Get("scan.max", ""));
        }
    }
}
