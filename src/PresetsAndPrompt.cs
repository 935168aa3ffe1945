/*
 * Defines canned event filters, a store of saved queries, and a one-line input dialog. Each preset
 * pairs a caption with a predicate over one EvRow. Most predicates test exact Log or Source names
 * and lists of event IDs, some use case-insensitive substring matches on Source, and two also
 * consult Kb.Lookup tags. Saved queries live in Settings under keys with the "saved." prefix, each
 * value holding the name and query joined by U+0001. AddSaved clears any entry with the same name
 * before writing, and both writers persist through Settings.Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EventLens
{
    // A preset is just a predicate over an event (can use level, source, log, id).
    class Preset
    {
        public string Name, Description;
        /// <summary>
        /// Returns true when an event belongs to the preset; the predicates built in All read only
        /// Level, Log, Source and Id, plus Kb tags in two cases.
        /// </summary>
        public Func<EvRow, bool> Match;
        public Preset(string n, string d, Func<EvRow, bool> m) { Name = n; Description = d; Match = m; }
    }

    static class Presets
    {
        /// <summary>
        /// Case-insensitive substring test on Source, so "Kernel-Power" also matches a longer
        /// provider name containing it, unlike the == comparisons in All, which are exact and
        /// case-sensitive.
        /// </summary>
        static bool Has(EvRow e, string s) { return e.Source.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// True when the event's Id is any of the listed values; their order does not matter.
        /// </summary>
        static bool IdIn(EvRow e, params int[] ids) { return Array.IndexOf(ids, e.Id) >= 0; }

        /// <summary>
        /// Builds a new list on every call. Security alerts keeps any Audit Failure plus events
        /// whose Kb entry is tagged "Security". Real problems keeps Critical and Error unless the
        /// Kb entry is tagged "Noise", so unknown events stay in. The storage pattern is anchored,
        /// so Source must equal one of the names, ignoring case.
        /// </summary>
        public static List<Preset> All()
        {
            // Presets may overlap. An event with Log "System" and Id 7045 matches both "Was
            // software installed or updated?" and "What changed?".
            return new List<Preset>
            {
                new Preset("Was the computer renamed?", "When the PC name changed, with the old and new name in the message (needs the System log).",
                    e => (e.Source == "EventLog" && e.Id == 6011) || (e.Log == "Security" && e.Id == 4742)),
                new Preset("Was the clock changed?", "Someone or something changed the system date or time.",
                    e => (Has(e, "Kernel-General") && e.Id == 1) || (e.Log == "Security" && e.Id == 4616)),
                new Preset("Were passwords changed or reset?", "Password changes and resets, and accounts being created, locked, unlocked or changed.",
                    e => e.Log == "Security" && IdIn(e, 4720, 4722, 4723, 4724, 4725, 4726, 4738, 4740, 4767, 4781)),
                new Preset("Was software installed or updated?", "Programs installed, services added, and Windows updates installed.",
                    e => (e.Source == "MsiInstaller" && IdIn(e, 11707, 11708, 11724, 1033, 1034))
                      || (e.Log == "System" && e.Id == 7045)
                      || (Has(e, "WindowsUpdateClient") && IdIn(e, 19, 20))),
                new Preset("Why did it restart?", "Boots, shutdowns, crashes and who asked for a restart.",
                    e => (Has(e, "Kernel-Power") && IdIn(e, 41, 42, 109))
                      || (e.Source == "EventLog" && IdIn(e, 6005, 6006, 6008, 6013))
                      || (e.Source == "User32" && e.Id == 1074)
                      || (Has(e, "Kernel-General") && IdIn(e, 12, 13))
                      || (Has(e, "SystemErrorReporting") && e.Id == 1001)),
                new Preset("Who logged on?", "Logons, logoffs, failed logons and Remote Desktop activity.",
                    e => (e.Log == "Security" && IdIn(e, 4624, 4625, 4634, 4647, 4648, 4672, 4740, 4778, 4779))
                      || (Has(e, "TerminalServices") && IdIn(e, 21, 22, 23, 24, 25, 1149))),
                new Preset("What changed?", "New services, tasks, accounts, group changes, installs, updates and policy changes.",
                    e => (e.Log == "System" && IdIn(e, 7040, 7045))
                      || (e.Log == "Security" && IdIn(e, 4697, 4698, 4702, 4719, 4720, 4722, 4724, 4725, 4726, 4728, 4732, 4733, 4738, 4739, 4946, 4947, 4948, 1102))
                      || (e.Source == "MsiInstaller" && IdIn(e, 11707, 11708, 1033))
                      || (Has(e, "WindowsUpdateClient") && IdIn(e, 19, 20))
                      || (Has(e, "Windows Firewall") && IdIn(e, 2004, 2005, 2006))
                      || (Has(e, "Defender") && IdIn(e, 5001, 5007))
                      || (Has(e, "Eventlog") && e.Id == 104)),
                new Preset("Crashes and hangs", "Programs and the whole PC crashing or freezing.",
                    e => (e.Source == "Application Error") || (e.Source == "Application Hang") || (e.Source == ".NET Runtime" && e.Id == 1026)
                      || (e.Source == "Windows Error Reporting") || (Has(e, "Kernel-Power") && e.Id == 41) || (Has(e, "SystemErrorReporting") && e.Id == 1001)),
                new Preset("Security alerts", "Everything the knowledge base marks as security-relevant, plus failed audits.",
                    e => e.Level == "Audit Failure" || (Kb.Lookup(e.Log, e.Source, e.Id) != null && Kb.Lookup(e.Log, e.Source, e.Id).Tag == "Security")),
                new Preset("Storage and disk", "Disk, file system, shadow copy and database I/O errors.",
                    e => System.Text.RegularExpressions.Regex.IsMatch(e.Source, "^(Disk|Ntfs|Microsoft-Windows-Ntfs|volmgr|volsnap|storahci|stornvme|VSS)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                      || (e.Source.StartsWith("MSSQL", StringComparison.OrdinalIgnoreCase) && IdIn(e, 823, 824, 825, 1105))),
                new Preset("Network and domain", "DNS, DHCP, domain, Group Policy, Kerberos, Wi-Fi and time sync.",
                    e => Has(e, "Tcpip") || Has(e, "DNS") || Has(e, "NETLOGON") || Has(e, "NetworkProfile") || Has(e, "WLAN")
                      || Has(e, "GroupPolicy") || Has(e, "Time-Service") || Has(e, "Kerberos") || Has(e, "Dhcp") || Has(e, "NTDS") || Has(e, "Schannel")),
                new Preset("Real problems only", "Critical and error events, with known noise (such as DCOM 10016) removed.",
                    e => (e.Level == "Critical" || e.Level == "Error") && (Kb.Lookup(e.Log, e.Source, e.Id) == null || Kb.Lookup(e.Log, e.Source, e.Id).Tag != "Noise")),
            };
        }

        // Saved queries live in settings under "saved." keys, with the value "name<SOH>query".
        public static List<KeyValuePair<string, string>> Saved()
        {
            var l = new List<KeyValuePair<string, string>>();
            // Only the value is used; the key merely marks the entry as saved.
            foreach (var kv in Settings.WithPrefix("saved."))
            {
                int i = kv.Value.IndexOf('\u0001');
                if (i > 0) l.Add(new KeyValuePair<string, string>(kv.Value.Substring(0, i), kv.Value.Substring(i + 1)));
            }
            return l;
        }

        // Deterministic key from the name, so the same name replaces its own slot.
        static string StableKey(string name, int salt)
        {
            // Lets the 32-bit multiply wrap around instead of throwing, even where overflow
            // checking is on.
            unchecked
            {
                uint h = 2166136261u;
                // The salt goes after "#", so each retry in AddSaved hashes a different string for
                // the same name, e.g. "Disk#0", then "Disk#1".
                string s = name + "#" + salt;
                // Each character is XORed in and then multiplied, so the result depends on both
                // the characters and their order.
                for (int i = 0; i < s.Length; i++) { h = (h ^ s[i]) * 16777619u; }
                // Eight lowercase hex digits after the prefix, so Saved and RemoveSaved find the
                // entry through WithPrefix.
                return "saved." + h.ToString("x8");
            }
        }

        public static void AddSaved(string name, string query)
        {
            // Clearing this name first frees its salt-0 key, so saving the same name again
            // overwrites its entry instead of adding a second one.
            RemoveSaved(name);
            string k = StableKey(name, 0);
            // If another name holds the key, salts 1, 2, … are tried until a free key turns up or
            // salt reaches 1000; the last key tried is written.
            for (int salt = 1; Settings.Get(k, null) != null && salt < 1000; salt++) k = StableKey(name, salt);
            Settings.Set(k, name + "\u0001" + query);
            Settings.Save();
        }

        public static void RemoveSaved(string name)
        {
            // Matches on the value, so entries are found whatever salt they were stored under; the
            // separator in the prefix keeps "Disk" from also removing "Disk errors".
            foreach (var kv in Settings.WithPrefix("saved."))
                if (kv.Value.StartsWith(name + "\u0001", StringComparison.Ordinal)) Settings.Remove(kv.Key);
            Settings.Save();
        }
    }

    // One text box plus OK/Cancel.
    class PromptForm : Form
    {
        /// <summary>
        /// Trimmed, so an entry of only spaces comes back empty.
        /// </summary>
        public string Value { get { return box.Text.Trim(); } }
        TextBox box = new TextBox();

        public PromptForm(string title, string label, string initial)
        {
            Text = title; Font = Theme.F;
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(380, 118);
            Label l1 = new Label(); l1.Text = label; l1.Location = new Point(14, 14); l1.AutoSize = true;
            box.Location = new Point(14, 38); box.Width = 352; box.Text = initial;
            // DialogResult on each button closes a modally shown form with that result;
            // AcceptButton and CancelButton below bind Enter and Esc to these buttons.
            Button ok = Ui.Btn("OK", true); ok.Location = new Point(196, 74); ok.Width = 84; ok.DialogResult = DialogResult.OK;
            Button cancel = Ui.Btn("Cancel", false); cancel.Location = new Point(286, 74); cancel.Width = 80; cancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { l1, box, ok, cancel });
            AcceptButton = ok; CancelButton = cancel;
            Theme.Skin(this);
        }
    }
}
