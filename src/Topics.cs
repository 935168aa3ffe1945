/*
 * Maps plain-English questions onto Windows event log entries by pairing each topic's keyword list
 * with a predicate over an EvRow. Topics builds one fixed, cached list of Topic objects, and every
 * other method walks that list in the same order. TagsFor runs every predicate against one event
 * and produces a pipe-delimited tag string. FilterFor uses Find to pick the topics whose keywords
 * cover every meaningful word of a question, then turns their ids into LIKE clauses against a
 * Topics column. The tag string format and the LIKE pattern must therefore stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EventLens
{
    // A plain-English topic: a word map that turns a question like
    // "what printers were added" into rules that match the real
    // Windows events behind it.
    internal class Topic
    {
        /// <summary>
        /// Short key written into tag strings by TagsFor and pasted into the LIKE pattern by
        /// FilterFor. It must therefore stay free of '|' and single quotes, and be unique across
        /// topics.
        /// </summary>
        public string Id;
        public string Name;
        public string Hint;
        /// <summary>
        /// Never null after construction, because a null tip is stored as an empty string.
        /// </summary>
        public string Tip;
        /// <summary>
        /// Lowercased keywords that Find compares ordinally against the lowercased query words.
        /// </summary>
        public string[] Words;
        /// <summary>
        /// Predicate deciding whether an event belongs to this topic. TagsFor calls it and swallows
        /// any exception it throws.
        /// </summary>
        public Func<EvRow, bool> Match;

        public Topic(string id, string name, string hint, string words,
            Func<EvRow, bool> match, string tip)
        {
            Id = id; Name = name; Hint = hint; Match = match; Tip = tip ?? "";
            // Splits on single spaces and drops empty entries, so doubled spaces add no empty
            // keyword. Lowercasing here is what lets Find compare with plain ordinal checks,
            // because the query is lowercased too.
            Words = words.ToLowerInvariant().Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// Holds the topic catalogue and the three operations built on it: matching questions (Find,
    /// FilterFor) and tagging events (TagsFor).
    /// </summary>
    internal static class Topics
    {
        // Extra logs that get scanned so those events are reachable.
        public static readonly string[] ExtraLogs = {
            "Microsoft-Windows-PrintService/Admin",
            "Microsoft-Windows-PrintService/Operational",
            "Microsoft-Windows-DriverFrameworks-UserMode/Operational",
            "Microsoft-Windows-Kernel-PnP/Configuration",
            "Microsoft-Windows-TaskScheduler/Operational",
            "Microsoft-Windows-WLAN-AutoConfig/Operational",
            "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational",
            "Microsoft-Windows-TerminalServices-RemoteConnectionManager/Operational",
            "Microsoft-Windows-Dhcp-Client/Admin",
            "Microsoft-Windows-NetworkProfile/Operational",
            "Microsoft-Windows-DNS-Client/Operational",
            "Microsoft-Windows-Windows Defender/Operational",
            "Microsoft-Windows-GroupPolicy/Operational",
            "Microsoft-Windows-WindowsUpdateClient/Operational",
            "Microsoft-Windows-Windows Firewall With Advanced Security/Firewall",
            "Microsoft-Windows-BitLocker/BitLocker Management",
            "Microsoft-Windows-PowerShell/Operational",
            "Microsoft-Windows-Time-Service/Operational",
            "Microsoft-Windows-User Profile Service/Operational",
            "Microsoft-Windows-AppXDeploymentServer/Operational",
            "Microsoft-Windows-Backup",
            "Setup",
        };

        // ------- helpers -------

        static bool S(EvRow e, string s)
        {
            // True when the text occurs anywhere in Source, ignoring case, so S(e, "USB") also
            // hits any longer source name containing "usb". A null Source gives false instead of
            // throwing.
            return e.Source != null && e.Source.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        static bool L(EvRow e, string s)
        {
            // Same substring test as S, applied to the log name.
            return e.Log != null && e.Log.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        static bool M(EvRow e, string s)
        {
            // Same substring test as S, applied to the message text. It is used to narrow broad
            // sources, such as Service Control Manager entries that mention Print Spooler.
            return e.Message != null && e.Message.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        static bool I(EvRow e, params int[] ids)
        {
            // Checks only the event id, with no log or source condition, so callers pair it with a
            // source check.
            return Array.IndexOf(ids, e.Id) >= 0;
        }
        static bool Sec(EvRow e, params int[] ids)
        {
            // Unlike L, this is an exact, case-sensitive comparison with "Security", so only that
            // log's events pass.
            return e.Log == "Security" && Array.IndexOf(ids, e.Id) >= 0;
        }
        static bool SrcIs(EvRow e, string s)
        {
            // Whole-name match ignoring case, for sources whose short names would hit too much as
            // substrings (for example "Print" or "VSS"). A null Source compares unequal.
            return string.Equals(e.Source, s, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cached topic list, built on the first call to All and shared by every later caller.
        /// </summary>
        static List<Topic> all;

        public static List<Topic> All()
        {
            // After the first call, the same list instance is returned every time, so anything
            // added to or removed from it changes what Find and TagsFor see.
            if (all != null) return all;
            // The order of entries here fixes the order of ids in tag strings and of Find's
            // results. Each predicate combines the helpers above. For example, failedlogon keeps
            // Security events 4625, 4771, 4776, 4768 and 4769 only when their level is not "Audit
            // Success", while 4740 is kept at any level.
            all = new List<Topic> {
                new Topic("rename", "Computer renamed",
                    "When the PC name changed, and the old and new name.",
                    "rename renamed renaming renam name names hostname host netbios",
                    e => (SrcIs(e, "EventLog") && e.Id == 6011) || Sec(e, 4742),
                    "Needs the System log. Widen the time range if the rename was long ago."),
                new Topic("domain", "Domain join / trust",
                    "Joining or leaving a domain, and broken trust with the domain.",
                    "domain join joined joining unjoin leave workgroup trust secure channel netlogon",
                    e => S(e, "NetJoin") || S(e, "NETLOGON") || Sec(e, 4741, 4743), null),
                new Topic("printer", "Printers",
                    "Printers added or removed, print jobs, driver problems and the Print Spooler service.",
                    "printer printers print printing printed prints spooler spool scanner scan driver job jobs queue",
                    e => S(e, "PrintService") || L(e, "PrintService") ||
                         SrcIs(e, "Print") || S(e, "PrintBRM") ||
                         (SrcIs(e, "Service Control Manager") && M(e, "Print Spooler")) ||
                         (S(e, "Kernel-PnP") && M(e, "printer")),
                    "Print job history is OFF by default in Windows. Turn it on with:  wevtutil sl Microsoft-Windows-PrintService/Operational /e:true"),
                new Topic("usb", "USB and devices plugged in",
                    "USB drives, phones and other hardware being connected or removed, and device install problems.",
                    "usb device devices plug plugged unplug unplugged removable flash pendrive pen stick drive hardware peripheral mouse keyboard connected disconnected",
                    e => L(e, "DriverFrameworks") || S(e, "DriverFrameworks") ||
                         S(e, "Kernel-PnP") || S(e, "UserPnp") || S(e, "USB") || L(e, "Kernel-PnP") ||
                         Sec(e, 6416, 6419, 6420, 6421, 6422) || (SrcIs(e, "Disk") && e.Id == 157),
                    "For a detailed plug/unplug history turn on:  wevtutil sl Microsoft-Windows-DriverFrameworks-UserMode/Operational /e:true"),
                new Topic("restart", "Restarts, shutdowns and boots",
                    "Every start-up, shutdown, restart and crash, and who asked for it.",
                    "restart restarted reboot rebooted shutdown shut boot booted startup start power off turned why down",
                    e => (S(e, "Kernel-Power") && I(e, 41, 42, 109)) ||
                         (SrcIs(e, "EventLog") && I(e, 6005, 6006, 6008, 6013)) ||
                         (SrcIs(e, "User32") && e.Id == 1074) ||
                         (S(e, "Kernel-General") && I(e, 12, 13)) ||
                         (S(e, "SystemErrorReporting") && e.Id == 1001) ||
                         S(e, "Kernel-Boot"), null),
                new Topic("crash", "Crashes and freezes",
                    "Blue screens, programs crashing, hanging or not responding.",
                    "crash crashed crashes bsod blue screen freeze frozen hang hung stopped working responding fault faulting error",
                    e => SrcIs(e, "Application Error") || SrcIs(e, "Application Hang") ||
                         SrcIs(e, ".NET Runtime") || SrcIs(e, "Windows Error Reporting") ||
                         S(e, "SystemErrorReporting") || (S(e, "Kernel-Power") && e.Id == 41), null),
                new Topic("failedlogon", "Failed sign-ins and lockouts",
                    "Wrong passwords, locked-out accounts and failed Remote Desktop / network logons.",
                    "failed fail failure wrong bad password lockout locked lock brute force attack denied sign login logon refused invalid",
                    e => Sec(e, 4625, 4740, 4771, 4776, 4768, 4769) &&
                         (e.Level != "Audit Success" || e.Id == 4740),
                    "Needs the Security log and Logon auditing turned on (see the Logons page)."),
                new Topic("logon", "Who signed in",
                    "Successful logons and logoffs, including Remote Desktop.",
                    "logon logons login logins signin signed sign in logged logoff logout session user users who",
                    e => Sec(e, 4624, 4634, 4647, 4648, 4672, 4778, 4779) ||
                         L(e, "TerminalServices") || S(e, "TerminalServices"),
                    "Needs the Security log and Logon auditing turned on."),
                new Topic("rdp", "Remote Desktop",
                    "Remote Desktop (RDP) connections, disconnects and failures.",
                    "rdp remote desktop terminal rds session connect connection mstsc",
                    e => L(e, "TerminalServices") || S(e, "TerminalServices") ||
                         S(e, "RemoteDesktop") || Sec(e, 4778, 4779), null),
                new Topic("password", "Password changes and resets",
                    "Passwords changed or reset, and who did it.",
                    "password passwords reset resets changed change pwd credential credentials",
                    e => Sec(e, 4723, 4724), null),
                new Topic("account", "User accounts and groups",
                    "Accounts created, deleted, enabled, disabled, renamed, and people added to groups such as Administrators.",
                    "user users account accounts created create deleted delete removed disabled disable enabled enable admin administrator administrators group groups member privilege rights unlocked",
                    e => Sec(e, 4720, 4722, 4725, 4726, 4738, 4767, 4781, 4728, 4729, 4732, 4733, 4756, 4757, 4672),
                    "Needs the Security log with Account Management auditing on."),
                new Topic("software", "Software installed or removed",
                    "Programs installed, updated or uninstalled, and new services.",
                    "software program programs app apps application install installed installing uninstall uninstalled installer msi setup package remove removed",
                    e => SrcIs(e, "MsiInstaller") || S(e, "AppXDeployment") || S(e, "Application Management") ||
                         (e.Log == "System" && e.Id == 7045) || Sec(e, 4697) ||
                         (S(e, "Servicing") && I(e, 2, 3, 4)), null),
                new Topic("update", "Windows Update",
                    "Updates found, downloaded, installed or failed, and pending restarts.",
                    "update updates patch patches windows hotfix kb cumulative upgrade feature wsus fail failed install",
                    e => S(e, "WindowsUpdateClient") || S(e, "Windows Update") || L(e, "WindowsUpdateClient") ||
                         L(e, "Setup") || S(e, "Servicing") || S(e, "WUSA"), null),
                new Topic("time", "Date, time and clock",
                    "Clock changes, time zone changes and time-sync problems.",
                    "time clock date timezone zone ntp sync synchronize w32time wrong",
                    e => (S(e, "Kernel-General") && I(e, 1)) || Sec(e, 4616) ||
                         S(e, "Time-Service") || S(e, "W32Time") || S(e, "Kernel-Time"), null),
                new Topic("wifi", "Wi-Fi",
                    "Wireless connections, disconnects and failures.",
                    "wifi wi-fi wireless wlan ssid wpa access point ap signal",
                    e => S(e, "WLAN") || L(e, "WLAN"), null),
                new Topic("network", "Network and internet",
                    "Cable / adapter up and down, IP address, DHCP and DNS problems, no internet.",
                    "network networks internet ip address dhcp dns connection connectivity disconnected cable ethernet adapter nic lan offline gateway lease",
                    e => S(e, "Tcpip") || S(e, "Dhcp") || S(e, "NetworkProfile") || S(e, "DNS-Client") ||
                         S(e, "NDIS") || S(e, "NlaSvc") || S(e, "Microsoft-Windows-NCSI") || S(e, "Kernel-Network"), null),
                new Topic("vpn", "VPN and remote access",
                    "VPN connections and failures.",
                    "vpn ras remote access tunnel ikev2 sstp l2tp openvpn anyconnect",
                    e => S(e, "RasClient") || S(e, "RemoteAccess") || S(e, "Ikeext") || S(e, "VPN") ||
                         S(e, "RasMan") || S(e, "Rasman"), null),
                new Topic("disk", "Disk and storage",
                    "Disk errors, file system corruption, failing drives, low disk space and storage drivers.",
                    "disk disks drive drives storage space full low ntfs smart bad sector corrupt corruption hdd ssd volume partition",
                    e => Regex.IsMatch(e.Source ?? "", @"^(Disk|Ntfs|Microsoft-Windows-Ntfs|volmgr|volsnap|storahci|stornvme|partmgr|Microsoft-Windows-Partition|Chkdsk|Wininit|disk)$",
                            RegexOptions.IgnoreCase) ||
                         (SrcIs(e, "srv") && e.Id == 2013) || S(e, "Defrag") ||
                         S(e, "StorPort") || S(e, "Storsvc"), null),
                new Topic("memory", "Memory (RAM)",
                    "Low memory and memory hardware errors.",
                    "memory ram out low leak paging virtual",
                    e => S(e, "Resource-Exhaustion") || S(e, "MemoryDiagnostics") || S(e, "WHEA") || S(e, "Kernel-Memory"), null),
                new Topic("service", "Windows services",
                    "Services that failed to start, crashed, stopped or changed.",
                    "service services stopped stop started start crashed fail failed timeout unexpectedly scm",
                    e => SrcIs(e, "Service Control Manager") || S(e, "Service Control"), null),
                new Topic("task", "Scheduled tasks",
                    "Scheduled tasks created, changed, started or failed.",
                    "task tasks scheduled scheduler schedule job jobs cron",
                    e => S(e, "TaskScheduler") || L(e, "TaskScheduler") || Sec(e, 4698, 4699, 4700, 4701, 4702), null),
                new Topic("malware", "Antivirus and threats",
                    "Viruses and malware found, blocked or quarantined, and protection turned off.",
                    "virus viruses malware antivirus defender threat threats quarantine ransomware trojan infected scan protection security",
                    e => S(e, "Defender") || L(e, "Defender") || S(e, "Antimalware") ||
                         S(e, "SecurityCenter") || S(e, "Windows Security"), null),
                new Topic("firewall", "Firewall",
                    "Firewall rule changes and blocked connections.",
                    "firewall rule rules port ports blocked block allow inbound outbound",
                    e => S(e, "Firewall") || L(e, "Firewall") || Sec(e, 4946, 4947, 4948, 4950, 4954, 4956),
                    "Firewall changes are only logged when Windows Firewall auditing is on."),
                new Topic("gpo", "Group Policy",
                    "Group Policy applying, failing or being slow.",
                    "gpo gpupdate group policy policies applied apply sysvol",
                    e => S(e, "GroupPolicy") || L(e, "GroupPolicy") || S(e, "Userenv"), null),
                new Topic("encryption", "BitLocker and encryption",
                    "BitLocker, TPM and drive encryption events.",
                    "bitlocker encryption encrypt encrypted tpm recovery key secure boot",
                    e => S(e, "BitLocker") || L(e, "BitLocker") || S(e, "TPM"), null),
                new Topic("logcleared", "Logs cleared / tampering",
                    "Event logs or audit policy being cleared or changed.",
                    "cleared clear clearing tamper tampering wiped audit policy",
                    e => Sec(e, 1102, 4719) || (e.Log == "System" && e.Id == 104), null),
                new Topic("files", "Shared files and folders",
                    "Who opened, changed or deleted files on a share, and access denied.",
                    "file files folder folders share shares shared access denied permission permissions smb delete deleted opened network drive mapped",
                    e => Sec(e, 5140, 5145, 4663, 4660, 4670, 4656) ||
                         S(e, "SMBServer") || S(e, "SMBClient") || S(e, "LanmanWorkstation") ||
                         S(e, "LanmanServer") || SrcIs(e, "Mup"),
                    "File access is only logged when File System / File Share auditing is turned on."),
                new Topic("power", "Sleep, wake and power",
                    "Sleep, hibernate, wake-up, battery and power problems.",
                    "sleep hibernate wake woke battery power lid sleeping resume",
                    e => S(e, "Kernel-Power") || S(e, "Power-Troubleshooter") || S(e, "UserModePowerService") ||
                         S(e, "Kernel-Processor-Power"), null),
                new Topic("driver", "Drivers and hardware faults",
                    "Drivers failing to load, blocked, or hardware reporting errors.",
                    "driver drivers hardware whea cpu overheating thermal gpu graphics display nvidia intel amd firmware bios",
                    e => S(e, "WHEA") || S(e, "Kernel-PnP") || S(e, "CodeIntegrity") ||
                         S(e, "Display") || S(e, "nvlddmkm") || S(e, "amdkmdap") || S(e, "igfx") ||
                         S(e, "Kernel-Processor-Power") || S(e, "Thermal"), null),
                new Topic("certificate", "Certificates and TLS",
                    "Expired or untrusted certificates and TLS / SSL handshake problems.",
                    "certificate certificates cert certs ssl tls https expired untrusted schannel handshake pki",
                    e => S(e, "Schannel") || S(e, "CAPI2") || S(e, "CertificateServices") ||
                         S(e, "CertEnroll") || S(e, "Microsoft-Windows-CertificationAuthority"), null),
                new Topic("profile", "User profile problems",
                    "Temporary profile, slow sign-in, missing desktop or settings.",
                    "profile profiles desktop temporary missing slow roaming redirected",
                    e => S(e, "User Profile") || S(e, "Userenv") || L(e, "User Profile"), null),
                new Topic("backup", "Backup and shadow copies",
                    "Backups, restore points and Volume Shadow Copy.",
                    "backup backups restore restores vss shadow copy snapshot history veeam acronis",
                    e => S(e, "Backup") || SrcIs(e, "VSS") || S(e, "volsnap") || S(e, "FileHistory") ||
                         S(e, "Veeam") || S(e, "Acronis") || L(e, "Backup"), null),
                new Topic("powershell", "PowerShell and scripts",
                    "PowerShell and remote management (WinRM / WMI) activity.",
                    "powershell script scripts ps1 winrm wmi remoting command commands",
                    e => S(e, "PowerShell") || L(e, "PowerShell") || S(e, "WinRM") || S(e, "WMI-Activity"),
                    "Script content is only recorded when PowerShell script-block logging is enabled."),
                new Topic("activation", "Windows activation and licensing",
                    "Activation, licensing and product-key problems.",
                    "activation activate license licence licensing product key genuine slui kms",
                    e => S(e, "Security-SPP") || S(e, "Software Protection") || S(e, "Licensing") || S(e, "slui"), null),
                new Topic("office", "Outlook and Office",
                    "Outlook, Word, Excel and other Office program errors.",
                    "outlook office word excel teams onenote powerpoint email mailbox",
                    e => S(e, "Outlook") || S(e, "Office") || S(e, "MSOIDSVC") || S(e, "OneNote") ||
                         S(e, "Teams") || S(e, "OfficeClickToRun"), null),
                new Topic("sql", "SQL Server",
                    "SQL Server errors, logins and database problems.",
                    "sql database mssql sqlserver instance db",
                    e => S(e, "MSSQL") || S(e, "SQLSERVERAGENT") || S(e, "SQLAgent"), null),
                new Topic("web", "Web server (IIS)",
                    "IIS websites, application pools and HTTP errors.",
                    "iis web website websites apppool pool http w3svc",
                    e => SrcIs(e, "WAS") || S(e, "W3SVC") || S(e, "IIS") || S(e, "HttpEvent") || S(e, "ASP.NET"), null),
            };
            // Returns the freshly built list, which is also now stored in the cache.
            return all;
        }

        // Small, meaningless words that would otherwise drag the
        // topic search into returning random matches.
        static readonly HashSet<string> Stop =
            new HashSet<string>(
                ("a an the my of to in on at for from by with when was were is are did do does " +
                 "how what who why where which has have had it its i we you me our this that and or " +
                 "not no new add added adding show find log logs event events got get been being " +
                 "someone anyone pc computer machine system laptop it any all see check look tell " +
                 "please can could problem issue changed change changes changing modified happened " +
                 "happen status info").Split(' '));

        // Finds the topics a question is about. Every word of a topic
        // must match the question (a word may match the start of a topic
        // word, so "renaming" still matches the rename topic).
        public static List<Topic> Find(string query)
        {
            // Empty result list, returned as is for blank, unusable or unmatched queries.
            var result = new List<Topic>();
            // Any colon or double quote in the query yields no topics, which makes FilterFor
            // return null for such text.
            if (string.IsNullOrWhiteSpace(query) || query.IndexOf(':') >= 0 || query.IndexOf('"') >= 0)
                return result;
            // Collects the query words that remain after filtering; every one of them must be
            // covered by a topic for it to match.
            var qw = new List<string>();
            // Tokens are runs of lowercase ASCII letters, digits and hyphens, so "wi-fi" stays one
            // word while punctuation and spaces split words. "What printers were added?" yields
            // what, printers, were, added.
            foreach (Match m in Regex.Matches(query.ToLowerInvariant(), @"[a-z0-9\-]+"))
            {
                string w = m.Value;
                // Drops words shorter than three characters, stop words and all-digit tokens. In
                // the example above only "printers" survives, because what, were and added are
                // stop words.
                if (w.Length >= 3 && !Stop.Contains(w) && !Regex.IsMatch(w, @"^[0-9]+$"))
                    qw.Add(w);
            }
            // Without this early return, a query with no usable words would leave ok true for
            // every topic and match the whole catalogue.
            if (qw.Count == 0) return result;
            foreach (var t in All())
            {
                // A topic matches only if each remaining query word hits at least one of its
                // keywords. "failed printer" matches nothing: the printer topic has no word for
                // "failed", and the topics that know "failed" have no word for "printer".
                bool ok = true;
                foreach (string w in qw)
                {
                    // Tracks whether the current query word hit any keyword of this topic.
                    bool hit = false;
                    foreach (string tw in t.Words)
                    {
                        // Three ways a query word can hit a keyword: exact equality, the query
                        // word being a prefix of the keyword, or the keyword being a prefix of the
                        // query word.
                        if (tw == w) { hit = true; break; }
                        // A query word of four or more characters may be a prefix of a keyword:
                        // "print" hits "printer". A three-letter word such as "usb" must match
                        // exactly.
                        if (w.Length >= 4 && tw.StartsWith(w, StringComparison.Ordinal)) { hit = true; break; }
                        // A keyword of four or more characters may be a prefix of the query word:
                        // "renaming" starts with "renam". "signed" starts with "sign", so "who
                        // signed in" matches both failedlogon and logon.
                        if (tw.Length >= 4 && w.StartsWith(tw, StringComparison.Ordinal)) { hit = true; break; }
                    }
                    // One uncovered query word rules the topic out, so the remaining words are not
                    // checked.
                    if (!hit) { ok = false; break; }
                }
                // Matching topics are appended in catalogue order.
                if (ok) result.Add(t);
            }
            return result;
        }

        // The topic tags for one event, e.g. "|printer|restart|"
        public static string TagsFor(EvRow e)
        {
            // Accumulates "|id" for each matching topic. For a source
            // "Microsoft-Windows-Kernel-Power" with id 41, the restart, crash and power predicates
            // all pass, giving "|restart|crash|power|".
            string tags = "";
            foreach (var t in All())
            {
                // A predicate that throws only costs that one tag; the remaining topics are still
                // tried.
                try { if (t.Match(e)) tags += "|" + t.Id; }
                catch { }
            }
            // The closing pipe leaves every id enclosed by pipes on both sides, which FilterFor's
            // '%|id|%' pattern relies on. It also keeps "|power|" from matching inside
            // "|powershell|" and "|logon|" from matching inside "|failedlogon|". An event with no
            // tags gets an empty string, so no topic filter selects it.
            return tags.Length > 0 ? tags + "|" : "";
        }

        // A SQL filter (on Topics column) for the topics a question
        // is about, or null if none matched.
        public static string FilterFor(string query)
        {
            // Reuses Find, so the same tokenizing, stop-word and prefix rules decide which topics
            // apply.
            var found = Find(query);
            // Returns null rather than an empty clause when no topic matched, so the caller has to
            // check before using the result.
            if (found.Count == 0) return null;
            var parts = new List<string>();
            // Each clause is built only from a topic id taken from the catalogue; the question
            // text itself is not copied into the SQL.
            foreach (var t in found) parts.Add("Topics LIKE '%|" + t.Id + "|%'");
            // Joins the clauses with OR inside parentheses, so the result can be ANDed with other
            // conditions. "who signed in" gives (Topics LIKE '%|failedlogon|%' OR Topics LIKE
            // '%|logon|%').
            return "(" + string.Join(" OR ", parts.ToArray()) + ")";
        }
    }
}
