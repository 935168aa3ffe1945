/*
 * Part of the main window's code: navigation tables, the Learn page, window and drag-drop
 * handlers, and timeline bucket settings, along with a painted logo control and a Light/Dark and
 * text-size dialog that saves to the settings file. BucketMath turns a list of events into
 * fixed-width time buckets with per-severity counts, using either a chosen step or one picked from
 * the time span. AuditCheck reads the local or a remote registry and the system audit policy to
 * answer yes, no or unknown, with null meaning "could not be read". SvcCheck carries one such
 * result as text, and RoleDef is a plain data holder describing a role.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EventLens
{
    internal partial class MainForm : Form
    {
        // ---------------------------------------------------------------
        // Nav / theme
        // ---------------------------------------------------------------
        private static readonly string[] NavIcons = { "\uE80F", "\uE8FD", "\uE81C", "\uE77B", "\uE770", "\uE8AB", "\uE946" };
        /// <summary>
        /// NavIcons, NavNames and NavGlyphs are parallel arrays with seven entries each, so index i
        /// gives the icon, label and fallback glyph of the same page; adding a page means extending
        /// all three.
        /// </summary>
        private static readonly string[] NavNames = { "Dashboard", "Events", "Timeline", "Logons", "Services", "Compare", "Learn" };
        // Fallback glyphs if the icon font is missing on an old system.
        private static readonly string[] NavGlyphs = { "▣", "☰", "◷", "⚑", "⚙", "⇄", "ⓘ" };

        /// <summary>
        /// Fills the host with one top-down, non-wrapping, auto-scrolling column, so the cards
        /// stack vertically and the order of the Controls.Add calls is the order on screen.
        /// </summary>
        private void BuildLearn(Panel host)
        {
            // WrapContents = false keeps every card in a single column; with wrapping on, the
            // panel could place cards side by side instead of scrolling.
            var scroll = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true,
                Padding = new Padding(22, 16, 22, 16), BackColor = Theme.Bg
            };
            host.Controls.Add(scroll);

            scroll.Controls.Add(Ui.Lbl("Learn: reading event logs", Theme.FH1, Theme.Text));
            var sub = Ui.Lbl("A short guide for anyone new to Windows troubleshooting.", Theme.F, Theme.Muted);
            // The extra 12-pixel bottom margin separates the subtitle from the first card,
            // matching the gap TextCard gives between cards.
            sub.Margin = new Padding(0, 0, 0, 12);
            scroll.Controls.Add(sub);

            scroll.Controls.Add(TextCard("What are event logs?",
                "Windows quietly writes a diary of everything important that happens: starts and shutdowns, " +
                "crashes, failed logons, services stopping, updates installing. Each diary entry is an " +
                "'event' with an ID number, a severity, a source (who wrote it) and a message. " +
                "The problem is that the built-in Event Viewer shows raw entries with little explanation. " +
                "EventLens reads the same logs, groups them into health checks, and explains them in plain English.",
                Theme.Accent));

            scroll.Controls.Add(TextCard("Use EventLens in 4 steps",
                "1.  Dashboard: read the banner and the red/amber cards first. Each card answers one question, " +
                "such as 'Did the PC restart unexpectedly?'.\r\n" +
                "2.  View events: on a card, click 'View events' to see the actual evidence. Click any row to " +
                "get a full explanation.\r\n" +
                "3.  How to fix: when a fix guide exists, click it for numbered steps and copy-paste commands.\r\n" +
                "4.  Timeline and Related: use the Timeline to spot when trouble started, and the Related tab " +
                "to see everything that happened within 5 minutes of an event.",
                Theme.Ok));

            var logText = new StringBuilder();
            // Each Kb.LogInfo entry contributes its first two elements joined by a dash, one entry
            // per line.
            foreach (var l in Kb.LogInfo) logText.Append(l[0] + "  -  " + l[1] + "\r\n");
            // TrimEnd drops the final line break so TextCard does not measure an empty last line
            // into the body height.
            scroll.Controls.Add(TextCard("The logs that matter", logText.ToString().TrimEnd(), Theme.Info));

            scroll.Controls.Add(TextCard("What the severity levels mean",
                "Critical  -  a serious failure, often a crash. Look at these first.\r\n" +
                "Error  -  something failed. One-offs are common; repeated errors need attention.\r\n" +
                "Warning  -  something may turn into a problem. Review if frequent.\r\n" +
                "Information  -  normal activity. Useful for timelines.\r\n" +
                "Audit Success / Audit Failure  -  Security log entries recording allowed or denied actions, such as logons.",
                Theme.Warn));

            scroll.Controls.Add(TextCard("A simple troubleshooting recipe",
                "1.  Note when the problem happened (for example, 'the PC froze around 14:10').\r\n" +
                "2.  Open the Timeline and click the bar for that time. Look at the Critical and Error rows first.\r\n" +
                "3.  Open the most suspicious event and read 'What this means'.\r\n" +
                "4.  Check the Related tab for events just before it. The cause usually appears BEFORE the symptom.\r\n" +
                "5.  If you do not recognise it, use 'Search the web' with the Event ID and source. Add the " +
                "exact error code from the message.",
                Theme.Err));

            var lt = new StringBuilder();
            foreach (var kv in Kb.LogonTypes)
                lt.Append("Type " + kv.Key + "  -  " + kv.Value + "\r\n");
            // Unlike the other cards, this stripe colour is fixed rather than taken from Theme, so
            // it stays the same in Light and Dark.
            scroll.Controls.Add(TextCard("Logon types cheat sheet (Security events 4624 / 4625)", lt.ToString().TrimEnd(), Color.FromArgb(124, 58, 237)));

            scroll.Controls.Add(TextCard("Search tips for the Events page",
                "disk  -  find events mentioning 'disk' in the message, source or explanation.\r\n" +
                "id:7034  -  only Event ID 7034.\r\n" +
                "src:\"Service Control Manager\"  -  only events from that source.\r\n" +
                "log:Security  -  only the Security log.\r\n" +
                "lvl:error  -  only Error events.\r\n" +
                "-DCOM  -  hide anything matching DCOM (put a minus in front to exclude).\r\n" +
                "Combine them: id:7036 -Windows  means ID 7036 but not events mentioning Windows.\r\n" +
                "Right-click a row for quick 'show only' and 'hide' shortcuts.",
                Theme.Accent));

            scroll.Controls.Add(TextCard("Safety and privacy",
                "EventLens only READS logs; it never changes or deletes them or changes Windows settings. " +
                "Everything stays on your computer. 'Search the web' simply opens your browser with a search. " +
                "Reading the Security log or other computers needs administrator rights.",
                Theme.Muted));
        }

        /// <summary>
        /// Builds one card of width LearnWidth: a heading at the top, then a word-wrapped body
        /// whose height is measured from its text, so the card is as tall as its content.
        /// </summary>
        private Control TextCard(string title, string body, Color stripe)
        {
            var c = new Card { Width = LearnWidth, Stripe = stripe, Margin = new Padding(0, 0, 0, 12) };
            var h = Ui.Lbl(title, Theme.FH2, Theme.Text); h.Location = new Point(20, 12);
            c.Controls.Add(h);
            // Turning AutoSize off lets the body keep a fixed width of LearnWidth - 44 and wrap
            // inside it instead of growing sideways.
            var b = Ui.Lbl(body, Theme.F, Theme.Text); b.AutoSize = false; b.Location = new Point(21, 42); b.Width = LearnWidth - 44;
            // The body is measured with word wrap at that width, with 5000 pixels as the height
            // limit, plus 6 pixels of slack; a text measuring 60 pixels gives a 66-pixel label.
            b.Height = TextRenderer.MeasureText(body, Theme.F, new Size(LearnWidth - 44, 5000), TextFormatFlags.WordBreak).Height + 6;
            c.Controls.Add(b);
            // The card ends 14 pixels below the body: a 66-pixel body placed at y = 42 has Bottom
            // 108, so the card is 122 pixels tall.
            c.Height = b.Bottom + 14;
            return c;
        }

        /// <summary>
        /// UpdateNavState(false) runs only when the window is not minimized, so the navigation is
        /// not recalculated against the collapsed window.
        /// </summary>
        private void OnResize(object sender, EventArgs e) { if (WindowState != FormWindowState.Minimized) UpdateNavState(false); }
        /// <summary>
        /// The Copy effect is set only for file drops; for any other data the effect stays None and
        /// the drop is refused.
        /// </summary>
        private static void OnDragEnter(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; }
        /// <summary>
        /// Only the first dropped file is used; its extension chooses the open path, compared
        /// without regard to case.
        /// </summary>
        private void OnDrop(object s, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // A file that is neither .evtx nor .elsnap is ignored without any message.
            if (files[0].EndsWith(".evtx", StringComparison.OrdinalIgnoreCase)) OpenEvtx(files[0]);
            else if (files[0].EndsWith(".elsnap", StringComparison.OrdinalIgnoreCase)) OpenSnapshot(files[0]);
        }

        /// <summary>
        /// A timed rescan runs only for a live scan that is not a static view, and only when no
        /// background worker exists or it is idle, so two scans never overlap.
        /// </summary>
        private void OnAutoLive(object sender, EventArgs e) { if (!isStatic && scan.Live && (bw == null || !bw.IsBusy)) Rescan(true); }


        /// <summary>
        /// BucketNames and BucketTicks are parallel; "Auto" maps to 0 ticks, which
        /// BucketMath.Compute treats as "choose the step from the time span".
        /// </summary>
        private static readonly string[] BucketNames = { "Auto", "5 minutes", "15 minutes", "1 hour", "6 hours", "1 day" };
        private static readonly long[] BucketTicks = { 0, TimeSpan.TicksPerMinute * 5, TimeSpan.TicksPerMinute * 15,
            TimeSpan.TicksPerHour, TimeSpan.TicksPerHour * 6, TimeSpan.TicksPerDay };

        /// <summary>
        /// DateTime.MinValue marks an event without a usable time.
        /// </summary>
        private static bool HasTime(EvRow e) { return e.Time != DateTime.MinValue; }

        // Logon type to plain words.
        private static readonly Dictionary<string, string> LogonShort = new Dictionary<string, string> {
            {"2","Keyboard"},{"3","Network"},{"4","Scheduled task"},{"5","Service"},{"7","Unlock"},
            {"8","Network (clear text)"},{"9","New credentials"},{"10","Remote desktop (RDP)"},
            {"11","Cached"},{"12","Cached remote desktop"},{"13","Cached unlock"},
        };

        private static DateTime EventTime(EvRow e) { return e.Time; }
        private static DateTime FirstEvent(EvRow e) { return e.Time; }
        /// <summary>
        /// Critical events weigh three times as much as errors: 2 critical and 1 error score 7.
        /// </summary>
        private static int BucketScore(Bucket b) { return b.Critical * 3 + b.Error; }
        private static int BucketTotal(Bucket b) { return b.Total; }
    }

    // The logo, painted in code by IconArt.
    internal class LogoMark : Control
    {
        /// <summary>
        /// Double buffering avoids flicker while IconArt repaints the 40 x 40 mark.
        /// </summary>
        public LogoMark() { DoubleBuffered = true; Size = new Size(40, 40); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing to the parent's background makes the logo blend into whatever it sits on;
            // Theme.Surface is used only before the control has a parent.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Theme.Surface);
            // The drawing rectangle is inset by 1 pixel and shortened by 3, so at 40 x 40 the art
            // spans from x = 1 to x = 38.
            IconArt.Draw(e.Graphics, new RectangleF(1, 1, Width - 3, Height - 3));
        }
    }

    // Appearance and text size, saved to the settings file when changed.
    internal class SettingsForm : Form
    {
        private ComboBox cmbTheme, cmbSize;
        public bool Changed;
        public SettingsForm()
        {
            Text = "Settings"; Font = Theme.F; FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(400, 230);
            var l1 = new Label { Text = "Appearance", Font = Theme.FB, Location = new Point(18, 16), AutoSize = true };
            cmbTheme = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 42), Width = 170 };
            cmbTheme.Items.AddRange(new object[] { "Light", "Dark" }); cmbTheme.SelectedIndex = Theme.Dark ? 1 : 0;
            var l2 = new Label { Text = "Text size", Font = Theme.FB, Location = new Point(210, 16), AutoSize = true };
            cmbSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(210, 42), Width = 170 };
            cmbSize.Items.AddRange(new object[] { "Small (90%)", "Normal (100%)", "Large (115%)" });
            // The saved scale maps to the nearest choice: below 0.95 is Small, above 1.05 is
            // Large, anything else is Normal; a scale of 1.3 would also show as Large.
            cmbSize.SelectedIndex = Theme.Scale < 0.95 ? 0 : (Theme.Scale > 1.05 ? 2 : 1);
            var note = new Label
            {
                Text = "Changing these restarts EventLens (Windows will ask for administrator rights again).\r\n\r\n" +
                       "Your bookmarks, notes and saved searches are kept in:\r\n%APPDATA%\\EventLens\\settings.ini",
                Location = new Point(18, 84), Size = new Size(366, 90), ForeColor = Theme.Muted
            };
            var ok = Ui.Btn("Save", true); ok.Location = new Point(212, 182); ok.Width = 84; ok.DialogResult = DialogResult.OK;
            var no = Ui.Btn("Cancel", false); no.Location = new Point(302, 182); no.Width = 80; no.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { l1, cmbTheme, l2, cmbSize, note, ok, no });
            AcceptButton = ok; CancelButton = no;
            Theme.Skin(this);
            // Runs for every way of closing, including Cancel, Escape and the title-bar X, which
            // is why the DialogResult check below decides whether anything is saved.
            FormClosing += delegate
            {
                // Only Save stores the choices.
                if (DialogResult != DialogResult.OK) return;
                bool dark = cmbTheme.SelectedIndex == 1;
                // The three list positions map back to the scales 0.9, 1.0 and 1.15, in the same
                // order as the items.
                double sc = cmbSize.SelectedIndex == 0 ? 0.9 : (cmbSize.SelectedIndex == 2 ? 1.15 : 1.0);
                // Settings are written, and Changed set, only when something differs; the 0.01
                // tolerance keeps a stored 1.15 from counting as a change because of
                // floating-point rounding.
                if (dark != Theme.Dark || Math.Abs(sc - Theme.Scale) > 0.01)
                {
                    Settings.SetBool("dark", dark);
                    // The invariant culture always writes a decimal point, so "1.15" is not saved
                    // as "1,15" on locales that use a comma.
                    Settings.Set("scale", sc.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Settings.Save();
                    Changed = true;
                }
            };
        }
    }

    // Splits events into equal time buckets and counts each severity per bucket.
    internal static class BucketMath
    {
        /// <summary>
        /// A ticksOverride of 0 picks the step from the span; any other value is used as the
        /// starting step, which may still be doubled.
        /// </summary>
        public static List<Bucket> Compute(List<EvRow> events, long ticksOverride)
        {
            var buckets = new List<Bucket>();
            // An empty list returns no buckets, so callers can draw an empty timeline without
            // special cases.
            if (events.Count == 0) return buckets;
            DateTime first = events.Min(e => e.Time);
            DateTime last = events.Max(e => e.Time);
            // The 0.01-hour floor covers a list whose events all share one time; that zero span
            // then picks 5-minute steps.
            double hours = Math.Max(0.01, (last - first).TotalHours);

            long step = ticksOverride;
            if (step == 0)
            {
                if (hours <= 2) step = TimeSpan.TicksPerMinute * 5;
                else if (hours <= 12) step = TimeSpan.TicksPerMinute * 15;
                else if (hours <= 48) step = TimeSpan.TicksPerHour;
                else if (hours <= 240) step = TimeSpan.TicksPerHour * 6;
                else step = TimeSpan.TicksPerDay;
            }
            // Keep the number of buckets readable.
            while ((last.Ticks - first.Ticks) / step > 300) step *= 2;

            // Rounding down to a multiple of the step from DateTime tick zero aligns buckets to
            // the clock, for example daily buckets to midnight and 6-hour buckets to 00, 06, 12
            // and 18.
            long start = first.Ticks - first.Ticks % step;
            // The +1 makes sure the bucket containing the last event exists: a start of 10:00, a
            // last event at 10:12 and 5-minute steps give 3 buckets.
            int count = (int)((last.Ticks - start) / step) + 1;
            for (int i = 0; i < count; i++)
            {
                var b = new Bucket();
                b.From = new DateTime(start + i * step);
                b.To = new DateTime(start + (i + 1) * step);
                buckets.Add(b);
            }

            foreach (var ev in events)
            {
                // Integer division puts an event in the bucket whose From it reaches but whose To
                // it does not, so a time exactly on a boundary falls into the later bucket.
                int idx = (int)((ev.Time.Ticks - start) / step);
                // Events with an index outside the created buckets are skipped instead of
                // throwing.
                if (idx < 0 || idx >= count) continue;
                var b = buckets[idx];
                // Audit Failure is counted with errors; Audit Success and any level not named here
                // go to Info.
                if (ev.Level == "Critical") b.Critical++;
                else if (ev.Level == "Error" || ev.Level == "Audit Failure") b.Error++;
                else if (ev.Level == "Warning") b.Warning++;
                else b.Info++;
            }
            return buckets;
        }
    }

    // ---------------------------------------------------------------
    // Services check
    // ---------------------------------------------------------------
    internal class SvcCheck
    {
        public string Service = "";
        public string Computer = "";
        public string Item = "";
        public string State = "";   // On / Off / Partly on / Probably off / Unknown
        public string Why = "";
        /// <summary>
        /// Only Off, Partly on and Probably off count as off; On and Unknown do not.
        /// </summary>
        public bool IsOff { get { return State == "Off" || State == "Partly on" || State == "Probably off"; } }
    }

    internal static class AuditCheck
    {
        /// <summary>
        /// The native function returns a one-byte boolean, hence the U1 marshaling; on success it
        /// hands back a buffer that must be released with AuditFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool AuditQuerySystemPolicy([In] Guid[] pSubCategoryGuids, UInt32 dwPolicyCount, out IntPtr ppAuditPolicy);
        [DllImport("advapi32.dll")]
        private static extern void AuditFree(IntPtr buffer);

        /// <summary>
        /// These subcategory identifiers are passed to Query to read one audit policy subcategory
        /// each.
        /// </summary>
        public static readonly Guid Logon = new Guid("0CCE9215-69AE-11D9-BED3-505054503030");
        public static readonly Guid FileSystem = new Guid("0CCE921D-69AE-11D9-BED3-505054503030");
        public static readonly Guid FileShare = new Guid("0CCE9224-69AE-11D9-BED3-505054503030");
        public static readonly Guid DetailedFileShare = new Guid("0CCE9244-69AE-11D9-BED3-505054503030");
        public static readonly Guid Nps = new Guid("0CCE9243-69AE-11D9-BED3-505054503030");
        public static readonly Guid UserAccountMgmt = new Guid("0CCE9235-69AE-11D9-BED3-505054503030");
        public static readonly Guid SecurityGroupMgmt = new Guid("0CCE9237-69AE-11D9-BED3-505054503030");
        public static readonly Guid KerberosAuth = new Guid("0CCE9242-69AE-11D9-BED3-505054503030");

        // Server or client, from the registry.
        public static bool? IsServer(string comp)
        {
            // A null comp reads the local machine; a missing key or value, or any read error,
            // becomes null here and so "unknown".
            var v = Reg(comp, @"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType") as string;
            if (v == null) return null;
            // WinNT = workstation, anything else = a server version.
            return !v.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
        }

        // A printer is shared when the shared bit is set in its Attributes value.
        public static bool? HasSharedPrinters(string comp)
        {
            try
            {
                using (var k = Hklm(comp))
                using (var p = k.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers"))
                {
                    // A missing Printers key means no printers, which is a definite false; an
                    // exception, for example an unreachable remote registry, gives null instead.
                    if (p == null) return false;
                    foreach (var name in p.GetSubKeyNames())
                    {
                        using (var q = p.OpenSubKey(name))
                        {
                            if (q == null) continue;
                            var a = q.GetValue("Attributes");
                            // Only integer Attributes values are checked; values of any other type
                            // are skipped.
                            if (a is int && ((int)a & 0x8) != 0) return true; // PRINTER_ATTRIBUTE_SHARED
                        }
                    }
                    return false;
                }
            }
            catch { return null; }
        }

        public static bool? ServiceEnabled(string comp, string serviceName)
        {
            // Start type: 0 boot, 1 system, 2 automatic, 3 manual, 4 disabled.
            var installed = ServiceInstalled(comp, serviceName);
            // A service that is not installed reports false, and one whose key cannot be read
            // reports null; both are passed through unchanged.
            if (installed != true) return installed;
            var v = Reg(comp, @"SYSTEM\CurrentControlSet\Services\" + serviceName, "Start");
            if (!(v is int)) return null;
            // Only a Start value of 4 counts as disabled, so manual (3) still returns true; a
            // missing or non-integer Start value gives null.
            return (int)v != 4;
        }

        /// <summary>
        /// The field order must match the native structure, because PtrToStructure copies it field
        /// by field from the returned buffer.
        /// </summary>
        private struct AUDIT_POLICY_INFORMATION
        {
            public Guid AuditSubCategoryGuid;
            public UInt32 AuditingInformation;
            public Guid AuditCategoryGuid;
        }

        // 0 = off, 1 = success, 2 = failure, 3 = both, -1 = could not be read.
        public static int Query(Guid sub)
        {
            try
            {
                IntPtr buf;
                // A false return or a null buffer both mean the policy could not be read.
                if (!AuditQuerySystemPolicy(new Guid[] { sub }, 1, out buf) || buf == IntPtr.Zero) return -1;
                try
                {
                    var info = (AUDIT_POLICY_INFORMATION)Marshal.PtrToStructure(buf, typeof(AUDIT_POLICY_INFORMATION));
                    // Only the low two bits are kept: bit 1 is success auditing and bit 2 is
                    // failure auditing.
                    return (int)(info.AuditingInformation & 3);
                }
                finally { AuditFree(buf); }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Example: flags 1 with needFailure true gives "Partly on", while flags 3 satisfies both
        /// needs and gives "On".
        /// </summary>
        public static string State(int flags, bool needSuccess, bool needFailure)
        {
            if (flags < 0) return "Unknown";
            if (flags == 0) return "Off";
            bool s = (flags & 1) != 0, f = (flags & 2) != 0;
            if ((needSuccess && !s) || (needFailure && !f)) return "Partly on";
            return "On";
        }

        public static string FlagsText(int flags)
        {
            if (flags < 0) return "could not be read";
            if (flags == 0) return "no auditing";
            if (flags == 3) return "success and failure";
            // With flags 1 or 2 left, a missing success bit means flags 2, "failure only".
            if ((flags & 1) == 0) return "failure only";
            return "success only";
        }

        /// <summary>
        /// The 64-bit registry view is requested so a 32-bit process reads the same keys as native
        /// tools instead of the redirected ones; opening a remote registry can throw, and every
        /// caller here catches that.
        /// </summary>
        private static RegistryKey Hklm(string comp)
        {
            if (comp == null) return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            return RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, comp, RegistryView.Registry64);
        }

        /// <summary>
        /// Only checks whether the service's registry key exists; null means the registry could not
        /// be opened.
        /// </summary>
        public static bool? ServiceInstalled(string comp, string serviceName)
        {
            try
            {
                using (var k = Hklm(comp))
                using (var s = k.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                    return s != null;
            }
            catch { return null; }
        }

        public static bool? HasUserShares(string comp)
        {
            // Administrative shares (ending in $) are always there and prove nothing.
            try
            {
                using (var k = Hklm(comp))
                using (var s = k.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares"))
                {
                    // Share names are the value names under the Shares key: only C$ and ADMIN$
                    // give false, while adding a share named Docs gives true.
                    if (s == null) return false;
                    foreach (var name in s.GetValueNames())
                        if (!name.EndsWith("$")) return true;
                    return false;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the raw registry value or null, so callers check its type themselves with "as
        /// string" or "is int".
        /// </summary>
        public static object Reg(string comp, string path, string name)
        {
            try
            {
                using (var k = Hklm(comp))
                using (var s = k.OpenSubKey(path))
                    return s == null ? null : s.GetValue(name);
            }
            catch { return null; }
        }
    }

    // A "role" the computer might have been doing: what to look for, how to detect it,
    // and how to turn the raw events into something readable.
    internal class RoleDef
    {
        /// <summary>
        /// String fields start as "" and array fields as empty arrays, so code can read or loop
        /// over them without null checks; SearchFilter is the one field left null.
        /// </summary>
        public string Key = "";
        public string Name = "";
        public string Sub = "";
        public bool ServerOnly;                      // hide on workstations
        public bool Custom;                          // found by search only, never as installed

        public string[] Keywords = new string[0];
        public string[] Plain = new string[0];
        public string[] Services = new string[0];
        public string Detect = "";

        public string[] Logs = new string[0];        // filter these logs
        public string[] LogKeywords = new string[0];
        public string[] Providers = new string[0];
        public int[] SecurityIds = new int[0];

        public string SearchFilter;
        public string[] MustEnable = new string[0];  // logs that are off by default and must be on

        public string[] Tiles = new string[0];
        public string[] TileColors = new string[0];

        /// <summary>
        /// Each RoleDef gets its own copy of these three default column headings, so changing one
        /// role's columns does not affect another.
        /// </summary>
        public string[] Cols = new[] { "Account / object", "Address", "Details" };
    }
}
