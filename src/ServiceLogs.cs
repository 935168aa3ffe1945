/*
 * Collects activity from the Windows Server roles DHCP, DNS, file sharing and NPS on one or more
 * computers. It reads their event logs, a filtered Security log query and the DHCP and NPS text
 * log files, and turns each record into an SvcRow with a plain-English meaning; it also judges
 * whether each role's auditing is switched on. ConfigFrom turns the scan options into an
 * SvcConfig, and Load then visits each computer in turn, appending rows, notes, checks and role
 * names to one shared SvcResult that is sorted newest first at the end. Classify and its
 * per-source helpers do the event-to-row mapping, and FromEvents and FromTextFile reuse them for
 * events or files already in hand. Demo builds a sample result, and EnableGuide turns the checks
 * into step-by-step instructions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace EventLens
{
    // Reads and analyses the event logs of the roles Windows Server can have:
    // DHCP, DNS, files/shares, and NPS (RADIUS).
    internal static class ServiceLogs
    {
        /// <summary>
        /// The four service names used as Service values throughout the file; Demo marks every one
        /// of them as found and as a role.
        /// </summary>
        public static readonly string[] Services = { "DHCP", "DNS", "File", "NPS" };

        // ---------------------------------------------------------------- plumbing

        private class Channel
        {
            /// <summary>
            /// Service is the value given to rows and to Found; Log is the channel name passed to
            /// the query and to ChannelExists; Origin is the label handed through ReadChannel to
            /// Classify, so rows from this channel carry it.
            /// </summary>
            public string Service, Log, Origin;
            /// <summary>
            /// When not empty, Providers narrows a shared log such as System to those provider
            /// names through XPath. An empty array means the whole channel is read, and Load then
            /// also judges the channel by whether it exists at all.
            /// </summary>
            public string[] Providers;
            /// <summary>
            /// Because providers is a params array, a Channel built without providers gets an empty
            /// array rather than null, which is what Load relies on when it tests Providers.Length.
            /// </summary>
            public Channel(string service, string log, string origin, params string[] providers)
            {
                Service = service; Log = log; Origin = origin; Providers = providers;
            }
        }

        // The event logs to read for each service. A missing log is skipped silently.
        private static readonly Channel[] Channels = new[] {
            new Channel("DHCP", "Microsoft-Windows-Dhcp-Server/Operational", "DHCP server log"),
            new Channel("DHCP", "Microsoft-Windows-Dhcp-Server/AdminEvents", "DHCP server log"),
            new Channel("DHCP", "Microsoft-Windows-Dhcp-Server/FilterNotifications", "DHCP MAC filter"),
            new Channel("DHCP", "System", "System log", "Microsoft-Windows-DHCP-Server", "DhcpServer"),

            new Channel("DNS", "DNS Server", "DNS Server log"),
            new Channel("DNS", "Microsoft-Windows-DNSServer/Audit", "DNS audit log"),

            new Channel("File", "Microsoft-Windows-SMBServer/Security", "SMB server"),
            new Channel("File", "Microsoft-Windows-SMBServer/Operational", "SMB server"),
            new Channel("File", "Microsoft-Windows-SMBServer/Audit", "SMB server"),

            new Channel("NPS", "System", "NPS service", "NPS", "IAS")
        };

        // The audit IDs kept from the Security log.
        private static readonly int[] SecurityIds = new[] {
            5140, 5142, 5143, 5144, 5145,     // share access and changes
            4660, 4663, 4670,                 // file access, deletes, permission changes
            6272, 6273, 6274, 6275, 6276, 6277, 6278, 6279, 6280  // NPS
        };

        /// <summary>
        /// Builds the settings one scan uses. Max is raised to at least 1000, so a scan.Max of 200
        /// still gives 1000 rows per channel or file, and the computers come from the scan's target
        /// list.
        /// </summary>
        public static SvcConfig ConfigFrom(ScanState scan)
        {
            var cfg = new SvcConfig { Cred = scan.Cred, Max = Math.Max(1000, scan.Max) };
            cfg.Computers.AddRange(scan.Targets());
            // An empty target list becomes a single null entry; Load, ReadChannel and the file
            // readers all treat null as the local computer, so a scan with no targets still runs
            // once, on this PC.
            if (cfg.Computers.Count == 0) cfg.Computers.Add(null);

            // One query runs on every computer, so the time window is computed once.
            DateTime now = DateTime.Now;
            // TimeIndex picks the window: indexes 0 to 5 set only Start, counted back from now,
            // and 7 uses the From/To range from the scan. Any other index leaves Start and End as
            // the new SvcConfig has them.
            switch (scan.TimeIndex)
            {
                case 0: cfg.Start = now.AddHours(-1); break;
                case 1: cfg.Start = now.AddHours(-4); break;
                case 2: cfg.Start = now.AddHours(-24); break;
                case 3: cfg.Start = now.AddDays(-3); break;
                case 4: cfg.Start = now.AddDays(-7); break;
                case 5: cfg.Start = now.AddDays(-30); break;
                case 7:
                    cfg.Start = scan.From; cfg.End = scan.To;
                    // A To value at exactly midnight is taken as a whole day: it becomes 23:59:59
                    // of that same day, so a range chosen with plain dates includes its last day.
                    if (cfg.End.Value.TimeOfDay == TimeSpan.Zero) cfg.End = cfg.End.Value.Date.AddDays(1).AddSeconds(-1);
                    break;
            }
            // Clamps the index into TimeNames, so an index past the end shows the last name and a
            // negative one shows the first.
            int ti = Math.Max(0, Math.Min(ScanState.TimeNames.Length - 1, scan.TimeIndex));
            // With one target the label is its name or "This PC"; with three it reads "3
            // computers". The result looks like "This PC  |  " followed by the time window name.
            string where = cfg.Computers.Count == 1
                ? (cfg.Computers[0] ?? "This PC")
                : cfg.Computers.Count + " computers";
            cfg.Description = where + "  |  " + ScanState.TimeNames[ti];
            return cfg;
        }

        /// <summary>
        /// Forwards a progress count and message to the worker. Callers without a worker (file
        /// opening, demo) pass null, and any exception from ReportProgress, such as a worker that
        /// does not report progress, is swallowed so reading continues.
        /// </summary>
        public static void Rep(BackgroundWorker w, int n, string s)
        {
            if (w == null) return;
            try { w.ReportProgress(n, s); } catch { }
        }

        internal static string TimeCond(SvcConfig c)
        {
            if (c.Start == null && c.End == null) return null;
            var parts = new List<string>();
            if (c.Start != null) parts.Add("@SystemTime>='" + c.Start.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.000'Z'", CultureInfo.InvariantCulture) + "'");
            if (c.End != null) parts.Add("@SystemTime<='" + c.End.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.999'Z'", CultureInfo.InvariantCulture) + "'");
            return "TimeCreated[" + string.Join(" and ", parts.ToArray()) + "]";
        }

        // The Security log can hold a lot of events in a day, so the query is narrowed
        // to the IDs this screen understands.
        private static string SecurityXPath(SvcConfig c)
        {
            // Unlike XPath, this query never filters by provider; it combines the optional time
            // window with two ID groups.
            string time = TimeCond(c);
            var ids = new List<string>();
            foreach (int id in SecurityIds)
            {
                if (id == 4663 || id == 4670) continue;          // handled below with ObjectType=File
                ids.Add("EventID=" + id);
            }
            // The first group matches the share and NPS audit IDs by EventID alone, joined with
            // "or" inside one System[...] condition.
            string a = "System[(" + string.Join(" or ", ids.ToArray()) + ")]";
            // 4663 and 4670 are also written for object types other than files, so this group adds
            // an EventData test on ObjectType; the log service filters them out before they are
            // read, and ClassifySecurity repeats the same test.
            string b = "(System[(EventID=4663 or EventID=4670)] and EventData[Data[@Name='ObjectType']='File'])";
            string any = "(" + a + " or " + b + ")";
            // Without a window the query is "*[(a or b)]"; with one it becomes
            // "*[System[TimeCreated[...]] and (a or b)]", so the time test and the ID groups must
            // both match.
            return time == null ? "*[" + any + "]" : "*[System[" + time + "] and " + any + "]";
        }

        public static string XPath(SvcConfig c, string[] providers, int[] ids)
        {
            var parts = new List<string>();
            if (providers != null && providers.Length > 0)
                parts.Add("Provider[" + string.Join(" or ", providers.Select(p => "@Name='" + p + "'").ToArray()) + "]");
            if (ids != null && ids.Length > 0)
                parts.Add("(" + string.Join(" or ", ids.Select(i => "EventID=" + i).ToArray()) + ")");
            string time = TimeCond(c);
            if (time != null) parts.Add(time);
            if (parts.Count == 0) return "*";
            return "*[System[" + string.Join(" and ", parts.ToArray()) + "]]";
        }

        // ---------------------------------------------------------------- reading

        // Runs on the background thread of the Services screen.
        public static SvcResult Load(SvcConfig cfg, BackgroundWorker w)
        {
            // One result collects every computer's rows, notes and checks, so the per-computer
            // steps below mark where this computer's rows start in res.Rows rather than using the
            // list as a whole.
            var res = new SvcResult { Description = cfg.Description };

            foreach (string target in cfg.Computers)
            {
                // Null stands for the local computer here and in every reader below; the text is
                // only used in progress and note messages.
                string where = target ?? "this PC";
                EventLogSession session = null;
                try
                {
                    // A remote target gets its own EventLogSession opened with the scan
                    // credentials; the local computer keeps a null session, which the readers
                    // treat as the default local session.
                    if (target != null)
                        session = Reader.MakeSession(target, cfg.Cred);

                    // 1. Event logs
                    bool npsAudited = false;
                    // Index of this computer's first row; CheckServices and the role list below
                    // look only at rows from here on, so rows from earlier computers do not count
                    // for this one.
                    int rowsBefore = res.Rows.Count;
                    foreach (var ch in Channels)
                    {
                        // Cancelling returns null; the finally block still disposes the session,
                        // and the caller gets no partial result.
                        if (w != null && w.CancellationPending) return null;
                        Rep(w, res.Rows.Count, "Reading " + ch.Log + " on " + where + " ...");

                        // The channel is matched either by name or by its provider. A channel
                        // read by name counts as found when it exists, even without events.
                        string xp = XPath(cfg, ch.Providers.Length > 0 ? ch.Providers : null, null);
                        // Channels with providers read a shared log such as System, which exists
                        // on every computer, so they count as found only when rows come back;
                        // channels without providers may also count just by existing.
                        bool byName = ch.Providers.Length == 0;
                        // A negative count means the worker was cancelled while reading, which
                        // ends the whole load with null.
                        int count = ReadChannel(ch.Log, xp, session, target, cfg.Max, w, res, ch.Service, ch.Origin, out bool failed);
                        if (count < 0) return null;
                        if (count > 0) res.Found.Add(ch.Service);
                        // File channels count only through their rows; the DHCP and DNS channels
                        // count as found as soon as they exist, even if the window had no events.
                        if (byName && ch.Service != "File" && ChannelExists(ch.Log, session))
                            res.Found.Add(ch.Service);
                    }

                    if (w != null && w.CancellationPending) return null;

                    // 2. Security audit events
                    Rep(w, res.Rows.Count, "Reading Security audit events on " + where + " ...");
                    int rowsBeforeSecurity = res.Rows.Count;
                    // The Security query is read with no service, so Classify decides each row's
                    // service from the event ID. secFailed is true when the read threw, and is
                    // passed on as whether the Security log was readable.
                    int n = ReadChannel("Security", SecurityXPath(cfg), session, target, cfg.Max, w, res, null, "Security audit", out bool secFailed);
                    if (n < 0) return null;
                    // Every row the Security read added marks its service as found; any NPS row
                    // means NPS auditing works here, which makes the NPS log file read below
                    // unnecessary.
                    for (int i = rowsBeforeSecurity; i < res.Rows.Count; i++)
                    {
                        res.Found.Add(res.Rows[i].Service);
                        if (res.Rows[i].Service == "NPS") npsAudited = true;
                    }

                    // 3. Whether the log settings are on:
                    //    - DHCP audit logging, and the audit log files themselves
                    //    - the DNS audit log
                    //    - the file server / file share audit policy (5140, 5145, 4663, 4660)
                    //    - NPS audit (6272 to 6280)
                    Rep(w, res.Rows.Count, "Checking audit settings on " + where + " ...");
                    // CheckServices adds the audit checks and role names for this computer from
                    // its rows since rowsBefore, and returns the DHCP audit log folder it found in
                    // the server settings, or null.
                    string dhcpLogDir = CheckServices(target, session, res, rowsBefore, !secFailed);

                    // The local Windows folder, or the admin$ share of the target (for example
                    // \\SRV01\admin$), so the same System32 relative paths reach the log files on
                    // either.
                    string adminRoot = target == null
                        ? Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                        : "\\\\" + target + "\\admin$";
                    // %windir%\System32\dhcp, or whatever the server config says.
                    if (string.IsNullOrEmpty(dhcpLogDir))
                        dhcpLogDir = Path.Combine(adminRoot, "System32\\dhcp");

                    // The log files are read through UNC paths under the account running the
                    // process, not through the event log session, so the scan credentials do not
                    // apply to them; the note says so for each remote target.
                    if (target != null && cfg.Cred != null)
                        res.Notes.Add(target + ": DHCP / NPS log files are read with the Windows account running EventLens, not the credentials from Scan options. If that account has no admin access to " + target + ", only the event logs are shown.");

                    Rep(w, res.Rows.Count, "Reading DHCP audit log files on " + where + " ...");
                    // Reads the DhcpSrvLog and DhcpV6SrvLog files in the folder; rows fall inside
                    // the time window and each file adds at most cfg.Max of them.
                    ReadDhcpFolder(dhcpLogDir, target, cfg, res, w);

                    // NPS writes its accounting files to %windir%\System32\LogFiles.
                    if (!npsAudited)
                    {
                        Rep(w, res.Rows.Count, "Reading NPS log files on " + where + " ...");
                        // NPS log files are the fallback when the Security log gave no NPS audit
                        // events for this computer.
                        ReadNpsFolder(Path.Combine(adminRoot, "System32\\LogFiles"), target, cfg, res, w);
                    }
                    if (w != null && w.CancellationPending) return null;

                    // 4. AD CS, WSUS, Print, RDS, Hyper-V and the other installed roles.
                    int rowsEvents = res.Rows.Count;
                    // Every row read so far for this computer, from event logs, the Security log
                    // and both file readers, adds its service to Roles before the role catalog
                    // adds the other roles.
                    for (int i = rowsBefore; i < rowsEvents; i++) res.Roles.Add(res.Rows[i].Service);
                    // RoleCatalog reads the other installed roles with the same target, session
                    // and settings, and appends to the same result.
                    RoleCatalog.LoadRoles(target, session, cfg, res, w);
                    if (w != null && w.CancellationPending) return null;
                }
                catch (Exception ex)
                {
                    // A failure on one computer becomes a note and the loop goes on to the next
                    // computer; rows already added for the failed one stay in the result.
                    res.Notes.Add(where + ": " + ex.Message);
                }
                finally
                {
                    // Only remote sessions were opened here, so only they are disposed; this also
                    // runs on the early returns for cancellation.
                    if (session != null) session.Dispose();
                }
            }

            Rep(w, res.Rows.Count, "Sorting ...");
            // Newest first across all computers and sources, since each reader appends in its own
            // order.
            res.Rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            return res;
        }

        /// <summary>
        /// True when the named log can be opened on the computer behind the session, false on any
        /// error, including a missing log or denied access.
        /// </summary>
        public static bool ChannelExists(string log, EventLogSession session)
        {
            try
            {
                // With no session a temporary local one is opened, and only that one is disposed;
                // a session passed in stays open for the caller.
                var s = session ?? new EventLogSession();
                try { s.GetLogInformation(log, PathType.LogName); return true; }
                finally { if (session == null) s.Dispose(); }
            }
            catch { return false; }
        }

        // Reads events newest first and keeps the ones EventLens can explain.
        public static int ReadChannel(string log, string xpath, EventLogSession session, string comp,
            int max, BackgroundWorker w, SvcResult res, string service, string origin, out bool failed)
        {
            // Classifies rows with Classify by passing no role definition.
            return ReadChannel(log, xpath, session, comp, max, w, res, service, origin, null, out failed);
        }

        /// <summary>
        /// Reads matching events newest first and appends each row that Classify, or
        /// RoleCatalog.Generic when a role is given, accepts. Returns the number of rows added, or
        /// -1 if the worker was cancelled mid-read. failed is set when the log could not be read;
        /// rows added before such an error stay in res and are still counted.
        /// </summary>
        public static int ReadChannel(string log, string xpath, EventLogSession session, string comp,
            int max, BackgroundWorker w, SvcResult res, string service, string origin, RoleDef role, out bool failed)
        {
            int added = 0;
            failed = false;
            try
            {
                // ReverseDirection reads newest first, so when max stops the loop it is the oldest
                // events in the window that are left out.
                var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
                if (session != null) q.Session = session;
                using (var reader = new EventLogReader(q))
                {
                    int read = 0;
                    // Bounds how many raw events are read while looking for rows to keep: a max of
                    // 1000 allows 40,000 reads, and the limit never goes above 2,000,000 whatever
                    // max is.
                    int cap = (int)Math.Min(2000000, (long)max * 40);
                    EventRecord er;
                    // The loop ends at max kept rows, at cap events read, or at the end of the
                    // query results, whichever comes first.
                    while (added < max && read < cap && (er = reader.ReadEvent()) != null)
                    {
                        // Each record is disposed as soon as it has been turned into a row.
                        using (er)
                        {
                            // Cancellation is checked on every record; the -1 tells Load to stop
                            // and return null.
                            if (w != null && w.CancellationPending) return -1;
                            read++;
                            SvcRow row;
                            try
                            {
                                EvRow ev = Reader.MakeRow(er, log, comp);
                                row = role != null ? RoleCatalog.Generic(ev, role) : Classify(ev, service, origin);
                            }
                            catch { continue; }
                            if (row == null) continue;
                            res.Rows.Add(row);
                            added++;
                            // Progress is reported every 250 kept rows, for example at 250 and
                            // 500, so long reads keep the status line moving.
                            if (added % 250 == 0) Rep(w, res.Rows.Count, "Reading " + log + " on " + (comp ?? "this PC") + " ...");
                        }
                    }
                }
            }
            catch (EventLogNotFoundException)
            {
                failed = true;   // log does not exist here - not an error
            }
            catch (Exception ex)
            {
                failed = true;
                string msg = ex.Message;
                // Access problems are recognised by exception type or by "denied" in the message,
                // and get a note asking for Administrator rights.
                if (ex is UnauthorizedAccessException || msg.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0)
                    res.Notes.Add((comp ?? "this PC") + " / " + log + ": access denied (run EventLens as Administrator).");
                else if (msg.IndexOf("not found", StringComparison.OrdinalIgnoreCase) < 0 &&
                         msg.IndexOf("could not be found", StringComparison.OrdinalIgnoreCase) < 0)
                    res.Notes.Add((comp ?? "this PC") + " / " + log + ": " + msg);
            }
            return added;
        }

        /// <summary>
        /// Adds one audit check row; state is the text shown and compared elsewhere, such as "On",
        /// "Off", "Unknown" or "Not installed".
        /// </summary>
        public static void AddCheck(SvcResult res, string service, string comp, string item, string state, string why)
        {
            res.Checks.Add(new SvcCheck { Service = service, Computer = comp, Item = item, State = state, Why = why });
        }

        /// <summary>
        /// Reads whether the DNS audit channel is enabled, locally or through the session. known is
        /// set only once the channel's configuration has been opened; any exception leaves it false
        /// and returns false, which CheckServices reports as Unknown.
        /// </summary>
        private static bool DnsAuditEnabled(EventLogSession session, out bool known)
        {
            known = false;
            try
            {
                var conf = session == null
                    ? new EventLogConfiguration("Microsoft-Windows-DNSServer/Audit")
                    : new EventLogConfiguration("Microsoft-Windows-DNSServer/Audit", session);
                using (conf)
                {
                    known = true;
                    return conf.IsEnabled;
                }
            }
            catch { return false; }
        }

        // Checks which roles the computer has and whether their audit settings are on.
        // Returns the DHCP audit log folder from the server settings, or null.
        private static string CheckServices(string comp, EventLogSession session, SvcResult res, int startIdx, bool securityReadable)
        {
            // Messages use the target name, or this computer's name when scanning locally.
            string name = comp ?? Environment.MachineName;
            bool local = comp == null;
            // A copy of this computer's rows only, taken from startIdx, so rows from computers
            // scanned earlier do not make a role look installed here.
            List<SvcRow> rows = res.Rows.Skip(startIdx).ToList();
            string dhcpDir = null;

            // DHCP
            bool? dhcp = AuditCheck.ServiceInstalled(comp, "DHCPServer");
            // ServiceInstalled may return null when it cannot tell; the existence of the DHCP
            // operational log and then any DHCP row each settle it as installed. If it is still
            // null afterwards, no DHCP check or role is added.
            if (dhcp == null && ChannelExists("Microsoft-Windows-Dhcp-Server/Operational", session)) dhcp = true;
            if (dhcp == null && rows.Any(r => r.Service == "DHCP")) dhcp = true;
            if (dhcp == false)
            {
                AddCheck(res, "DHCP", name, "DHCP Server role", "Not installed", "This computer is not a DHCP server, so it has no DHCP server logs. Add your DHCP server's name in Scan options to read its logs.");
            }
            else if (dhcp == true)
            {
                res.Roles.Add("DHCP");
                // Both values come from the DHCP server's Parameters key through AuditCheck.Reg,
                // on the target when it is remote.
                object flag = AuditCheck.Reg(comp, "SYSTEM\\CurrentControlSet\\Services\\DHCPServer\\Parameters", "ActivityLogFlag");
                string path = AuditCheck.Reg(comp, "SYSTEM\\CurrentControlSet\\Services\\DHCPServer\\Parameters", "DhcpLogFilePath") as string;
                if (!string.IsNullOrEmpty(path))
                {
                    path = Environment.ExpandEnvironmentVariables(path);
                    // Locally the path is used as is. Remotely a drive path is turned into an
                    // administrative share, so C:\Windows\System32\dhcp on SRV01 becomes
                    // \\SRV01\C$\Windows\System32\dhcp; a path without a drive letter leaves
                    // dhcpDir null and Load falls back to the default folder.
                    if (local) dhcpDir = path;
                    else if (path.Length > 2 && path[1] == ':') dhcpDir = "\\\\" + comp + "\\" + path[0] + "$" + path.Substring(2);
                }
                // ActivityLogFlag 0 means Off and any other integer means On; a missing or
                // non-integer value means the settings could not be read, so the state is Unknown.
                if (flag is int && (int)flag == 0)
                    AddCheck(res, "DHCP", name, "DHCP audit logging", "Off", "DHCP audit logging is turned off on " + name + ", so leases, renewals, NACKs and conflicts are not being recorded.");
                else if (flag is int)
                    AddCheck(res, "DHCP", name, "DHCP audit logging", "On", "DHCP audit logging is on" + (path != null ? " (" + path + ")" : "") + ".");
                else
                    AddCheck(res, "DHCP", name, "DHCP audit logging", "Unknown", "EventLens could not read the DHCP settings on " + name + (local ? "." : " (the Remote Registry service may be stopped)."));
            }

            // DNS
            bool? dns = AuditCheck.ServiceInstalled(comp, "DNS");
            // Same three-way test as for DHCP, using the "DNS Server" log and DNS rows as
            // fallbacks.
            if (dns == null && ChannelExists("DNS Server", session)) dns = true;
            if (dns == null && rows.Any(r => r.Service == "DNS")) dns = true;
            if (dns == false)
            {
                AddCheck(res, "DNS", name, "DNS Server role", "Not installed", "This computer is not a DNS server. Add your DNS server (usually a domain controller) in Scan options to see zone and record changes.");
            }
            else if (dns == true)
            {
                res.Roles.Add("DNS");
                bool known;
                // Unknown when the audit channel could not be opened, Off when it exists but is
                // disabled, On otherwise.
                bool enabled = DnsAuditEnabled(session, out known);
                if (!known)
                    AddCheck(res, "DNS", name, "DNS audit log", "Unknown", "The DNS audit log was not found on " + name + ". It exists on Windows Server 2012 R2 and later.");
                else if (!enabled)
                    AddCheck(res, "DNS", name, "DNS audit log", "Off", "The DNS audit log is disabled on " + name + ", so zone and record changes are not being recorded.");
                else
                    AddCheck(res, "DNS", name, "DNS audit log", "On", "The DNS audit log is enabled.");
            }

            // File server
            bool fileAudit = rows.Any(r => r.Service == "File" && r.Origin == "Security audit");
            // HasUserShares is also three-way; null means the share list could not be read.
            bool? shares = AuditCheck.HasUserShares(comp);
            // Any File row, from the SMB logs or the Security log, makes this a file server even
            // when the share list could not be read.
            bool fileServer = shares == true || rows.Any(r => r.Service == "File");
            if (!fileServer)
            {
                // With no share information and no File rows, nothing is reported for file
                // sharing.
                if (shares == false)
                    AddCheck(res, "File", name, "File server (shared folders)", "Not installed", "This computer shares no folders (only the hidden admin shares such as C$), so it is not acting as a file server.");
            }
            else if (local)
            {
                // On the local computer the effective audit policy is read directly.
                // AuditCheck.State turns the flags into the shown state, using the two booleans
                // this code passes for each subcategory, and FlagsText turns them into words.
                int share = AuditCheck.Query(AuditCheck.FileShare);
                int detailed = AuditCheck.Query(AuditCheck.DetailedFileShare);
                int fileSystem = AuditCheck.Query(AuditCheck.FileSystem);
                AddCheck(res, "File", name, "Audit File Share", AuditCheck.State(share, true, true), "'Audit File Share' is set to " + AuditCheck.FlagsText(share) + ". It records who connects to which share (event 5140). Success and Failure are recommended.");
                AddCheck(res, "File", name, "Audit Detailed File Share", AuditCheck.State(detailed, false, true), "'Audit Detailed File Share' is set to " + AuditCheck.FlagsText(detailed) + ". It records each file checked on a share, including access denied (event 5145). Failure at least is recommended.");
                string state = AuditCheck.State(fileSystem, false, false);
                string why = "'Audit File System' is set to " + AuditCheck.FlagsText(fileSystem) + ". It records file opens and deletes (events 4663 and 4660).";
                // File System auditing that is on but produced no 4663 or 4660 rows gets an extra
                // hint, because the policy alone records nothing without a SACL on the folders.
                if (state == "On" && !rows.Any(r => r.Id == 4663 || r.Id == 4660))
                    why += " It is on, but no file events were found: each folder you want to watch also needs an auditing entry (Properties > Security > Advanced > Auditing).";
                AddCheck(res, "File", name, "Audit File System", state, why);
            }
            else if (!securityReadable)
            {
                // A remote policy cannot be read here, so the answer depends on the Security log;
                // if that log could not be read at all, the state is Unknown.
                AddCheck(res, "File", name, "File share auditing", "Unknown", "EventLens could not read the Security log on " + name + ", so it cannot tell whether file share auditing is on.");
            }
            else if (!fileAudit)
            {
                // Remotely, no file rows from the Security log in this time window is taken as
                // auditing probably off, with the auditpol command to confirm it on the server.
                AddCheck(res, "File", name, "File share auditing", "Probably off", "No share or file access events were found in the Security log of " + name + " for this time range, so file share auditing is probably turned off. EventLens can only read the exact audit policy on the PC it runs on; run 'auditpol /get /category:\"Object Access\"' on " + name + " to confirm.");
            }
            else
            {
                AddCheck(res, "File", name, "File share auditing", "On", "File share audit events were found, so auditing is on.");
            }
            // The role is added for any file server, whatever the audit state turned out to be.
            if (fileServer) res.Roles.Add("File");

            // NPS
            bool? ias = AuditCheck.ServiceInstalled(comp, "IAS");
            bool npsRows = rows.Any(r => r.Service == "NPS");
            // Not installed only when the service check says no and no NPS row was found; when the
            // service check is null and there are no rows, nothing is reported.
            if (ias == false && !npsRows)
            {
                AddCheck(res, "NPS", name, "Network Policy Server role", "Not installed", "This computer is not an NPS (RADIUS) server. Add your NPS server's name in Scan options to read its logs.");
            }
            else if (ias == true || npsRows)
            {
                res.Roles.Add("NPS");
                // Locally the NPS audit subcategory is read directly; remotely the state is
                // inferred from NPS rows in the Security log, as for file sharing.
                if (local)
                {
                    int npsFlags = AuditCheck.Query(AuditCheck.Nps);
                    AddCheck(res, "NPS", name, "Audit Network Policy Server", AuditCheck.State(npsFlags, true, true), "'Audit Network Policy Server' is set to " + AuditCheck.FlagsText(npsFlags) + ". It records every granted and denied connection (events 6272 to 6280). Success and Failure are needed.");
                }
                else if (!securityReadable)
                    AddCheck(res, "NPS", name, "Audit Network Policy Server", "Unknown", "EventLens could not read the Security log on " + name + ", so it cannot tell whether NPS auditing is on.");
                else if (!rows.Any(r => r.Service == "NPS" && r.Origin == "Security audit"))
                    AddCheck(res, "NPS", name, "Audit Network Policy Server", "Probably off", "No NPS audit events (6272 to 6280) were found in the Security log of " + name + " for this time range, so NPS auditing is probably turned off. Run 'auditpol /get /subcategory:\"Network Policy Server\"' on " + name + " to confirm.");
                else
                    AddCheck(res, "NPS", name, "Audit Network Policy Server", "On", "NPS audit events were found, so auditing is on.");
            }
            // Set only when DHCP is installed and the registry held a usable log path.
            return dhcpDir;
        }

        /// <summary>
        /// Lists the checks for one service as "item on computer: STATE" lines joined by CRLF; with
        /// onlyProblems set, only checks whose IsOff is true are kept. A null result or no matching
        /// checks gives an empty string.
        /// </summary>
        public static string CheckSummary(SvcResult res, string service, bool onlyProblems)
        {
            if (res == null) return "";
            var lines = new List<string>();
            foreach (var c in res.Checks)
            {
                if (c.Service != service) continue;
                if (onlyProblems && !c.IsOff) continue;
                lines.Add(c.Item + " on " + c.Computer + ": " + c.State.ToUpperInvariant());
            }
            return string.Join("\r\n", lines.ToArray());
        }

        // Builds the Services view from events that were already read elsewhere.
        public static SvcResult FromEvents(List<EvRow> events, string desc)
        {
            // Builds a result from events already read elsewhere, with no checks or notes; each
            // row's service is marked both found and a role.
            var res = new SvcResult { Description = desc };
            foreach (EvRow ev in events)
            {
                // Classify gets no origin here, so rows take the default origin for their log;
                // events it does not know fall back to RoleCatalog's matching role, if any.
                SvcRow row = Classify(ev, null, null);
                if (row == null)
                {
                    RoleDef role = RoleCatalog.Match(ev);
                    if (role != null) row = RoleCatalog.Generic(ev, role);
                }
                if (row == null) continue;
                res.Rows.Add(row);
                res.Found.Add(row.Service);
                res.Roles.Add(row.Service);
            }
            res.Rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            return res;
        }

        // Opens a saved DHCP audit log or NPS log file.
        public static SvcResult FromTextFile(string path, BackgroundWorker w)
        {
            // Parses one saved text log with no time window and up to 200,000 rows. A file name
            // starting with "dhcp" in any case, which includes DhcpV6SrvLog files, goes to the
            // DHCP parser; any other name is read as an NPS DTS file.
            var res = new SvcResult { Description = Path.GetFileName(path) };
            var cfg = new SvcConfig { Max = 200000 };
            string file = Path.GetFileName(path).ToLowerInvariant();
            int count = file.StartsWith("dhcp")
                ? ReadDhcpFile(path, null, cfg, res, w)
                : ReadNpsFile(path, null, cfg, res, w);
            // Rows already parsed are dropped on cancel; the caller gets null.
            if (w != null && w.CancellationPending) return null;
            if (count > 0)
            {
                string service = file.StartsWith("dhcp") ? "DHCP" : "NPS";
                res.Roles.Add(service);
                res.Found.Add(service);
            }
            // A file with no recognised lines gives an empty result with a note naming the two
            // formats read.
            if (count == 0)
                res.Notes.Add("No entries were recognised in " + Path.GetFileName(path) + ". EventLens reads DHCP audit logs (DhcpSrvLog-*.log) and NPS logs saved in DTS (XML) format.");
            res.Rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            return res;
        }

        // NPS log file names: IN<date>.log
        private static readonly Regex NpsLogName = new Regex(@"^IN\d+.*\.log$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DtsField = new Regex(@"<([A-Za-z0-9-]+) data_type=""\d+"">([^<]*)</\1>", RegexOptions.Compiled);
        /// <summary>
        /// Culture used to parse the dates in DHCP audit log lines.
        /// </summary>
        private static readonly CultureInfo DhcpCi = DhcpCulture();

        // DHCP stamps each line in the computer's regional setting (usually MM/dd/yy).
        // Culture is immutable, so take a copy before forcing the two-digit year.
        private static CultureInfo DhcpCulture()
        {
            // Changing the calendar of InvariantCulture itself is not allowed, so a writable clone
            // is changed instead; if that fails, the plain invariant culture is used.
            try
            {
                CultureInfo ci = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                // With TwoDigitYearMax at 2099, every two-digit year yy parses as 20yy.
                ci.DateTimeFormat.Calendar.TwoDigitYearMax = 2099;
                return ci;
            }
            catch { return CultureInfo.InvariantCulture; }
        }

        // NPS reason codes in plain English.
        private static readonly Dictionary<int, string> NpsReasons = new Dictionary<int, string>
        {
            { 0, "Success." },
            { 1, "NPS hit an internal error. Check the System log on the NPS server for NPS or IAS errors." },
            { 2, "Access was denied." },
            { 3, "The request was malformed: the access point, switch or VPN sent something NPS could not read." },
            { 4, "A global catalog server could not be reached to look up the user." },
            { 5, "The user's domain controller could not be reached." },
            { 6, "The server needed to check the user was unavailable." },
            { 7, "The user's domain could not be found. Check the user name format (DOMAIN\\user or user@domain)." },
            { 8, "The user account does not exist in the domain." },
            { 16, "Wrong user name or password (credentials mismatch). Ask the user to re-enter their password, and check the device is not using an old saved password." },
            { 17, "The password change failed." },
            { 18, "The device used an authentication method that NPS does not support for this request." },
            { 20, "The device tried LAN Manager authentication, which is not allowed." },
            { 21, "An NPS extension (for example an MFA extension) discarded the request." },
            { 22, "The device and NPS have no EAP method in common (for example the device offers EAP-TLS but the policy only allows PEAP). Match the EAP type in the network policy and on the device." },
            { 23, "EAP processing failed. The most common cause is the NPS server certificate: missing, expired, or not trusted by the client." },
            { 32, "Only local accounts may be used for this request." },
            { 33, "The user must change their password before they can connect." },
            { 34, "The user account is disabled." },
            { 35, "The user account has expired." },
            { 36, "The user account is locked out." },
            { 37, "Logon is not allowed at this time (account logon hours)." },
            { 38, "An account restriction blocked the logon." },
            { 48, "No network policy matched the request. Check the policy conditions (Windows groups, NAS port type, day and time) and the policy order in the NPS console." },
            { 49, "No connection request policy matched the request." },
            { 64, "Dial-in access is locked out for this account." },
            { 65, "Network access is denied for this account: the Dial-in tab in Active Directory is set to Deny, or the matching policy does not grant access." },
            { 66, "The authentication method the device used is not enabled in the matching network policy." },
            { 67, "The device (calling station ID) is not allowed for this account." },
            { 68, "The connection was outside the dial-in hours allowed by the policy." },
            { 69, "The access point or network (called station ID) is not allowed by the policy." },
            { 70, "The connection type (wireless, VPN, Ethernet) is not allowed by the policy." },
            { 258, "The certificate's revocation status could not be checked." },
            { 259, "The certificate's revocation status could not be checked because the revocation server (CRL) was offline. Make sure the NPS server can reach the CRL location." },
            { 265, "The certificate chain was issued by an authority that is not trusted. Import the root CA certificate into the trusted root store on the NPS server or the client." },
            { 269, "The device and NPS could not agree on a TLS algorithm, so the TLS handshake failed." }
        };

        // Event XML (EventData or UserData) -> { "ShareName" : "\\*\Finance", ... }
        public static Dictionary<string, string> Fields(string xml)
        {
            // Turns event XML into a case-insensitive name-to-value map. EventData is used first;
            // otherwise the first child of UserData, the element that wraps its fields. Invalid
            // XML returns the fields collected so far, which may be none.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(xml)) return d;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNode data = null;
                XmlNodeList l = doc.GetElementsByTagName("EventData");
                if (l.Count > 0) data = l[0];
                else
                {
                    l = doc.GetElementsByTagName("UserData");
                    if (l.Count > 0 && l[0].FirstChild != null) data = l[0].FirstChild;
                }
                if (data == null) return d;
                int n = 0;
                foreach (XmlNode c in data.ChildNodes)
                {
                    string name = c.Name;
                    // A Name attribute, as on EventData Data elements, wins over the element name;
                    // unnamed Data elements become Data0, Data1 and so on by position, where the
                    // position counts every child, including skipped ones.
                    if (c.Attributes != null && c.Attributes["Name"] != null) name = c.Attributes["Name"].Value;
                    if (string.IsNullOrEmpty(name) || name == "Data") name = "Data" + n;
                    n++;
                    string val = (c.InnerText ?? "").Trim();
                    // Empty values and "-", the placeholder for an empty field, are left out, so F
                    // falls through to its next key; for duplicate names the first value is kept.
                    if (val.Length == 0 || val == "-") continue;
                    if (!d.ContainsKey(name)) d[name] = val;
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Returns the first non-empty value among the keys, in the order given, or an empty
        /// string; F(d, "MacAddress", "HWAddress") uses HWAddress only when MacAddress is missing
        /// or empty.
        /// </summary>
        public static string F(Dictionary<string, string> d, params string[] keys)
        {
            foreach (string k in keys)
            {
                string v;
                if (d.TryGetValue(k, out v) && v.Length > 0) return v;
            }
            return "";
        }

        public static string Account(Dictionary<string, string> d, string userKey, string domainKey)
        {
            string user = F(d, userKey);
            string dom = F(d, domainKey);
            if (user.Length == 0) return "";
            return dom.Length > 0 ? dom + "\\" + user : user;
        }

        /// <summary>
        /// Joins only the non-empty parts, so Join("  →  ", "Finance", "") gives "Finance" with no
        /// dangling separator.
        /// </summary>
        public static string Join(string sep, params string[] parts)
        {
            return string.Join(sep, parts.Where(p => p != null && p.Length > 0).ToArray());
        }

        /// <summary>
        /// Starts a row with the fields every event shares. Origin falls back to the log name, and
        /// the event's summary becomes the default Action that the classifiers may overwrite.
        /// </summary>
        public static SvcRow NewRow(string service, EvRow ev, string origin)
        {
            var r = new SvcRow
            {
                Service = service, Time = ev.Time, Id = ev.Id, Computer = ev.Computer ?? "",
                Origin = origin ?? ev.Log, Raw = ev.Message ?? "",
                Action = ev.Summary ?? ""
            };
            // Critical and Error map to Problem, Warning to Warning, Audit Failure to Denied and
            // every other level to Info; Problem and Warning rows are tagged "problem" unless a
            // classifier changes the tag.
            r.Result = ev.Level == "Critical" || ev.Level == "Error" ? "Problem"
                     : ev.Level == "Warning" ? "Warning"
                     : ev.Level == "Audit Failure" ? "Denied" : "Info";
            if (r.Result == "Problem" || r.Result == "Warning") r.Tag = "problem";
            return r;
        }

        // Plain-English description for an event EventLens has no detailed explanation for.
        private static string GenericMeaning(SvcRow r, string what)
        {
            // Wording depends only on the row's Result as NewRow set it, and fills Meaning for
            // event IDs without their own explanation.
            if (r.Result == "Problem") return "The " + what + " logged an error. Read the message below; if it repeats, search the Event ID with the source name.";
            if (r.Result == "Warning") return "The " + what + " logged a warning. Usually worth a look if it repeats.";
            return "Information logged by the " + what + ". No action is normally needed.";
        }

        // IPC$ connections are constant background noise and carry no file information.
        private static bool IsIpcShare(string share)
        {
            // Matches share names ending in \IPC$, such as \\*\IPC$, in any case; a null name is
            // not IPC.
            return share != null && share.EndsWith("\\IPC$", StringComparison.OrdinalIgnoreCase);
        }

        // Access mask (hex, as the audit log writes it) -> whether DELETE is set.
        private static bool HasDeleteAccess(string mask)
        {
            // The mask is parsed as hex with or without 0x, so "0x10080" has bit 0x10000 set and
            // returns true; an empty or unparseable mask returns false.
            if (string.IsNullOrEmpty(mask)) return false;
            string h = mask.Trim();
            if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h.Substring(2);
            long v;
            if (!long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return false;
            return (v & 0x00010000) != 0;   // DELETE
        }

        // Access mask -> plain words.
        public static string DecodeMask(string mask)
        {
            // Lists the main rights in a hex access mask. The attribute and read-permission bits
            // are named only when no main right is present, so 0x120089 reads as just "read". A
            // mask that does not parse is returned unchanged, and one with none of the listed bits
            // gives "access " plus the mask.
            if (string.IsNullOrEmpty(mask)) return "";
            string h = mask.Trim();
            if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h.Substring(2);
            long v;
            if (!long.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return mask;
            var parts = new List<string>();
            if ((v & 0x00000001) != 0) parts.Add("read");
            if ((v & 0x00000002) != 0) parts.Add("write");
            if ((v & 0x00000004) != 0) parts.Add("append / create folder");
            if ((v & 0x00000020) != 0) parts.Add("execute / traverse");
            if ((v & 0x00000040) != 0) parts.Add("delete child");
            if ((v & 0x00010000) != 0) parts.Add("delete");
            if ((v & 0x00040000) != 0) parts.Add("change permissions");
            if ((v & 0x00080000) != 0) parts.Add("take ownership");
            if (parts.Count == 0 && (v & 0x00000080) != 0) parts.Add("read attributes");
            if (parts.Count == 0 && (v & 0x00000100) != 0) parts.Add("write attributes");
            if (parts.Count == 0 && (v & 0x00020000) != 0) parts.Add("read permissions");
            if (parts.Count == 0) return "access " + mask;
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Picks the row builder from the event's log name and source, checked in a fixed order,
        /// and returns null for events none of them handle. An origin given by the caller is kept;
        /// otherwise each branch supplies its default label.
        /// </summary>
        public static SvcRow Classify(EvRow ev, string serviceHint, string origin)
        {
            if (ev == null) return null;
            string log = ev.Log ?? "", src = ev.Source ?? "";

            // The Security log is matched first by exact name, and ClassifySecurity decides the
            // service from the event ID.
            if (log == "Security") return ClassifySecurity(ev);

            // For server events read through the DHCP server channels, the MAC filter label is
            // chosen when the log name contains "Filter" and no origin was given.
            if (log.IndexOf("Dhcp-Server", StringComparison.OrdinalIgnoreCase) >= 0 ||
                src.Equals("Microsoft-Windows-DHCP-Server", StringComparison.OrdinalIgnoreCase) ||
                src.Equals("DhcpServer", StringComparison.OrdinalIgnoreCase))
                return DhcpServerEvent(ev, origin ?? (log.IndexOf("Filter", StringComparison.OrdinalIgnoreCase) >= 0 ? "DHCP MAC filter" : "DHCP server log"));

            // The clients' own logs come after the servers', DHCP before DNS.
            if (log.IndexOf("Dhcp-Client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                src.Equals("Microsoft-Windows-Dhcp-Client", StringComparison.OrdinalIgnoreCase))
                return DhcpClientEvent(ev, origin);

            // The DNS server's classic log is matched by exact name or by its service provider;
            // the audit channel is tested next by its own name or provider.
            if (log == "DNS Server" || src.Equals("Microsoft-Windows-DNS-Server-Service", StringComparison.OrdinalIgnoreCase))
                return DnsServerEvent(ev, origin ?? "DNS Server log");

            if (log.IndexOf("DNSServer/Audit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                src.Equals("Microsoft-Windows-DNSServer", StringComparison.OrdinalIgnoreCase))
                return DnsAuditEvent(ev, origin ?? "DNS audit log");

            if (log.IndexOf("DNS-Client", StringComparison.OrdinalIgnoreCase) >= 0 ||
                src.Equals("Microsoft-Windows-DNS-Client", StringComparison.OrdinalIgnoreCase))
                return DnsClientEvent(ev, origin);

            if (log.IndexOf("SMBServer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                src.Equals("Microsoft-Windows-SMBServer", StringComparison.OrdinalIgnoreCase))
                return SmbEvent(ev, origin ?? "SMB server");

            // NPS and IAS sources count only inside the System log, as in the Channels table.
            if (log == "System" && (src.Equals("NPS", StringComparison.OrdinalIgnoreCase) || src.Equals("IAS", StringComparison.OrdinalIgnoreCase)))
                return NpsServiceEvent(ev, origin ?? "NPS service");

            // Anything else is left to the caller; FromEvents tries RoleCatalog next.
            return null;
        }

        /// <summary>
        /// Builds File and NPS rows from the Security audit IDs in SecurityIds; other IDs, IPC$
        /// share events and non-file 4663 or 4670 events return null, so ReadChannel skips them.
        /// </summary>
        private static SvcRow ClassifySecurity(EvRow ev)
        {
            var d = Fields(ev.Xml);
            // Audit Failure marks denied attempts; the share cases below switch their Action, Tag
            // and Result on it.
            bool failure = ev.Level == "Audit Failure";
            SvcRow r;
            switch (ev.Id)
            {
                case 5140:
                    // IPC$ connections carry no file information, so they are dropped before a row
                    // is built.
                    if (IsIpcShare(F(d, "ShareName"))) return null;     // constant background noise
                    r = NewRow("File", ev, "Security audit");
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    r.Address = F(d, "IpAddress");
                    r.Detail = Join("  →  ", F(d, "ShareName"), F(d, "ShareLocalPath"));
                    r.Action = failure ? "Share access denied" : "Share opened";
                    r.Tag = failure ? "denied" : "access";
                    r.Result = failure ? "Denied" : "OK";
                    r.Meaning = failure ? r.Who + " tried to connect to share " + F(d, "ShareName") + " and was refused."
                                        : r.Who + " connected to share " + F(d, "ShareName") + ". Windows logs this once per session, the first time a share is opened.";
                    return r;

                case 5145:
                    if (IsIpcShare(F(d, "ShareName"))) return null;
                    r = NewRow("File", ev, "Security audit");
                    // The mask is decoded once and used in both the denied and allowed wording,
                    // for example "Access denied (read, write)".
                    string decoded = DecodeMask(F(d, "AccessMask"));
                    string target = Join("\\", F(d, "ShareName"), F(d, "RelativeTargetName"));
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    r.Address = F(d, "IpAddress");
                    r.Detail = target;
                    if (failure)
                    {
                        r.Action = "Access denied (" + decoded + ")";
                        r.Tag = "denied"; r.Result = "Denied";
                        r.Meaning = r.Who + " asked to " + decoded + " '" + target + "' and was refused. The user is missing share or NTFS permission on that file or folder. If they should have access, check the folder's Security tab and the share permissions.";
                    }
                    else
                    {
                        // An allowed request that includes DELETE becomes a Warning with the
                        // "delete" tag, while other allowed requests are OK.
                        bool delete = HasDeleteAccess(F(d, "AccessMask"));
                        r.Action = (delete ? "Delete access on share (" : "File access (") + decoded + ")";
                        r.Tag = delete ? "delete" : "access";
                        r.Result = delete ? "Warning" : "OK";
                        r.Meaning = r.Who + " was allowed to " + decoded + " '" + target + "' on the share." +
                                    (delete ? " The delete right was requested; many programs ask for it when renaming or moving a file, so this does not always mean the file was deleted." : "");
                    }
                    return r;

                case 5142:
                case 5143:
                case 5144:
                    r = NewRow("File", ev, "Security audit");
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    r.Detail = Join("  →  ", F(d, "ShareName"), F(d, "ShareLocalPath"));
                    r.Tag = "change";
                    // 5142 is a created share, 5143 a changed one and 5144 a removed one; only
                    // removal is raised to Warning.
                    r.Action = ev.Id == 5142 ? "Share created" : ev.Id == 5143 ? "Share settings changed" : "Share removed";
                    r.Result = ev.Id == 5144 ? "Warning" : "Info";
                    r.Meaning = r.Who + " " + (ev.Id == 5142 ? "created the network share " : ev.Id == 5143 ? "changed the settings or permissions of share " : "deleted the network share ") + F(d, "ShareName") + ". Make sure this change was planned.";
                    return r;

                case 4663:
                    // Same ObjectType test as in SecurityXPath, so non-file 4663 events from other
                    // sources, such as FromEvents, are dropped too.
                    if (!F(d, "ObjectType").Equals("File", StringComparison.OrdinalIgnoreCase)) return null;
                    r = NewRow("File", ev, "Security audit");
                    string dec = DecodeMask(F(d, "AccessMask"));
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    string proc = F(d, "ProcessName");
                    r.Detail = F(d, "ObjectName") + (proc.Length > 0 ? "   (via " + Path.GetFileName(proc) + ")" : "");
                    // DELETE in the mask turns the row into a Warning; the Meaning explains that a
                    // later 4660 row confirms the deletion.
                    bool del = HasDeleteAccess(F(d, "AccessMask"));
                    r.Action = del ? "Delete access requested" : "File " + dec;
                    r.Tag = del ? "delete" : "access";
                    r.Result = del ? "Warning" : "OK";
                    r.Meaning = r.Who + " used " + dec + " on " + F(d, "ObjectName") + ". This comes from file-system auditing (a SACL on the folder)." + (del ? " The delete right was requested; the file was removed only if a 4660 'Object deleted' row follows for the same user." : "");
                    return r;

                case 4660:
                    r = NewRow("File", ev, "Security audit");
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    string proc2 = F(d, "ProcessName");
                    // 4660 has no object name, so the detail shows the handle ID and the process,
                    // to pair it with the 4663 before it.
                    r.Detail = "Handle " + F(d, "HandleId") + (proc2.Length > 0 ? "   (via " + Path.GetFileName(proc2) + ")" : "");
                    r.Action = "Object deleted";
                    r.Tag = "delete"; r.Result = "Warning";
                    r.Meaning = "Something audited was deleted. Event 4660 does not carry the file name: look at the 4663 row just before it (same user and time) for the full path.";
                    return r;

                case 4670:
                    if (!F(d, "ObjectType").Equals("File", StringComparison.OrdinalIgnoreCase)) return null;
                    r = NewRow("File", ev, "Security audit");
                    r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
                    r.Detail = F(d, "ObjectName");
                    r.Action = "Permissions changed";
                    r.Tag = "change"; r.Result = "Warning";
                    r.Meaning = r.Who + " changed the NTFS permissions on " + F(d, "ObjectName") + ". Check this was intended.";
                    return r;
            }

            // Every NPS audit ID from 6272 to 6280 goes to NpsAudit; IDs outside all the cases
            // above give no row.
            if (ev.Id >= 6272 && ev.Id <= 6280) return NpsAudit(ev, d);
            return null;
        }

        /// <summary>
        /// Builds an NPS row from an audit event's fields; the switch covers each ID in the 6272 to
        /// 6280 range that ClassifySecurity passes in.
        /// </summary>
        private static SvcRow NpsAudit(EvRow ev, Dictionary<string, string> d)
        {
            var r = NewRow("NPS", ev, "Security audit");
            // The fully qualified user name is preferred; the subject account is the fallback.
            r.Who = F(d, "FullyQualifiedSubjectUserName");
            if (r.Who.Length == 0) r.Who = Account(d, "SubjectUserName", "SubjectDomainName");
            r.Address = F(d, "CallingStationID");
            string client = F(d, "ClientName");
            string ip = F(d, "ClientIPAddress");
            r.Detail = Join("   •   ",
                Join(" ", client, ip.Length > 0 ? "(" + ip + ")" : ""),
                F(d, "NetworkPolicyName").Length > 0 ? "policy: " + F(d, "NetworkPolicyName") : "",
                F(d, "AuthenticationType"));

            // The reason code and text feed NpsMeaning for the denied and discarded cases.
            string code = F(d, "ReasonCode");
            string reasonText = F(d, "Reason");
            switch (ev.Id)
            {
                case 6272:
                    r.Action = "Access granted";
                    r.Result = "OK"; r.Tag = "granted";
                    r.Meaning = "NPS let " + r.Who + " onto the network through " + client + " using policy '" + F(d, "NetworkPolicyName") + "'.";
                    break;
                case 6273:
                    r.Action = "Access denied";
                    r.Result = "Denied"; r.Tag = "denied";
                    r.Meaning = NpsMeaning(code, reasonText);
                    break;
                case 6274:
                    r.Action = "Request discarded";
                    r.Result = "Warning"; r.Tag = "discarded";
                    r.Meaning = "NPS dropped the request without answering. " + NpsMeaning(code, reasonText);
                    break;
                case 6275:
                    r.Action = "Accounting discarded";
                    r.Result = "Warning"; r.Tag = "discarded";
                    r.Meaning = "NPS dropped an accounting message. Check the accounting (logging) settings and that the log location has free space. " + NpsMeaning(code, reasonText);
                    break;
                case 6276:
                    r.Action = "Quarantined";
                    r.Result = "Warning"; r.Tag = "denied";
                    r.Meaning = "The user was given restricted (quarantine) access by a health policy.";
                    break;
                case 6277:
                    r.Action = "Granted on probation";
                    r.Result = "Warning"; r.Tag = "granted";
                    r.Meaning = "Access was granted, but the device did not meet the health policy and is on probation.";
                    break;
                case 6278:
                    r.Action = "Full access granted";
                    r.Result = "OK"; r.Tag = "granted";
                    r.Meaning = "NPS granted full access because the device met the health policy.";
                    break;
                case 6279:
                    r.Action = "Account locked (NPS)";
                    r.Result = "Problem"; r.Tag = "locked";
                    r.Meaning = "NPS locked this account after repeated failed attempts (remote access account lockout). It unlocks after the reset time, or an admin can clear it in the registry.";
                    break;
                case 6280:
                    r.Action = "Account unlocked (NPS)";
                    r.Result = "Info"; r.Tag = "locked";
                    r.Meaning = "The NPS remote-access lockout for this account was cleared.";
                    break;
            }
            return r;
        }

        /// <summary>
        /// Explains an NPS reason code. Code "16" with no text gives the table's sentence followed
        /// by a new line and "(Reason code 16)". A code not in the table, such as 999 with text
        /// "X", gives "Reason code 999: X", and no code and no text give the fallback sentence.
        /// </summary>
        private static string NpsMeaning(string code, string reasonText)
        {
            int n;
            string known = null;
            // A non-numeric or unknown code leaves known null, so only the raw code and text are
            // shown.
            if (int.TryParse(code, out n)) NpsReasons.TryGetValue(n, out known);
            string text = code.Length > 0 ? ("Reason code " + code + (reasonText.Length > 0 ? ": " + reasonText : "")) : reasonText;
            if (known != null) return known + (text.Length > 0 ? "\r\n(" + text + ")" : "");
            return text.Length > 0 ? text : "See the message below for the reason.";
        }

        /// <summary>
        /// Explains DHCP server events. MAC filter events take their own branch; the rest are
        /// looked up by ID, with GenericMeaning for IDs not listed.
        /// </summary>
        private static SvcRow DhcpServerEvent(EvRow ev, string origin)
        {
            var r = NewRow("DHCP", ev, origin);
            var d = Fields(ev.Xml);
            if (origin == "DHCP MAC filter")
            {
                // A MAC filter block is at least a Warning; a higher Result from NewRow, such as
                // Problem, is kept.
                r.Tag = "nack"; if (r.Result == "Info") r.Result = "Warning";
                r.Action = "Blocked by MAC filter";
                r.Address = F(d, "MacAddress", "HWAddress");
                r.Meaning = "A device asked for an address but the DHCP MAC filter (allow or deny list) blocked it. If the device should get an address, add its MAC to the allow list or remove it from the deny list.";
                return r;
            }
            // Server operational log
            switch (ev.Id)
            {
                case 1020:
                    r.Tag = "pool"; r.Result = "Warning";
                    r.Meaning = "A scope is almost full. When it runs out, new devices will not get an address. Shorten the lease time, widen the scope, or clean up old leases.";
                    break;
                case 1063:
                    r.Tag = "pool"; r.Result = "Problem";
                    r.Meaning = "A scope has no addresses left. New devices on that network will not get an IP address until leases expire or the scope is enlarged.";
                    break;
                case 1046:
                    r.Tag = "problem"; r.Result = "Problem";
                    r.Meaning = "The DHCP server is not authorised in Active Directory, so it will not hand out addresses. Authorise it in the DHCP console (right-click the server > Authorize) or with Add-DhcpServerInDC.";
                    break;
                case 1056:
                    r.Tag = "problem"; r.Result = "Warning";
                    r.Meaning = "DHCP is running on a domain controller without DNS update credentials. Set credentials (IPv4 > Properties > Advanced > Credentials) so DNS records are registered securely.";
                    break;
                case 1059:
                    r.Tag = "problem"; r.Result = "Problem";
                    r.Meaning = "The DHCP server could not reach a domain controller to check whether it is authorised. Check network and DNS connectivity to the domain controllers.";
                    break;
                default:
                    r.Meaning = GenericMeaning(r, "DHCP server");
                    break;
            }
            return r;
        }

        /// <summary>
        /// Explains the client-side DHCP IDs 1001 to 1003; any other ID keeps NewRow's result with
        /// generic wording.
        /// </summary>
        private static SvcRow DhcpClientEvent(EvRow ev, string origin)
        {
            var r = NewRow("DHCP", ev, origin);
            switch (ev.Id)
            {
                case 1001:
                    r.Tag = "problem";
                    r.Meaning = "This computer did not get an address from a DHCP server. It may fall back to a 169.254.x.x address and lose network access. Check the cable or Wi-Fi, and that the DHCP server or relay is reachable.";
                    break;
                case 1002:
                    r.Tag = "nack";
                    r.Meaning = "The DHCP server refused this computer's lease (NACK), usually after it moved to a different network. Windows will ask for a new address automatically.";
                    break;
                case 1003:
                    r.Tag = "problem";
                    r.Meaning = "This computer could not renew its address with the DHCP server. It keeps the current address until the lease runs out, then may lose network access.";
                    break;
                default:
                    r.Meaning = GenericMeaning(r, "DHCP client");
                    break;
            }
            return r;
        }

        /// <summary>
        /// Explains DNS server events. The zone tag is set first, for zone transfer messages and
        /// for 6527, and the ID cases below may replace it.
        /// </summary>
        private static SvcRow DnsServerEvent(EvRow ev, string origin)
        {
            var r = NewRow("DNS", ev, origin);
            string msg = ev.Message ?? "";
            // The message test is case-insensitive, so any event mentioning a zone transfer is
            // tagged "zone" unless its ID case sets another tag.
            if (msg.IndexOf("zone transfer", StringComparison.OrdinalIgnoreCase) >= 0 || ev.Id == 6527) r.Tag = "zone";
            switch (ev.Id)
            {
                case 404: case 407: case 408:
                    r.Tag = "problem"; r.Meaning = "The DNS server could not open its network socket (port 53). Another program may be using the port, or the IP address in the DNS server's interface settings no longer exists."; break;
                case 4000:
                    r.Tag = "problem"; r.Meaning = "The DNS server could not open Active Directory, so AD-integrated zones will not load. Check that AD services are running and healthy (dcdiag)."; break;
                case 4007:
                    r.Tag = "problem"; r.Meaning = "The DNS server could not open a zone stored in Active Directory. Check AD replication and the zone's partition."; break;
                case 4013:
                    r.Tag = "problem"; r.Meaning = "The DNS server is waiting for Active Directory to finish its first replication. Normal right after a restart; if it lasts, check AD replication (repadmin /replsummary)."; break;
                case 4015:
                    r.Tag = "problem"; r.Meaning = "The DNS server hit a critical error reading Active Directory. Check AD health and replication."; break;
                case 4016:
                    r.Tag = "problem"; r.Meaning = "An LDAP call to Active Directory timed out. Usually a busy or unhealthy domain controller."; break;
                case 5504:
                    r.Meaning = "The DNS server received a malformed DNS packet and dropped it. Occasional ones are harmless; many from one address may be a misbehaving device or a scan."; break;
                case 6527:
                    r.Tag = "zone"; r.Result = "Problem"; r.Meaning = "A secondary zone expired because it could not be transferred from the primary server. Check the primary is reachable and allows zone transfers to this server."; break;
                case 6702:
                    r.Tag = "problem"; r.Meaning = "The DNS server failed to register its own records. Check this server's DNS client settings and that it can write to the zone."; break;
                case 7062:
                    r.Tag = "problem"; r.Meaning = "The DNS server sent a query to itself. This usually means a wrong delegation or forwarder pointing back at this server."; break;
                default:
                    r.Meaning = GenericMeaning(r, "DNS server");
                    break;
            }
            return r;
        }

        // DNS audit events (Microsoft-Windows-DNSServer/Audit)
        private static readonly Dictionary<string, string> RrTypes = new Dictionary<string, string>
        {
            { "1", "A" }, { "2", "NS" }, { "5", "CNAME" }, { "6", "SOA" }, { "12", "PTR" },
            { "15", "MX" }, { "16", "TXT" }, { "28", "AAAA" }, { "33", "SRV" }
        };

        /// <summary>
        /// Explains DNS audit events: the node and zone go in Who, and the record type and data in
        /// Address. Every row starts tagged "change"; the delete IDs switch to "delete" and
        /// Warning.
        /// </summary>
        private static SvcRow DnsAuditEvent(EvRow ev, string origin)
        {
            var r = NewRow("DNS", ev, origin);
            var d = Fields(ev.Xml);
            string zone = F(d, "Zone", "ZoneName");
            string node = F(d, "NAME", "Name", "NodeName");
            string type = F(d, "Type", "RecordType");
            string data = F(d, "RDATA", "Data");
            string rt;
            // Numeric record types are turned into names, so 28 becomes AAAA; a value not in the
            // table, or already a name, is kept as it is.
            if (RrTypes.TryGetValue(type, out rt)) type = rt;
            r.Who = Join("  in  ", node, zone);
            // Record data longer than 60 characters is cut to its first 60 followed by "...".
            r.Address = Join(" ", type, data.Length > 60 ? data.Substring(0, 60) + "..." : data);
            r.Tag = "change";
            switch (ev.Id)
            {
                case 513: r.Action = "Zone deleted"; r.Result = "Warning"; r.Tag = "delete"; r.Meaning = "The DNS zone " + zone + " was deleted."; break;
                case 514: r.Action = "Zone updated"; r.Meaning = "Settings of the DNS zone " + zone + " were changed."; break;
                case 515: r.Action = "Record created"; r.Meaning = "A " + type + " record for " + node + " was added (by an administrator or tool)."; break;
                case 516: r.Action = "Record deleted"; r.Result = "Warning"; r.Tag = "delete"; r.Meaning = "A " + type + " record for " + node + " was deleted (by an administrator or tool)."; break;
                case 517: r.Action = "Record set deleted"; r.Result = "Warning"; r.Tag = "delete"; r.Meaning = "All " + type + " records for " + node + " were deleted."; break;
                case 518: r.Action = "Node deleted"; r.Result = "Warning"; r.Tag = "delete"; r.Meaning = "The name " + node + " and all its records were deleted."; break;
                case 519: r.Action = "Record added (dynamic update)"; r.Meaning = "A device registered its own " + type + " record for " + node + " through dynamic update. Normal."; break;
                case 520: r.Action = "Record removed (dynamic update)"; r.Meaning = "A device removed its " + type + " record for " + node + " through dynamic update. Normal."; break;
                case 521: r.Action = "Record scavenged"; r.Meaning = "Scavenging removed the stale " + type + " record for " + node + " because it had not been refreshed."; break;
                case 536: r.Action = "Cache cleared"; r.Meaning = "The DNS server cache was cleared."; break;
                case 541: r.Action = "Server setting changed"; r.Result = "Warning"; r.Meaning = "A DNS server setting was changed. Check this was planned."; break;
                default: r.Meaning = "DNS configuration change recorded by the DNS audit log."; break;
            }
            return r;
        }

        // DNS Client (Event Viewer > Applications and Services Logs > Microsoft > Windows > DNS-Client)
        private static SvcRow DnsClientEvent(EvRow ev, string origin)
        {
            var r = NewRow("DNS", ev, origin);
            var d = Fields(ev.Xml);
            // QueryName is the looked-up name; when empty, the 1014 wording says "a name" instead.
            r.Who = F(d, "QueryName");
            switch (ev.Id)
            {
                case 1014:
                    r.Tag = "lookup"; r.Result = "Warning";
                    r.Action = "Name lookup timed out";
                    r.Meaning = "This computer asked its DNS servers for " + (r.Who.Length > 0 ? r.Who : "a name") + " and got no answer in time. A few are normal; many in a row mean the DNS server is unreachable or overloaded. Check the DNS servers in the network settings (ipconfig /all).";
                    break;
                default:
                    r.Meaning = GenericMeaning(r, "DNS client");
                    break;
            }
            return r;
        }

        // SMB server log: the file server side of file-share access
        private static SvcRow SmbEvent(EvRow ev, string origin)
        {
            var r = NewRow("File", ev, origin);
            var d = Fields(ev.Xml);
            string user = F(d, "UserName");
            string dom = F(d, "DomainName");
            r.Who = dom.Length > 0 && user.Length > 0 ? dom + "\\" + user : user;
            r.Address = F(d, "ClientName", "ClientAddress");
            r.Detail = Join("\\", F(d, "ShareName"), F(d, "FileName", "PathName"));
            switch (ev.Id)
            {
                case 551:
                    r.Tag = "denied"; r.Result = "Denied";
                    r.Action = "SMB sign-in failed";
                    r.Meaning = "A client failed to sign in to the file server (wrong password, untrusted domain, or a disabled account).";
                    break;
                case 1006: case 1007:
                    r.Tag = "denied"; r.Result = "Denied";
                    r.Action = "Share denied access";
                    r.Meaning = "The share's permissions refused the client. Check the share permissions (not only NTFS).";
                    break;
                case 1009:
                    r.Tag = "denied"; r.Result = "Denied";
                    r.Action = "Anonymous access refused";
                    r.Meaning = "A client tried to connect without signing in and the server refused it. Usually an old device or a misconfigured app.";
                    break;
                case 3000:
                    r.Tag = "problem"; r.Result = "Warning";
                    r.Action = "SMB1 access attempt";
                    r.Meaning = "A client tried to use the old, insecure SMB1 protocol. Find the device in the Address column and update or replace it.";
                    break;
                default:
                    r.Meaning = GenericMeaning(r, "file server (SMB)");
                    break;
            }
            return r;
        }

        // NPS service own log (System log, source NPS)
        private static SvcRow NpsServiceEvent(EvRow ev, string origin)
        {
            // Explains NPS service events from the System log, where 13 and 18 point at RADIUS
            // client setup.
            var r = NewRow("NPS", ev, origin);
            switch (ev.Id)
            {
                case 13:
                    r.Tag = "discarded"; r.Result = "Warning";
                    r.Action = "Unknown RADIUS client";
                    r.Meaning = "A device that is not configured as a RADIUS client sent a request. Add it under NPS > RADIUS Clients, or check its IP address has not changed.";
                    break;
                case 18:
                    r.Tag = "discarded"; r.Result = "Warning";
                    r.Action = "Shared secret mismatch";
                    r.Meaning = "A RADIUS client sent a request with an invalid Message-Authenticator. The shared secret on the access point or switch does not match the one in NPS.";
                    break;
                default:
                    r.Meaning = GenericMeaning(r, "NPS service");
                    break;
            }
            return r;
        }

        /// <summary>
        /// Reads every DHCPv4 and DHCPv6 audit file in a folder into res. A missing folder adds
        /// nothing; errors on single files become notes and the rest are still read.
        /// </summary>
        static void ReadDhcpFolder(string dir, string comp, SvcConfig cfg, SvcResult res, BackgroundWorker w)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                // v4 and v6 file names are listed separately and concatenated, and each file is
                // read with its own Max limit.
                var files = Directory.GetFiles(dir, "DhcpSrvLog-*.log").Concat(Directory.GetFiles(dir, "DhcpV6SrvLog-*.log")).ToList();
                // Any audit file marks DHCP as found, even when none of its lines fall in the
                // window.
                if (files.Count > 0) res.Found.Add("DHCP");
                foreach (string f in files)
                {
                    if (w != null && w.CancellationPending) return;
                    // The file name only has the day of the week; the timestamp is in the line itself.
                    try { if (cfg.Start != null && File.GetLastWriteTime(f) < cfg.Start.Value) continue; } catch { }
                    // Files whose last write time is before the window start were skipped above,
                    // because their lines cannot be newer than that write.
                    try { ReadDhcpFile(f, comp, cfg, res, w); }
                    catch (Exception ex) { res.Notes.Add(Path.GetFileName(f) + ": " + ex.Message); }
                }
            }
            catch (UnauthorizedAccessException) { res.Notes.Add((comp ?? "this PC") + ": no access to the DHCP audit log folder (" + dir + ")."); }
            catch (IOException ex) { if (comp != null) res.Notes.Add(comp + ": could not open " + dir + " (" + ex.Message + "). Remote log files need the admin$ share and an account that is an administrator there."); }
            catch { }
        }

        /// <summary>
        /// Yields a file's lines lazily. The share mode allows a file that another process still
        /// has open for writing or deleting to be read. The reader detects a byte order mark, and
        /// enc, or the reader's default when enc is null, applies otherwise. The file stays open
        /// until enumeration ends or is abandoned.
        /// </summary>
        private static IEnumerable<string> ReadLinesShared(string path, Encoding enc)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = enc == null ? new StreamReader(fs, true) : new StreamReader(fs, enc, true))
            {
                string line;
                while ((line = sr.ReadLine()) != null) yield return line;
            }
        }

        /// <summary>
        /// Parses one DHCP audit file into rows and returns how many it kept. Lines must start with
        /// a digit, be at least 10 characters, have six or more comma fields, an integer ID, and a
        /// date and time in one of the accepted formats inside the window; header and other lines
        /// are skipped.
        /// </summary>
        private static int ReadDhcpFile(string path, string comp, SvcConfig cfg, SvcResult res, BackgroundWorker w)
        {
            bool v6 = Path.GetFileName(path).StartsWith("DhcpV6", StringComparison.OrdinalIgnoreCase);
            var kept = new Queue<SvcRow>();
            int count = 0;
            // Encoding.Default is the system's default code page on .NET Framework, used for these
            // logs unless the file has a byte order mark.
            foreach (string line in ReadLinesShared(path, Encoding.Default))
            {
                // Cancellation is checked every 5000 lines; breaking out still adds the rows kept
                // so far.
                if (++count % 5000 == 0 && w != null && w.CancellationPending) break;
                if (line.Length < 10 || !char.IsDigit(line[0])) continue;
                var f = line.Split(',');
                if (f.Length < 6) continue;
                int id;
                if (!int.TryParse(f[0].Trim(), out id)) continue;
                DateTime t;
                // Date and time are separate fields, joined as "MM/dd/yy HH:mm:ss"; one-digit
                // month and day, and four-digit years, are accepted too.
                if (!DateTime.TryParseExact(f[1].Trim() + " " + f[2].Trim(), new[] { "MM/dd/yy HH:mm:ss", "M/d/yy HH:mm:ss", "MM/dd/yyyy HH:mm:ss" },
                        DhcpCi, DateTimeStyles.None, out t)) continue;
                if (cfg.Start != null && t < cfg.Start.Value) continue;
                if (cfg.End != null && t > cfg.End.Value) continue;

                var r = DhcpAuditRow(id, t, f, v6, comp, line);
                kept.Enqueue(r);
                // The queue keeps the last Max matching lines in file order; with Max 1000 and
                // 1500 matches, the first 500 are dropped.
                if (kept.Count > cfg.Max) kept.Dequeue();
            }
            res.Rows.AddRange(kept);
            return kept.Count;
        }

        // DHCP audit log columns: ID, Date, Time, Description, IP Address, Host Name, MAC Address, UserName
        private static SvcRow DhcpAuditRow(int id, DateTime t, string[] f, bool v6, string comp, string line)
        {
            // Builds a row from the fields of a DHCP audit line; Computer falls back to this
            // computer's name when comp is null.
            var r = new SvcRow { Service = "DHCP", Time = t, Id = id, Computer = comp ?? Environment.MachineName,
                Origin = "DHCP audit log", Raw = line };
            string desc = f.Length > 3 ? f[3].Trim() : "";
            string ip = f.Length > 4 ? f[4].Trim() : "";
            string host = f.Length > 5 ? f[5].Trim() : "";
            // DHCPv6 lines are not read for MAC or user, so those stay empty for v6 files.
            string mac = !v6 && f.Length > 6 ? f[6].Trim() : "";
            string user = !v6 && f.Length > 7 ? f[7].Trim() : "";
            // A bare 12-digit hex MAC is written in dashed upper case, so A45E60C21190 becomes
            // A4-5E-60-C2-11-90; other forms are kept as written.
            if (mac.Length == 12 && Regex.IsMatch(mac, @"^[0-9A-Fa-f]{12}$"))
                mac = string.Join("-", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)).ToArray()).ToUpperInvariant();

            r.Who = host;
            r.Address = ip;
            r.Detail = Join("   •   ", mac, user);
            r.Action = desc;
            r.Result = "Info";
            // Sentences name the host, then the MAC, then "A device", whichever is first
            // available.
            string who = host.Length > 0 ? host : (mac.Length > 0 ? mac : "A device");

            // Known IDs set Action, Result, Tag and Meaning; Result starts as Info and Action as
            // the line's description, so unlisted IDs keep those.
            switch (id)
            {
                case 0: r.Action = "Audit log started"; r.Meaning = "The DHCP server started a new audit log."; break;
                case 1: r.Action = "Audit log stopped"; r.Meaning = "The DHCP audit log was stopped."; break;
                case 2: r.Action = "Audit log paused (low disk)"; r.Result = "Warning"; r.Tag = "problem";
                    r.Meaning = "The DHCP audit log was paused because the disk is low on space. Free some space on the system drive."; break;
                case 10: r.Action = "New lease"; r.Result = "OK"; r.Tag = "lease"; r.Meaning = who + " was given the address " + ip + "."; break;
                case 11: r.Action = "Lease renewed"; r.Result = "OK"; r.Tag = "lease"; r.Meaning = who + " renewed its address " + ip + "."; break;
                case 12: r.Action = "Lease released"; r.Tag = "lease"; r.Meaning = who + " gave back the address " + ip + "."; break;
                case 13: r.Action = "Address conflict"; r.Result = "Problem"; r.Tag = "pool";
                    r.Meaning = "Before handing out " + ip + ", the server found it already in use on the network. Look for a device with a static IP inside the scope, then add an exclusion or a reservation."; break;
                case 14: r.Action = "Scope exhausted"; r.Result = "Problem"; r.Tag = "pool";
                    r.Meaning = "A device asked for an address but the scope had none left. Shorten the lease time, widen the scope, or clean up old leases."; break;
                case 15: r.Action = "Lease denied (NACK)"; r.Result = "Warning"; r.Tag = "nack";
                    r.Meaning = "The server refused " + who + "'s request, usually because the device moved to a different network or asked for an address that is no longer valid. A few are normal; many from one device point to a wrong scope or a relay-agent problem."; break;
                case 16: r.Action = "Lease deleted"; r.Meaning = "The lease for " + ip + " was deleted."; break;
                case 17: r.Action = "Lease expired"; r.Meaning = "The lease for " + ip + " expired without being renewed."; break;
                case 18: r.Action = "Lease expired and deleted"; r.Meaning = "The expired lease for " + ip + " was removed."; break;
                case 20: r.Action = "BOOTP address given"; r.Result = "OK"; r.Tag = "lease"; r.Meaning = "A BOOTP device was given " + ip + "."; break;
                case 24: r.Action = "Database cleanup started"; r.Meaning = "Routine clean-up of expired leases started."; break;
                case 25: r.Action = "Database cleanup statistics"; r.Meaning = "Routine clean-up of expired leases finished."; break;
                case 30: r.Action = "DNS update requested"; r.Meaning = "The server asked DNS to register " + who + "."; break;
                case 31: case 35: r.Action = "DNS update failed"; r.Result = "Warning"; r.Tag = "problem";
                    r.Meaning = "The server could not register " + who + " in DNS. Check the DHCP server's DNS credentials (IPv4 > Properties > Advanced > Credentials) and that the zone accepts updates from it."; break;
                case 32: r.Action = "DNS update successful"; r.Meaning = who + " was registered in DNS."; break;
                case 33: r.Action = "Packet dropped (NAP policy)"; r.Result = "Warning"; r.Meaning = "A request was dropped because of a network access protection policy."; break;
                case 34: r.Action = "DNS update queue full"; r.Result = "Warning"; r.Tag = "problem";
                    r.Meaning = "DNS registration requests are queuing up faster than DNS can take them. Check the DNS server is healthy and reachable."; break;
                case 36: r.Action = "Packet ignored (failover)"; r.Meaning = "The request was left for the failover partner server to answer. Normal with DHCP failover."; break;
                case 51: case 55: r.Action = "Server authorised"; r.Result = "OK"; r.Meaning = "The DHCP server confirmed it is authorised in Active Directory."; break;
                case 54: case 56: r.Action = "Server NOT authorised"; r.Result = "Problem"; r.Tag = "problem";
                    r.Meaning = "The DHCP server is not authorised in Active Directory and will not hand out addresses. Authorise it in the DHCP console or with Add-DhcpServerInDC."; break;
                case 61: case 62: r.Action = "Other DHCP server found"; r.Result = "Warning"; r.Tag = "problem";
                    r.Meaning = "Another DHCP server answered on this network. If it is not one of yours (for example a home router or a test VM), it can hand out wrong addresses."; break;
                // An ID not listed keeps the file's description as its Action, or "DHCP log entry"
                // plus the ID when the description is empty.
                default:
                    if (desc.Length == 0) r.Action = "DHCP log entry " + id;
                    r.Meaning = "Logged by the DHCP server: " + (desc.Length > 0 ? desc : ("event " + id)) + ".";
                    break;
            }
            return r;
        }

        /// <summary>
        /// Reads the NPS log files in a folder, adding rows and marking NPS found for each file
        /// that gave rows; errors are handled as in ReadDhcpFolder.
        /// </summary>
        private static void ReadNpsFolder(string dir, string comp, SvcConfig cfg, SvcResult res, BackgroundWorker w)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, "IN*.log"))
                {
                    // The wildcard search can return names such as INFO.log; the regex keeps only
                    // IN followed by at least one digit and ending in .log.
                    if (!NpsLogName.IsMatch(Path.GetFileName(f))) continue;
                    if (w != null && w.CancellationPending) return;
                    // The file name only has the date of the first record; the timestamp is in the file.
                    try { if (cfg.Start != null && File.GetLastWriteTime(f) < cfg.Start.Value) continue; } catch { }
                    try { if (ReadNpsFile(f, comp, cfg, res, w) > 0) res.Found.Add("NPS"); }
                    catch (Exception ex) { res.Notes.Add(Path.GetFileName(f) + ": " + ex.Message); }
                }
            }
            catch (UnauthorizedAccessException) { res.Notes.Add((comp ?? "this PC") + ": no access to the NPS log file folder (" + dir + ")."); }
            catch (IOException ex) { if (comp != null) res.Notes.Add(comp + ": could not open " + dir + " (" + ex.Message + "). Remote log files need the admin$ share and an account that is an administrator there."); }
            catch { }
        }

        // NPS writes DTS XML records (format 3) like this:
        // <Event><Timestamp data_type="4">08/13/2018 09:26:50.747</Timestamp><21 data_type="1">HOST1</21>...</Event>
        static int ReadNpsFile(string path, string comp, SvcConfig cfg, SvcResult res, BackgroundWorker w)
        {
            // Parses one NPS log in DTS XML format, keeping Access-Accept and Access-Reject
            // records inside the window. Each record must be a single line containing <Event>;
            // lines without it are skipped, and non-blank ones are remembered so a file in another
            // format gets a note.
            var kept = new Queue<SvcRow>();
            bool otherText = false;
            int count = 0;
            foreach (string line in ReadLinesShared(path, null))
            {
                if (++count % 5000 == 0 && w != null && w.CancellationPending) break;
                if (line.IndexOf("<Event>", StringComparison.Ordinal) < 0)
                {
                    if (line.Trim().Length > 0) otherText = true;
                    continue;
                }
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Field values are HTML-decoded, so entities such as &amp; become plain
                // characters; when a tag repeats on a line, its first value is kept.
                foreach (Match m in DtsField.Matches(line))
                    if (!d.ContainsKey(m.Groups[1].Value))
                        d[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();

                string pt = F(d, "Packet-Type");
                // RADIUS Packet-Type 2 is Access-Accept and 3 is Access-Reject; accounting and
                // other packets are skipped.
                if (pt != "2" && pt != "3") continue;     // Access-Accept / Access-Reject only
                string ts = F(d, "Timestamp");
                DateTime t;
                // The exact US-style formats are tried first; if they all fail, a general parse
                // with the current culture is the last chance before the record is dropped.
                if (!DateTime.TryParseExact(ts, new[] { "MM/dd/yyyy HH:mm:ss.fff", "MM/dd/yyyy HH:mm:ss", "M/d/yyyy HH:mm:ss.fff", "M/d/yyyy HH:mm:ss" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out t) && !DateTime.TryParse(ts, out t)) continue;
                if (cfg.Start != null && t < cfg.Start.Value) continue;
                if (cfg.End != null && t > cfg.End.Value) continue;

                var r = new SvcRow { Service = "NPS", Time = t, Id = 0, Computer = F(d, "Computer-Name"),
                    Origin = "NPS log file", Raw = line };
                // A record without Computer-Name is attributed to the target, or to this computer
                // when reading locally or from a saved file.
                if (r.Computer.Length == 0) r.Computer = comp ?? Environment.MachineName;
                // The first non-empty user field in this order wins; the plain User-Name is the
                // last fallback.
                r.Who = F(d, "Fully-Qualifed-User-Name", "Fully-Qualified-User-Name", "SAM-Account-Name", "User-Name");
                r.Address = F(d, "Calling-Station-Id");
                string client = F(d, "Client-Friendly-Name");
                string clientIp = F(d, "Client-IP-Address");
                string policy = F(d, "NP-Policy-Name");
                r.Detail = Join("   •   ",
                    Join(" ", client, clientIp.Length > 0 ? "(" + clientIp + ")" : ""),
                    policy.Length > 0 ? "policy: " + policy : "");
                string code = F(d, "Reason-Code");
                if (pt == "2")
                {
                    r.Action = "Access granted"; r.Result = "OK"; r.Tag = "granted";
                    r.Meaning = "NPS let " + r.Who + " onto the network through " + client + (policy.Length > 0 ? " using policy '" + policy + "'" : "") + ".";
                }
                else
                {
                    r.Action = "Access denied"; r.Result = "Denied"; r.Tag = "denied";
                    r.Meaning = NpsMeaning(code, "");
                }
                kept.Enqueue(r);
                // As in ReadDhcpFile, the queue keeps the last Max records in file order.
                if (kept.Count > cfg.Max) kept.Dequeue();
            }
            // Nothing kept and non-XML text found means the file is in another accounting format,
            // so it gets a note; a file with XML records outside the window gets none.
            if (kept.Count == 0 && otherText)
                res.Notes.Add(Path.GetFileName(path) + ": NPS log file is not in DTS (XML) format, so it was skipped. Switch NPS accounting to 'DTS Compliant' to read it here.");
            res.Rows.AddRange(kept);
            return kept.Count;
        }

        // ---------------------------------------------------------------- demo

        public static SvcResult Demo()
        {
            // Builds a fixed sample result, without reading any log, so the Services screen can be
            // shown with rows of every kind, and the same checks every time.
            var res = new SvcResult { Description = "DEMO DATA" };
            // A fixed seed makes the random picks the same on every run; only the times shift,
            // because they count back from now.
            var rnd = new Random(7);
            DateTime now = DateTime.Now;
            string[] dev = { "LAPTOP-ANNA", "PC-RECEPTION", "PRINTER-2F", "PHONE-RAJ", "LAPTOP-MIKE", "TABLET-07" };
            string[] mac = { "3C-52-82-1A-77-01", "00-15-5D-01-22-0B", "A4-5E-60-C2-11-90", "F0-18-98-3B-4C-2A", "8C-85-90-12-AB-CD", "DC-A6-32-55-10-02" };
            // Each time is mins minutes ago plus up to 29 more, so rows spaced by k keep a rough
            // order with some jitter.
            Func<int, DateTime> at = mins => now.AddMinutes(-mins - rnd.Next(0, 30));

            // DHCP audit log
            for (int k = 0; k < 40; k++)
            {
                int i = rnd.Next(dev.Length);
                // k 5 gives a NACK (15), k 3 an address conflict (13), multiples of 3 a new lease
                // (10), and the rest renewals (11).
                int id = k % 13 == 5 ? 15 : k % 17 == 3 ? 13 : k % 3 == 0 ? 10 : 11;
                string ip = "192.168.10." + (20 + i * 7);
                // The MAC is passed without dashes so DhcpAuditRow's own formatting puts them
                // back; the empty date and time fields are not read by DhcpAuditRow.
                var f = new[] { id.ToString(), "", "", id == 15 ? "NACK" : id == 13 ? "In use" : id == 10 ? "Assign" : "Renew", ip, dev[i] + ".corp.local", mac[i].Replace("-", ""), "" };
                res.Rows.Add(DhcpAuditRow(id, at(k * 40), f, false, "DC01", string.Join(",", f)));
            }
            res.Rows.Add(DhcpAuditRow(14, at(300), new[] { "14", "", "", "Scope Full", "", "", "", "" }, false, "DC01", "14,,,Scope Full"));
            res.Rows.Add(DhcpAuditRow(31, at(500), new[] { "31", "", "", "DNS Update Failed", "192.168.10.41", "PRINTER-2F.corp.local", "A45E60C21190", "" }, false, "DC01", "31,,,DNS Update Failed"));

            // File share audit
            string[] user = { @"CORP\anna", @"CORP\mike", @"CORP\raj", @"CORP\finance.svc", @"CORP\guest" };
            string[] share = { @"Finance\Budget 2027.xlsx", @"HR\Contracts\offer-letter.docx", @"Projects\plan.pptx", @"Finance\Payroll\nov.csv", @"Public\menu.pdf" };
            for (int k = 0; k < 30; k++)
            {
                int u = rnd.Next(user.Length), s2 = rnd.Next(share.Length);
                // The fifth user trying either of the first two shares is refused, as is every k
                // with k % 9 == 4; delete rows come from k % 7 == 2 among the rest.
                bool denied = (u == 4 && s2 < 2) || (k % 9 == 4);
                bool delete = !denied && k % 7 == 2;
                var r = new SvcRow { Service = "File", Time = at(k * 55), Id = 5145, Computer = "FS01",
                    Origin = "Security audit", Who = user[u], Address = "192.168.10." + (30 + u),
                    Detail = @"\\*\Shared\" + share[s2] };
                string what = delete ? "delete" : (k % 2 == 0 ? "read" : "read, write");
                r.Action = denied ? "Access denied (" + what + ")" : (delete ? "Delete on share (delete)" : "File access (" + what + ")");
                r.Result = denied ? "Denied" : (delete ? "Warning" : "OK");
                r.Tag = denied ? "denied" : (delete ? "delete" : "access");
                r.Meaning = denied ? r.Who + " asked to " + what + " '" + r.Detail + "' and was refused. The user is missing share or NTFS permission." : r.Who + " was allowed to " + what + " '" + r.Detail + "'.";
                r.Raw = "(demo event)";
                res.Rows.Add(r);
            }
            var ch = new SvcRow { Service = "File", Time = at(700), Id = 5143, Computer = "FS01",
                Origin = "Security audit", Who = @"CORP\admin.it", Detail = @"Finance  →  D:\Shares\Finance",
                Action = "Share settings changed", Tag = "change",
                Meaning = @"CORP\admin.it changed the settings or permissions of share Finance. Make sure this change was planned." };
            ch.Raw = "(demo event)";
            res.Rows.Add(ch);

            // DNS Server log and DNS zone changes
            string[] dnsNames = { "laptop-anna", "pc-reception", "printer-2f", "intranet", "_ldap._tcp" };
            for (int k = 0; k < 18; k++)
            {
                int i = rnd.Next(dnsNames.Length);
                // k 1 gives a deleted record (516), k 0 or 5 a scavenged one (521), other values a
                // dynamic update (519).
                var r = new SvcRow { Service = "DNS", Time = at(k * 70), Computer = "DC01",
                    Origin = "DNS audit log", Raw = "(demo event)",
                    Id = k % 6 == 1 ? 516 : k % 5 == 0 ? 521 : 519 };
                r.Tag = (r.Id == 516) ? "delete" : "change";
                r.Who = dnsNames[i] + "  in  corp.local";
                r.Address = "A 192.168.10." + (20 + i * 7);
                r.Action = r.Id == 516 ? "Record deleted" : r.Id == 521 ? "Record scavenged" : "Record added (dynamic update)";
                r.Result = r.Id == 516 ? "Warning" : "Info";
                r.Meaning = r.Id == 516 ? "A record for " + dnsNames[i] + " was deleted (by an administrator or tool)." : r.Id == 521 ? "Scavenging removed the stale record for " + dnsNames[i] + "." : "A device registered its own record for " + dnsNames[i] + " through dynamic update. Normal.";
                res.Rows.Add(r);
            }
            var dz = new SvcRow { Service = "DNS", Time = at(900), Computer = "DC01", Origin = "DNS Server log",
                Id = 4013, Result = "Warning", Tag = "problem", Action = "The DNS server is waiting for Active Directory Domain Services (AD DS) to signal that the initial synchronization of the directory has been completed.",
                Meaning = "The DNS server is waiting for Active Directory to finish its first replication. Normal right after a restart; if it lasts, check AD replication.", Raw = "(demo event)" };
            res.Rows.Add(dz);

            // NPS (RADIUS) authentication accounting
            string[] npsUsers = { @"CORP\anna", @"CORP\mike", @"CORP\raj", @"CORP\olduser", @"host/LAPTOP-MIKE.corp.local" };
            for (int k = 0; k < 26; k++)
            {
                int i = rnd.Next(npsUsers.Length);
                // The fourth user always fails with code 16; other users fail on k % 8 == 3, with
                // code 48 when k % 16 == 3 and 65 otherwise.
                bool fail = (i == 3) || (k % 8 == 3);
                string reason = i == 3 ? "16" : (k % 16 == 3 ? "48" : "65");
                var r = new SvcRow { Service = "NPS", Time = at(k * 45), Computer = "NPS01", Origin = "Security audit",
                    Raw = "(demo event)", Id = fail ? 6273 : 6272,
                    Who = npsUsers[i], Address = mac[rnd.Next(mac.Length)],
                    Detail = "AP-Floor" + (1 + i % 3) + " (192.168.1." + (11 + i % 3) + ")   •   policy: Corp Wi-Fi   •   PEAP",
                    Action = fail ? "Access denied" : "Access granted",
                    Result = fail ? "Denied" : "OK", Tag = fail ? "denied" : "granted",
                    Meaning = fail ? NpsMeaning(reason, "") : "NPS let " + npsUsers[i] + " onto the network using policy 'Corp Wi-Fi'." };
                res.Rows.Add(r);
            }
            var rad = new SvcRow { Service = "NPS", Time = at(200), Computer = "NPS01", Origin = "NPS service",
                Id = 18, Raw = "(demo event)", Action = "Shared secret mismatch", Result = "Warning", Tag = "discarded",
                Address = "192.168.1.40",
                Meaning = "A RADIUS client sent a request with an invalid Message-Authenticator. The shared secret on the access point or switch does not match the one in NPS." };
            res.Rows.Add(rad);

            // Active Directory Domain Services
            string[] users = { "anna", "mike", "raj", "olduser" };
            for (int i = 0; i < 12; i++)
            {
                var r = new SvcRow { Service = "ADDS", Time = at(i * 80), Computer = "DC01", Raw = "(demo event)" };
                int u = rnd.Next(users.Length);
                // i cycles through lockout, bad password, admin group addition and a replication
                // error, so each kind appears three times in the 12 rows.
                if (i % 4 == 0) { r.Origin = "Security"; r.Id = 4740; r.Who = users[u]; r.Address = "PHONE-RAJ"; r.Action = "Account locked out"; r.Tag = "lockout"; r.Result = "Problem";
                    r.Meaning = users[u] + " was locked out after too many wrong passwords. The bad passwords came from PHONE-RAJ. Usually a phone, mapped drive, service or saved password there still uses the old password."; }
                else if (i % 4 == 1) { r.Origin = "Security"; r.Id = 4771; r.Who = users[u]; r.Address = "192.168.10.55"; r.Action = "Bad password / sign-in failed (wrong password)"; r.Tag = "lockout"; r.Result = "Denied";
                    r.Meaning = "A Kerberos sign-in for " + users[u] + " from 192.168.10.55 failed: wrong password."; }
                else if (i % 4 == 2) { r.Origin = "Security"; r.Id = 4728; r.Who = users[u]; r.Detail = "group: Domain Admins   •   by admin.it"; r.Action = "Added to group Domain Admins"; r.Tag = "change"; r.Result = "Warning";
                    r.Meaning = users[u] + " was added to the security group 'Domain Admins' by admin.it. Additions to admin groups deserve a check."; }
                else { r.Origin = "Directory Service"; r.Id = 2087; r.Action = "Active Directory could not resolve the DNS host name of the source domain controller."; r.Tag = "replication"; r.Result = "Problem"; r.Detail = "NTDS Replication"; r.Meaning = "Replication failed because this DC could not look up its partner in DNS. Check the partner's DNS records and this DC's DNS settings."; }
                res.Rows.Add(r);
            }

            // All four services plus ADDS are marked found and as roles, so every tab has content.
            foreach (string s in Services) { res.Found.Add(s); res.Roles.Add(s); }
            res.Found.Add("ADDS"); res.Roles.Add("ADDS");
            AddCheck(res, "DHCP", "DC01", "DHCP audit logging", "On", "DHCP audit logging is on (C:\\Windows\\system32\\dhcp).");
            AddCheck(res, "DNS", "DC01", "DNS audit log", "On", "The DNS audit log is enabled.");
            AddCheck(res, "File", "FS01", "Audit File Share", "On", "'Audit File Share' is set to success and failure.");
            AddCheck(res, "File", "FS01", "Audit Detailed File Share", "Off", "'Audit Detailed File Share' is set to no auditing, so files refused on a share are not recorded (demo example).");
            AddCheck(res, "NPS", "NPS01", "Audit Network Policy Server", "On", "'Audit Network Policy Server' is set to success and failure.");

            // Sorted newest first like a real load, since the sample rows were added by kind, not
            // by time.
            res.Rows.Sort((a, b) => b.Time.CompareTo(a.Time));
            return res;
        }

        // ---------------------------------------------------------------- fix guide

        // For one service: a message listing what EventLens found on the scanned
        // computers, then the steps to turn the audit on.
        public static FixGuide EnableGuide(string service, SvcResult res)
        {
            // Starts from the fixed guide for the service; the scan result only adds a summary of
            // its checks in front of the guide's explanation.
            FixGuide g = EnableGuide(service);
            // With no result, or no checks for this service, the plain guide is returned.
            if (res == null || !res.Checks.Any(c => c.Service == service)) return g;
            var lines = new List<string>();
            foreach (var c in res.Checks)
            {
                if (c.Service != service) continue;
                // Each line starts with ✗ for checks whose IsOff is true, ✓ for On and • for
                // everything else, followed by the state in capitals and its reason.
                lines.Add((c.IsOff ? "✗  " : c.State == "On" ? "✓  " : "•  ") + c.Item + " on " + c.Computer + ": " + c.State.ToUpperInvariant() + ". " + c.Why);
            }
            // Title, steps and commands come from the base guide; only the explanation text gets
            // the findings in front.
            return new FixGuide(g.Title,
                "WHAT EVENTLENS FOUND\r\n" + string.Join("\r\n", lines.ToArray()) + "\r\n\r\n" + g.Why,
                g.Steps, g.Commands);
        }

        /// <summary>
        /// Returns the built-in guide for DHCP, DNS or File; other names are looked up in
        /// RoleCatalog.
        /// </summary>
        public static FixGuide EnableGuide(string service)
        {
            switch (service)
            {
                case "DHCP":
                    return new FixGuide(
                        "Turn on DHCP logging",
                        "The DHCP tab reads the DHCP Server event logs and the DHCP audit log files (C:\\Windows\\System32\\dhcp\\DhcpSrvLog-*.log). The audit log is what records each lease, renewal, NACK and conflict. It only exists on a server with the DHCP Server role.",
                        new[] {
                            "Run EventLens on the DHCP server, or add the server's name in Scan options. For a remote server, your account must be an administrator there (EventLens reads the log files through the admin$ share).",
                            "Open the DHCP console, right-click IPv4 > Properties, and tick 'Enable DHCP audit logging'. Or run the first command below.",
                            "Check the audit log path is the default C:\\Windows\\System32\\dhcp. EventLens looks there.",
                            "Rescan, then open the Services page again."
                        },
                        new[] { "Set-DhcpServerAuditLog -Enable $true", "Get-DhcpServerAuditLog", "Get-DhcpServerv4ScopeStatistics" });
                case "DNS":
                    return new FixGuide(
                        "Turn on DNS logging",
                        "The DNS tab reads the 'DNS Server' event log and the DNS audit log (Microsoft-Windows-DNSServer/Audit), which records zone and record changes. On client PCs it also shows DNS lookup timeouts from the System log.",
                        new[] {
                            "Run EventLens on the DNS server (usually a domain controller), or add its name in Scan options.",
                            "The DNS audit log is on by default on Windows Server 2012 R2 and later. Check it in Event Viewer under Applications and Services Logs > Microsoft > Windows > DNS-Server > Audit.",
                            "If it is disabled, enable it with the command below.",
                            "Per-query logging (which client asked for which name) is in the Analytical log or the debug log. EventLens does not read those, because they can be very large."
                        },
                        new[] { "wevtutil sl \"Microsoft-Windows-DNSServer/Audit\" /e:true", "Get-WinEvent -LogName \"Microsoft-Windows-DNSServer/Audit\" -MaxEvents 20" });
                case "File":
                    return new FixGuide(
                        "Turn on file server auditing",
                        "Windows does not record who opened or deleted files on a share unless auditing is turned on. The File server tab reads Security events 5140 and 5145 (share access), 4663 and 4660 (file access and deletes), 4670 (permission changes) and 5142 to 5144 (share changes), plus the SMB server logs.",
                        new[] {
                            "On the file server, open Group Policy (or Local Security Policy) > Advanced Audit Policy Configuration > Object Access.",
                            "Enable 'Audit File Share' (Success and Failure) and 'Audit Detailed File Share' (Failure at least; Success is very noisy).",
                            "To record file opens and deletes inside folders, also enable 'Audit File System', then add an auditing entry on the folder: Properties > Security > Advanced > Auditing > Add (for example Everyone, Delete and Write, Success and Failure).",
                            "Make the Security log bigger (for example 1 GB), because file auditing fills it quickly.",
                            "Run EventLens as Administrator on the file server, or add it in Scan options, and rescan."
                        },
                        new[] { "auditpol /set /subcategory:\"File Share\" /success:enable /failure:enable",
                                "auditpol /set /subcategory:\"Detailed File Share\" /failure:enable",
                                "auditpol /set /subcategory:\"File System\" /success:enable /failure:enable",
                                "wevtutil sl Security /ms:1073741824" });
            }
            // NPS is not looked up in the catalog, so it always falls through to the NPS guide
            // below.
            if (service != "NPS")
            {
                var role = RoleCatalog.Find(service);
                if (role != null) return RoleCatalog.Guide(role);
            }
            // Reached for NPS and for any name that RoleCatalog does not find, which also receives
            // this NPS guide.
            return new FixGuide(
                "Turn on NPS (RADIUS) logging",
                "The NPS tab shows who was granted or denied Wi-Fi, VPN or 802.1X access, with the reason in plain English. It reads Security events 6272 to 6280 and, if those are missing, the NPS log files (C:\\Windows\\System32\\LogFiles\\IN*.log) in DTS (XML) format.",
                new[] {
                    "Run EventLens on the NPS server, or add it in Scan options.",
                    "Enable the 'Network Policy Server' audit subcategory (Success and Failure) with the first command below.",
                    "Optional: in the NPS console, open Accounting > Change Log File Properties and set the format to 'DTS Compliant'. EventLens can then read the log files too.",
                    "Rescan and open the Services page again."
                },
                new[] { "auditpol /set /subcategory:\"Network Policy Server\" /success:enable /failure:enable", "auditpol /get /subcategory:\"Network Policy Server\"" });
        }
    }
}
