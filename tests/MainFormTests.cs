using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EventLens.Tests
{
    // The window as Program opens it, driven through its own methods (under xvfb-run).
    public class MainFormTests
    {
        static readonly DateTime Now = DateTime.Now;

        // Every window of these tests lives on this one UI thread. What a background worker posts
        // back to it runs when Idle pumps: Mono's own WinForms context (which each new control
        // installs unless AutoInstall is off) delivers to the first thread that used WinForms in
        // the process, which may be another test's.
        static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
        static readonly Pump pump = new Pump();
        static MainFormTests()
        {
            var t = new Thread(() => { foreach (Action a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        class Pump : SynchronizationContext
        {
            readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) { posted.Enqueue(() => d(state)); }
            public void Run() { Action a; while (posted.TryDequeue(out a)) a(); }
        }

        // Opens the window as Program does, on a first start (no settings file) unless told
        // otherwise, waits for its start-up scan of EVENTLOG_ROOT (or the file named) and runs the
        // test; the window is closed afterwards.
        static void WithWindow(Action<W> test, string file = null, bool firstStart = true)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            ui.Add(() =>
            {
                try
                {
                    if (firstStart) File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EventLens", "settings.ini"));
                    Settings.Load();
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(pump);
                    using (var f = new MainForm(file))
                    {
                        var w = new W(f);
                        f.Show();
                        w.Idle();
                        try { test(w); } finally { f.Close(); }
                    }
                }
                catch (Exception ex) { error = ex; }
                finally { WindowsFormsSynchronizationContext.AutoInstall = true; done.Set(); }
            });
            done.Wait();
            if (error != null) throw new Exception(error.Message, error);
        }

        // Reaches the window's private members.
        class W
        {
            public readonly MainForm F;
            public W(MainForm f) { F = f; }
            static MemberInfo M(string name) { return typeof(MainForm).GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)[0]; }
            public T Get<T>(string field) { return (T)((FieldInfo)M(field)).GetValue(F); }
            public object Call(string method, params object[] args) { var r = ((MethodInfo)M(method)).Invoke(F, args); Idle(); return r; }
            public List<EvRow> Events { get { return Get<List<EvRow>>("events"); } }
            // Pumps messages until the start-up load has begun (a scan, or a file that makes the
            // view static), no scan or Services page load runs, and pending timers (the 300 ms
            // search) have fired.
            public void Idle()
            {
                var until = DateTime.Now.AddSeconds(30);
                Func<bool> busy = () =>
                {
                    var bw = Get<System.ComponentModel.BackgroundWorker>("bw"); var svc = Get<System.ComponentModel.BackgroundWorker>("svcBw");
                    return (bw == null ? !Get<bool>("isStatic") : bw.IsBusy) || (svc != null && svc.IsBusy);
                };
                do { Application.DoEvents(); pump.Run(); Thread.Sleep(20); } while (DateTime.Now < until && busy());
                for (var end = DateTime.Now.AddMilliseconds(400); DateTime.Now < end; Thread.Sleep(20)) { Application.DoEvents(); pump.Run(); }
            }
            // The events the Events grid shows, in its order.
            public List<EvRow> Shown()
            {
                var g = Get<DataGridView>("grid");
                return g.Rows.Cast<DataGridViewRow>().Select(r => Events[(int)r.Cells["Idx"].Value]).ToList();
            }
            public void Search(string q) { Get<TextBox>("txtSearch").Text = q; Idle(); }
            // Raises a control's protected handler, as a click, double-click or key press on it does.
            public void On(Control c, string handler, EventArgs e)
            {
                c.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
                Idle();
            }
        }

        static string Filter(string q)
        {
            return (string)typeof(MainForm).GetMethod("BuildFilter", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { q });
        }

        [Fact]
        public void DemoDataFillsTheDashboardScoreAndTheEventsGrid()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.Call("LoadDemo");
                HeroCard hero = w.Get<FlowLayoutPanel>("dashFlow").Controls.OfType<HeroCard>().Single();
                Assert.Equal(Health.Score(Health.Evaluate(w.Events)), hero.Score);
                Assert.True(w.Events.Count > 100);
                // A health card offers "How to fix" only for a guide of its own check: account
                // changes have none, new services theirs.
                var cards = w.Get<FlowLayoutPanel>("dashFlow").Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Card>());
                Func<string, bool> hasFix = name => cards.Single(c => c.Controls.OfType<Label>().Any(l => l.Text == name)).Controls.OfType<Button>().Any(b => b.Text == "How to fix");
                Assert.True(hasFix("New services & tasks"));
                Assert.False(hasFix("Account & group changes"));
                w.F.ShowPage(1);
                w.Idle();
                Assert.Equal(w.Events.Select(e => e.Idx), w.Shown().Select(e => e.Idx));
                Assert.StartsWith(w.Events.Count.ToString("N0") + " of ", w.Get<Label>("lblCount").Text);
            });
        }

        [Fact]
        public void ScanOfAStandInFolderListsItsEventsOnEveryPage()
        {
            TestLogs.Root(
                "System", TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-5), "Spooler running")
                    + TestLogs.Ev("System", 41, 1, "Microsoft-Windows-Kernel-Power", Now.AddHours(-2), "Rebooted"),
                "Application", TestLogs.Ev("Application", 1000, 2, "Application Error", Now.AddHours(-1), "app.exe crashed"),
                "Security", "");
            WithWindow(w =>
            {
                Assert.Equal(new[] { "app.exe crashed", "Rebooted", "Spooler running" }, w.Events.Select(e => e.Message).ToArray());
                Assert.Equal(new[] { "app.exe crashed", "Rebooted", "Spooler running" }, w.Shown().Select(e => e.Message).ToArray());
                Assert.Contains("3 events", w.Get<Label>("lblScanInfo").Text);
                Assert.Equal(3, w.Get<TimelineChart>("chart").Buckets.Sum(b => b.Total));
                Assert.Equal(2, w.Get<DataTable>("dtCmp").Rows.Count);
            });
        }

        [Fact]
        public void SearchNarrowsTheEventsGridToTheMatchingRows()
        {
            TestLogs.Root("Application",
                TestLogs.Ev("Application", 4625, 2, "Logon Watch", Now.AddHours(-4), "failed one")
                + TestLogs.Ev("Application", 4625, 2, "XTool", Now.AddHours(-3), "failed by x")
                + TestLogs.Ev("Application", 4624, 4, "Logon Watch", Now.AddHours(-2), "worked")
                + TestLogs.Ev("Application", 4625, 3, "Logon Watch", Now.AddHours(-1), "failed two"),
                "System", "", "Security", "");
            WithWindow(w =>
            {
                w.F.ShowPage(1);
                w.Search("id:4625 -src:x");
                Assert.Equal(new[] { "failed two", "failed one" }, w.Shown().Select(e => e.Message).ToArray());
                Assert.True(w.Get<Panel>("filterBar").Visible);
                w.Call("ClearEventFilters");
                Assert.Equal(4, w.Shown().Count);
                Assert.False(w.Get<Panel>("filterBar").Visible);
            });
        }

        [Fact]
        public void ASavedScanOpensWithTheSameEvents()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".elsnap");
            List<string> saved = null;
            WithWindow(w =>
            {
                w.Call("LoadDemo");
                saved = w.Events.Select(Bookmarks.Key).ToList();
                SnapshotIO.Save(path, w.Events, w.Get<string>("scanDescription"));
            });
            // Named on the command line, OnShown opens it instead of scanning.
            WithWindow(w =>
            {
                Assert.Equal(saved, w.Events.Select(Bookmarks.Key).ToList());
                Assert.Equal(saved.Count, w.Shown().Count);
                Assert.Contains("not live", w.Get<Label>("lblScanInfo").Text);
            }, path);
        }

        [Fact]
        public void AnEventWithoutATimeShowsTheOtherTimelessEventsAsRelatedAndCopiesItsAiPrompt()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".evtx");
            // Events without TimeCreated read as DateTime.MinValue.
            Func<int, string> timeless = id => System.Text.RegularExpressions.Regex.Replace(TestLogs.Ev("System", id, 2, "Service Control Manager", Now, "no time " + id), "<TimeCreated [^>]*/>", "");
            File.WriteAllText(path, timeless(7034) + timeless(7031) + TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now, "timed"));
            WithWindow(w =>
            {
                EvRow ev = w.Events.Single(e => e.Id == 7034);
                w.Call("SelectEvent", ev);
                var related = w.Get<DataGridView>("gridRel").Rows.Cast<DataGridViewRow>().Select(r => r.Tag).ToList();
                Assert.Equal(new object[] { w.Events.Single(e => e.Id == 7031) }, related);
                w.Call("CopyAiPrompt", ev);
                Assert.StartsWith("AI prompt copied", w.Get<ToolStripStatusLabel>("statusLbl").Text);
            }, path);
        }

        // Clicks the item that starts with text in one of the Events page's menus.
        static void Pick(W w, string menu, string text, params object[] args)
        {
            var m = (ContextMenuStrip)w.Call(menu, args);
            m.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text)).PerformClick();
            w.Idle();
        }

        [Fact]
        public void RowShortcutsShowOnlyOrHideAnEventIdOrASourceAndClearBringsAllBack()
        {
            TestLogs.Root("System",
                TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-3), "running")
                + TestLogs.Ev("System", 7034, 2, "Service Control Manager", Now.AddHours(-2), "crashed")
                + TestLogs.Ev("System", 7036, 4, "Other", Now.AddHours(-1), "other"),
                "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.F.ShowPage(1);
                EvRow crashed = w.Events.Single(e => e.Id == 7034);
                Pick(w, "RowMenu", "Hide this source", crashed);
                Assert.Equal("-src:\"Service Control Manager\"", w.Get<TextBox>("txtSearch").Text);
                Assert.Equal(new[] { "other" }, w.Shown().Select(e => e.Message).ToArray());
                Assert.True(w.Get<Panel>("filterBar").Visible);
                w.Call("ClearEventFilters");
                Pick(w, "RowMenu", "Hide this Event ID", crashed);
                Assert.Equal(new[] { "other", "running" }, w.Shown().Select(e => e.Message).ToArray());
                Pick(w, "RowMenu", "Show only source", crashed);
                Assert.Equal(new[] { "running" }, w.Shown().Select(e => e.Message).ToArray());
                w.Call("ClearEventFilters");
                Pick(w, "RowMenu", "Show only Event ID", crashed);
                Assert.Equal(new[] { "crashed" }, w.Shown().Select(e => e.Message).ToArray());
                w.Call("ClearEventFilters");
                Assert.Equal(3, w.Shown().Count);
                Assert.False(w.Get<Panel>("filterBar").Visible);
            });
        }

        [Fact]
        public void AQuickQuestionShowsTheEventsItMatchesUnderItsName()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.Call("LoadDemo");
                w.F.ShowPage(1);
                Preset restart = Presets.All().Single(p => p.Name == "Why did it restart?");
                Pick(w, "QuickMenu", restart.Name);
                var expected = w.Events.Where(restart.Match).Select(e => e.Idx).ToList();
                Assert.NotEmpty(expected);
                Assert.Equal(expected, w.Shown().Select(e => e.Idx));
                Assert.Contains(restart.Name, w.Get<Label>("lblFilterInfo").Text);
                w.Call("ClearEventFilters");
                Assert.Equal(w.Events.Count, w.Shown().Count);
            });
        }

        // Fills in the next dialog that match finds open and accepts it, as a user would.
        static void Answer(Func<Form, bool> match, Action<Form> fill)
        {
            var t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (f == null) return;
                t.Stop();
                fill(f);
                ((Button)f.AcceptButton).PerformClick();
            };
            t.Start();
        }

        [Fact]
        public void ASavedSearchIsKeptAcrossWindowsAndPutsItsQueryInTheSearchBox()
        {
            TestLogs.Root("System",
                TestLogs.Ev("System", 7034, 2, "Service Control Manager", Now.AddHours(-2), "crashed")
                + TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-1), "running"),
                "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.Search("id:7034");
                // Names the search in the PromptForm that "Save this search..." opens.
                Answer(f => f is PromptForm, f => f.Controls.OfType<TextBox>().Single().Text = "Crashes");
                Pick(w, "SavedMenu", "Save this search...");
            });
            WithWindow(w =>
            {
                Assert.Equal(2, w.Shown().Count);
                Pick(w, "SavedMenu", "Crashes");
                Assert.Equal("id:7034", w.Get<TextBox>("txtSearch").Text);
                Assert.Equal(new[] { "crashed" }, w.Shown().Select(e => e.Message).ToArray());
                Pick(w, "SavedMenu", "Remove a saved search");
            }, null, false);
        }

        [Fact]
        public void BuildFilterReadsFieldsNegationPhrasesAndEscapes()
        {
            Assert.Equal("", Filter("  "));
            Assert.Equal("Id = 4625 AND NOT (Source LIKE '%x%')", Filter("id:4625 -src:x"));
            Assert.Equal("Id = -1", Filter("id:abc"));
            Assert.Equal("Source LIKE '%Service Control Manager%'", Filter("src:\"Service Control Manager\""));
            Assert.Equal("Log LIKE '%Security%' AND Level LIKE 'err%' AND Computer LIKE '%pc1%'", Filter("log:Security lvl:err pc:pc1"));
            Assert.Equal("(Message LIKE '%50[%] o''k%' OR Source LIKE '%50[%] o''k%' OR Explanation LIKE '%50[%] o''k%' OR Computer LIKE '%50[%] o''k%')", Filter("\"50% o'k\""));
            // A role word adds its role's rows and a topic word its topic's; role: asks for the role alone.
            Assert.Equal("(Source LIKE '%dhcp%' OR Log LIKE '%dhcp%')", Filter("role:dhcp"));
            Assert.Contains("%dhcp%') OR (Source LIKE '%dhcp%' OR Log LIKE '%dhcp%'))", Filter("dhcp"));
            Assert.EndsWith(" OR (Topics LIKE '%|rename|%'))", Filter("renamed"));
        }

        [Fact]
        public void LevelTabsNarrowTheSearchAndCountWithoutTheTab()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.Call("LoadDemo");
                w.Search("log:System");
                var inSearch = w.Shown();
                RadioButton err = w.Get<RadioButton>("chkErr");
                Assert.Equal("Errors  " + inSearch.Count(e => e.Level == "Error" || e.Level == "Audit Failure"), err.Text);
                Assert.Equal("All  " + inSearch.Count, w.Get<RadioButton>("lvAll").Text);
                err.PerformClick();
                w.Idle();
                Assert.Equal(inSearch.Where(e => e.Level == "Error" || e.Level == "Audit Failure").Select(e => e.Idx), w.Shown().Select(e => e.Idx));
                Assert.True(w.Shown().Count > 0);
                // The dashboard hands a level over with the search cleared.
                w.F.ShowEventsLevel("Critical");
                Assert.Equal(w.Events.Where(e => e.Level == "Critical").Select(e => e.Idx), w.Shown().Select(e => e.Idx));
                Assert.Equal("", w.Get<TextBox>("txtSearch").Text);
            });
        }
        static string Logon(int id, string user, string domain, int type, string ip, int hoursAgo)
        {
            return TestLogs.Ev("Security", id, 0, "Microsoft-Windows-Security-Auditing", Now.AddHours(-hoursAgo), id == 4624 ? "An account was logged on." : "An account failed to log on.",
                id == 4624 ? "0x8020000000000000" : "0x8010000000000000",
                "<Data Name=\"TargetUserName\">" + user + "</Data><Data Name=\"TargetDomainName\">" + domain + "</Data><Data Name=\"LogonType\">" + type + "</Data><Data Name=\"IpAddress\">" + ip + "</Data>");
        }

        [Fact]
        public void LogonTilesCountTheLogonsAndFailedOnlyLeavesTheFailures()
        {
            TestLogs.Root("Security",
                Logon(4624, "alice", "CORP", 2, "-", 6) + Logon(4624, "bob", "CORP", 10, "198.51.100.7", 5)
                + Logon(4625, "alice", "CORP", 3, "203.0.113.9", 4) + Logon(4625, "mallory", "CORP", 3, "203.0.113.9", 3)
                + Logon(4624, "SYSTEM", "NT AUTHORITY", 5, "-", 2),
                "System", "", "Application", "");
            WithWindow(w =>
            {
                w.F.ShowPage(3);
                w.Idle();
                // The system account is hidden by default; bob's RDP and both network failures are remote.
                Assert.Equal(new[] { 2, 2, 3, 3 }, new[] { "tileOk", "tileFail", "tileAcc", "tileRemote" }.Select(t => w.Get<StatTile>(t).Count));
                w.Get<CheckBox>("chkFailedOnly").Checked = true;
                w.Idle();
                Assert.Equal(new[] { "Failed CORP\\mallory", "Failed CORP\\alice" }, w.Get<DataView>("viewLog").Cast<DataRowView>().Select(r => r["Result"] + " " + r["Account"]));
            });
        }

        [Fact]
        public void TheServicesPageListsARoleLogsRowsWithMeaningsAndProblemsOnlyLeavesTheProblem()
        {
            const string dhcp = "Microsoft-Windows-Dhcp-Server/Operational";
            TestLogs.Root("System", "", "Application", "", "Security", "",
                dhcp, TestLogs.Ev(dhcp, 1063, 2, "Microsoft-Windows-Dhcp-Server", Now.AddHours(-2), "Scope Office has no free addresses.")
                    + TestLogs.Ev(dhcp, 1376, 4, "Microsoft-Windows-Dhcp-Server", Now.AddHours(-1), "Scope Office is 80 percent full."));
            WithWindow(w =>
            {
                w.F.ShowPage(4);
                w.Idle();
                var data = w.Get<SvcResult>("svcData");
                Func<string[]> shown = () => w.Get<DataView>("viewSvc").Cast<DataRowView>().Select(r => r["Result"] + " " + r["Action"] + ": " + data.Rows[(int)r["Idx"]].Meaning).ToArray();
                Assert.Equal(new[] { "Info Scope Office is 80 percent full.: Information logged by the DHCP server. No action is normally needed.",
                    "Problem Scope Office has no free addresses.: A scope has no addresses left. New devices on that network will not get an IP address until leases expire or the scope is enlarged." }, shown());
                w.Get<CheckBox>("chkSvcProblems").Checked = true;
                w.Idle();
                Assert.Equal(new[] { "Problem" }, shown().Select(r => r.Split(' ')[0]));
            });
        }

        [Fact]
        public void ChoosingATimelineBarListsItsEventsAndOpenAllShowsThemOnTheEventsPage()
        {
            // A span of 19 hours gives one-hour bars on the local clock; the first two events share one.
            DateTime hour = Now.Date.AddHours(Now.Hour - 20);
            TestLogs.Root("System",
                TestLogs.Ev("System", 7036, 4, "Service Control Manager", hour.AddMinutes(10), "running")
                + TestLogs.Ev("System", 7034, 2, "Service Control Manager", hour.AddMinutes(40), "crashed")
                + TestLogs.Ev("System", 41, 1, "Microsoft-Windows-Kernel-Power", hour.AddHours(19), "rebooted"),
                "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.F.ShowPage(2);
                w.Idle();
                var chart = w.Get<TimelineChart>("chart");
                int bar = chart.Buckets.FindIndex(b => b.From == hour);
                var plot = (System.Drawing.Rectangle)typeof(TimelineChart).GetProperty("Plot", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(chart);
                w.On(chart, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, plot.Left + (int)((bar + 0.5) * plot.Width / chart.Buckets.Count), plot.Top + plot.Height / 2, 0));
                // Most severe first.
                Assert.Equal(new[] { "crashed", "running" }, w.Get<DataGridView>("gridBucket").Rows.Cast<DataGridViewRow>().Select(r => ((EvRow)r.Tag).Message));
                w.Get<Button>("btnBucketOpen").PerformClick();
                w.Idle();
                Assert.Equal(new[] { "crashed", "running" }, w.Shown().Select(e => e.Message));
                Assert.Equal(w.Get<Label>("lblBucketHead").Text, w.Get<string>("setLabel"));
            });
        }

        [Fact]
        public void CompareCallsAnIdSeenOnlyAfterThePivotNewAndOnlyBeforeItGoneAndOpensItsEvents()
        {
            TestLogs.Root("System",
                TestLogs.Ev("System", 7034, 2, "Service Control Manager", Now.AddHours(-10), "old crash")
                + TestLogs.Ev("System", 7034, 2, "Service Control Manager", Now.AddHours(-9), "old crash again"),
                "Application", TestLogs.Ev("Application", 1000, 2, "Application Error", Now.AddHours(-2), "new crash")
                    + TestLogs.Ev("Application", 1000, 2, "Application Error", Now.AddHours(-1), "new crash again"),
                "Security", "");
            WithWindow(w =>
            {
                w.F.ShowPage(5);
                w.Get<DateTimePicker>("cmpPivot").Value = Now.AddHours(-5);
                w.Idle();
                var grid = w.Get<DataGridView>("gridCmp");
                Func<string, int> row = id => grid.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["Event ID"].Value.ToString() == id).Index;
                Assert.Equal("New", grid.Rows[row("1000")].Cells["Status"].Value);
                Assert.Equal("Gone", grid.Rows[row("7034")].Cells["Status"].Value);
                w.On(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row("7034")));
                Assert.Equal(new[] { "old crash again", "old crash" }, w.Shown().Select(e => e.Message));
                w.On(grid, "OnCellDoubleClick", new DataGridViewCellEventArgs(0, row("1000")));
                Assert.Equal(new[] { "new crash again", "new crash" }, w.Shown().Select(e => e.Message));
            });
        }

        [Fact]
        public void ExportHtmlWritesTheScanEventsAndVerdictToTheFileTheSaveDialogNames()
        {
            TestLogs.Root("System",
                TestLogs.Ev("System", 41, 1, "Microsoft-Windows-Kernel-Power", Now.AddHours(-2), "Rebooted without a clean shutdown")
                + TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-1), "Spooler running"),
                "Application", "", "Security", "");
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".html");
            WithWindow(w =>
            {
                Answer(f => f.Text == "Save As", f => f.Controls.OfType<ComboBox>().Single(c => c.Text.EndsWith(".html")).Text = path);
                w.Call("ExportHtml");
                string html = File.ReadAllText(path);
                Assert.Contains("Rebooted without a clean shutdown", html);
                Assert.Contains("Spooler running", html);
                Assert.Contains(">" + w.Get<FlowLayoutPanel>("dashFlow").Controls.OfType<HeroCard>().Single().Title + "<", html);
            });
        }

        [Fact]
        public void SettingsSavesTheThemeAndTextSizeForTheNextStart()
        {
            TestLogs.Root("System", "", "Application", "", "Security", "");
            WithWindow(w =>
            {
                Answer(f => f is SettingsForm, f => { var c = f.Controls.OfType<ComboBox>().ToList(); c[0].SelectedIndex = 1; c[1].SelectedIndex = 2; });
                using (var s = new SettingsForm()) { s.ShowDialog(w.F); Assert.True(s.Changed); }
                Settings.Load();
                Assert.True(Settings.GetBool("dark", false));
                Assert.Equal(1.15, Settings.GetDouble("scale", 1));
            });
        }

        [Fact]
        public void HotkeysShowAPageAndRescanAndTheSidebarToggleNarrowsAndWidensTheSidebar()
        {
            string running = TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-2), "running");
            string root = TestLogs.Root("System", running, "Application", "", "Security", "");
            WithWindow(w =>
            {
                w.On(w.F, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.D3));
                Assert.Equal(2, w.Get<int>("currentPage"));
                Assert.True(w.Get<List<Panel>>("pages")[2].Visible);
                TestLogs.Write(root, "System", running + TestLogs.Ev("System", 7034, 2, "Service Control Manager", Now.AddHours(-1), "crashed"));
                w.On(w.F, "OnKeyDown", new KeyEventArgs(Keys.F5));
                Assert.Equal(new[] { "crashed", "running" }, w.Events.Select(e => e.Message));
                Control bar = w.Get<List<NavItem>>("navButtons")[0].Parent;
                NavItem toggle = w.Get<Panel>("header").Controls.OfType<NavItem>().Single();
                Assert.Equal(w.Get<int>("NavWide"), bar.Width);
                w.On(toggle, "OnClick", EventArgs.Empty);
                Assert.Equal(w.Get<int>("NavNarrow"), bar.Width);
                w.On(toggle, "OnClick", EventArgs.Empty);
                Assert.Equal(w.Get<int>("NavWide"), bar.Width);
            });
        }
    }
}
