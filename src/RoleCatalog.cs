/*
 * Builds a fixed list of server-role definitions once into All and uses it in four ways. It turns
 * a Search or Plain English word into a filter expression, and it decides which roles a computer
 * has and reads their channels, providers and Security events into an SvcResult. It also attaches
 * a role and a plain-English meaning to single events, and it builds a per-role setup guide.
 * LoadRoles drives the reading: for each installed role it calls ChannelsFor,
 * ServiceLogs.ReadChannel and then CheckRole, and it stops the whole load when a read returns a
 * negative count or the worker asks to cancel. Match picks the first role in All that fits an
 * event, and Generic then fills a row from Explain, then a Kb.Lookup entry, then a generic
 * sentence. Roles marked Custom are skipped by Installed and Match, so in this class they only
 * take part in SearchFor and PlainFor, through their fixed SearchFilter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.RegularExpressions;

namespace EventLens
{
    // Everything to do with per-role understanding: the definition of each role (which events and audit to
    // read), checking audit policy, the fix guides, and turning an event into plain English for the Services
    // page. Kept in one place so adding a role is one entry.
    static class RoleCatalog
    {
        // Tiles for a role: (label, name of SvcRow.Tag).
        static readonly string[] GenericTiles = { "Errors", "error", "Warnings", "warning", "Information", "info" };
        /// <summary>
        /// Holds one colour name per tile pair in GenericTiles, in the same order: three pairs,
        /// three colours. A role that replaces Tiles also replaces TileColors so the counts stay
        /// matched; DHCP, for example, has eight tile strings and four colours.
        /// </summary>
        static readonly string[] GenericColors = { "err", "warn", "info" };

        /// <summary>
        /// Makes a role with key, display name and description and gives it the generic three tiles
        /// and colours; Build then overrides fields per role. The two generic arrays are assigned
        /// by reference, so every role using them shares the same array objects and none may change
        /// their contents.
        /// </summary>
        static RoleDef R(string key, string name, string sub)
        {
            return new RoleDef { Key = key, Name = name, Sub = sub, Tiles = GenericTiles, TileColors = GenericColors };
        }

        /// <summary>
        /// Builds the catalogue in display order. The order matters beyond display: Match returns
        /// the first role that fits an event, SearchFor and PlainFor take the first role listing a
        /// word, and IndexOf reports positions in this list. Keywords and Plain entries are all
        /// lower case because both lookups lowercase the incoming word before an exact Contains
        /// test.
        /// </summary>
        static List<RoleDef> Build()
        {
            // Each block below reuses r for one role and adds it to a before moving on.
            var a = new List<RoleDef>();
            RoleDef r;

            // ------------------------------------------------------------ DHCP
            r = R("DHCP", "DHCP", "Leases, renewals, NACKs, conflicts and scope problems from the DHCP server logs and audit files.");
            // Custom makes Installed return false and Match pass the role over; its fixed
            // SearchFilter replaces the expression BuildFilter would otherwise assemble from
            // providers and logs.
            r.Custom = true; r.Keywords = new[] { "dhcp" }; r.Plain = new[] { "dhcp" };
            // Tiles alternate label and tag, so these eight strings make four tiles with the tags
            // lease, nack, pool and problem, each paired with the colour at the same position in
            // TileColors.
            r.Tiles = new[] { "Leases given / renewed", "lease", "Denied / blocked", "nack", "Conflicts / pool full", "pool", "Errors & warnings", "problem" };
            r.TileColors = new[] { "ok", "err", "warn", "purple" };
            r.Cols = new[] { "Host name", "IP address", "MAC / user" };
            // SearchFilter matches the word anywhere in the source or log name, so any source or
            // log whose name contains 'dhcp' is included.
            r.SearchFilter = "(Source LIKE '%dhcp%' OR Log LIKE '%dhcp%')";
            a.Add(r);

            // ------------------------------------------------------------ DNS
            r = R("DNS", "DNS", "Zone and record changes, zone transfers and DNS server errors.");
            r.Custom = true; r.Keywords = new[] { "dns" }; r.Plain = new[] { "dns" };
            r.Tiles = new[] { "Records added / updated", "change", "Records / zones deleted", "delete", "Zone transfers", "zone", "Server errors", "problem" };
            r.TileColors = new[] { "info", "warn", "purple", "err" };
            r.Cols = new[] { "Name / zone", "Record", "Details" };
            r.SearchFilter = "(Source LIKE '%dns%' OR Log LIKE '%dns%')";
            a.Add(r);

            // ------------------------------------------------------------ File server
            r = R("File", "File server", "Who opened, changed or deleted what on file shares, and who was refused.");
            // Keywords accept several words for SearchFor, while Plain accepts only 'smb' for
            // PlainFor.
            r.Custom = true; r.Keywords = new[] { "file", "files", "share", "shares", "smb", "fileserver" }; r.Plain = new[] { "smb" };
            r.Tiles = new[] { "Share & file access", "access", "Access denied", "denied", "Deletes", "delete", "Share & permission changes", "change" };
            r.TileColors = new[] { "ok", "err", "warn", "purple" };
            r.Cols = new[] { "User", "From address", "Share / file" };
            // These event IDs sit inside SearchFilter rather than SecurityIds, so LoadRoles never
            // reads them for this role and Match never uses them.
            r.SearchFilter = "(Id IN (5140,5142,5143,5144,5145,4660,4663,4670) OR Source LIKE '%SMB%' OR Log LIKE '%SMB%')";
            a.Add(r);

            // ------------------------------------------------------------ NPS
            r = R("NPS", "NPS (RADIUS)", "Who was granted or denied Wi-Fi, VPN or 802.1X access, and why.");
            r.Custom = true; r.Keywords = new[] { "nps", "radius", "ias" }; r.Plain = new[] { "nps", "radius" };
            r.Tiles = new[] { "Access granted", "granted", "Access denied", "denied", "Discarded / misconfigured", "discarded", "Account lockouts", "locked" };
            r.TileColors = new[] { "ok", "err", "warn", "purple" };
            r.Cols = new[] { "User", "Device (MAC / ID)", "Access point / policy" };
            // NPS events are found by ID or by an exact source name, 'NPS' or 'IAS'.
            r.SearchFilter = "(Id IN (6272,6273,6274,6275,6276,6277,6278,6279,6280) OR Source = 'NPS' OR Source = 'IAS')";
            a.Add(r);

            // ------------------------------------------------------------ AD DS
            r = R("ADDS", "Active Directory", "Domain controller health: replication, account lockouts, bad passwords, and account and group changes.");
            // Not Custom, so AD DS goes through the normal installed check on the NTDS service and
            // is read by LoadRoles.
            r.Keywords = new[] { "ad", "adds", "dc", "activedirectory" }; r.Plain = new[] { "adds" };
            r.Services = new[] { "NTDS" };
            r.Logs = new[] { "Directory Service" };
            r.Providers = new[] { "NETLOGON", "Microsoft-Windows-Kerberos-Key-Distribution-Center", "KDC" };
            // SecurityIds drive the Security log read in LoadRoles, the Security-log test in Match
            // and the ID lists in BuildFilter and Guide. Explain has a case for each of these
            // eleven IDs.
            r.SecurityIds = new[] { 4740, 4767, 4771, 4720, 4726, 4728, 4729, 4732, 4733, 4756, 4757 };
            // The fourth tile's tag string is 'error|warning', naming both tags Generic gives to
            // unexplained error and warning rows.
            r.Tiles = new[] { "Replication problems", "replication", "Lockouts & bad passwords", "lockout", "Account & group changes", "change", "Other errors & warnings", "error|warning" };
            r.TileColors = new[] { "err", "warn", "purple", "info" };
            r.Cols = new[] { "Account / object", "From computer / address", "Details" };
            a.Add(r);

            // ------------------------------------------------------------ DFS Replication
            r = R("DFSR", "DFS Replication", "File and SYSVOL replication between servers: stopped replication, conflicts and partner connection problems.");
            r.Keywords = new[] { "dfsr", "dfs" }; r.Plain = new[] { "dfsr" };
            r.Services = new[] { "DFSR" };
            r.Logs = new[] { "DFS Replication" };
            // ServerOnly makes Installed skip the role only when the computer is known not to be a
            // server; a null answer still goes on to the service check.
            r.ServerOnly = true;
            // DFSR keeps the generic three tiles from R and only sets its own column titles.
            r.Cols = new[] { "Replicated folder / partner", "Address", "Details" };
            a.Add(r);

            // ------------------------------------------------------------ IIS
            r = R("IIS", "Web server (IIS)", "Application pools that crash, stop or stop responding, and other IIS errors.");
            r.Keywords = new[] { "iis", "web", "w3svc" }; r.Plain = new[] { "iis" };
            r.Services = new[] { "W3SVC" };
            r.Providers = new[] { "Microsoft-Windows-WAS", "WAS", "Microsoft-Windows-IIS-W3SVC", "W3SVC", "Microsoft-Windows-IIS-W3SVC-WP", "W3SVC-WP" };
            // LogKeywords let ChannelsFor add any Admin or Operational channel whose name contains
            // 'IIS-Configuration'.
            r.LogKeywords = new[] { "IIS-Configuration" };
            r.Cols = new[] { "Application pool / site", "Address", "Details" };
            a.Add(r);

            // ------------------------------------------------------------ Print
            r = R("Print", "Print server", "Documents printed and print errors on shared printers.");
            r.Keywords = new[] { "print", "printer", "printing", "spooler" }; r.Plain = new[] { "spooler" };
            // Detect 'printers' replaces the service test: Installed asks
            // AuditCheck.HasSharedPrinters, so Services is left unset here.
            r.Detect = "printers";
            r.Logs = new[] { "Microsoft-Windows-PrintService/Admin", "Microsoft-Windows-PrintService/Operational" };
            // Each MustEnable log gets an On/Off row from CheckRole and a wevtutil command in
            // Guide.
            r.MustEnable = new[] { "Microsoft-Windows-PrintService/Operational" };
            r.Tiles = new[] { "Documents printed", "printed", "Errors", "error", "Warnings", "warning" };
            r.TileColors = new[] { "ok", "err", "warn" };
            r.Cols = new[] { "User", "Client computer", "Printer / document" };
            a.Add(r);

            // ------------------------------------------------------------ Hyper-V
            r = R("HyperV", "Hyper-V", "Virtual machines starting, stopping and failing, and Hyper-V host errors.");
            r.Keywords = new[] { "hyperv", "hyper-v", "vm" }; r.Plain = new[] { "hyperv", "hyper-v" };
            r.Services = new[] { "vmms" };
            // Five keywords, so a Hyper-V host may contribute several channels, within the
            // ten-channel cap in ChannelsFor.
            r.LogKeywords = new[] { "Hyper-V-VMMS", "Hyper-V-Worker", "Hyper-V-Hypervisor", "Hyper-V-Compute", "Hyper-V-High-Availability" };
            r.Tiles = new[] { "VMs started / stopped", "vmstate", "Errors", "error", "Warnings", "warning" };
            r.TileColors = new[] { "info", "err", "warn" };
            r.Cols = new[] { "Virtual machine", "Address", "Details" };
            a.Add(r);

            // ------------------------------------------------------------ AD CS
            r = R("ADCS", "Certificate Services", "Certificate requests that were denied or failed, and CA service problems.");
            // 'ca' as a Search keyword means the word 'ca' resolves to this role's filter instead
            // of a phrase search.
            r.Keywords = new[] { "adcs", "ca", "pki" }; r.Plain = new[] { "adcs", "pki" };
            r.Services = new[] { "CertSvc" };
            r.Providers = new[] { "Microsoft-Windows-CertificationAuthority" };
            r.LogKeywords = new[] { "CertificateServices" };
            // ADCS sets no Tiles, TileColors or Cols, so it keeps the generic tiles from R.
            a.Add(r);

            // ------------------------------------------------------------ WSUS
            r = R("WSUS", "WSUS", "Windows Server Update Services health: web services, database and synchronisation problems.");
            r.Keywords = new[] { "wsus" }; r.Plain = new[] { "wsus" };
            r.Services = new[] { "WsusService" };
            // The WSUS provider name is matched exactly, and only in the System and Application
            // logs.
            r.Providers = new[] { "Windows Server Update Services" };
            a.Add(r);

            // ------------------------------------------------------------ Remote Desktop
            r = R("RDS", "Remote Desktop Services", "RD Gateway, Connection Broker and Licensing: connections, failures and licensing problems.");
            r.Keywords = new[] { "rds", "rdgateway", "rdlicensing" }; r.Plain = new[] { "rds" };
            // Three services: Installed reports the role as soon as any one of them answers true.
            r.Services = new[] { "TSGateway", "Tssdis", "TermServLicensing" };
            r.ServerOnly = true;
            r.LogKeywords = new[] { "TerminalServices-Gateway", "TerminalServices-SessionBroker", "TerminalServices-Licensing" };
            a.Add(r);

            // ------------------------------------------------------------ Failover Clustering
            r = R("Cluster", "Failover Clustering", "Cluster nodes leaving, resources failing and quorum problems.");
            r.Keywords = new[] { "cluster", "clustering", "failover" }; r.Plain = new[] { "cluster" };
            r.Services = new[] { "ClusSvc" };
            r.Providers = new[] { "Microsoft-Windows-FailoverClustering" };
            r.Logs = new[] { "Microsoft-Windows-FailoverClustering/Operational" };
            a.Add(r);

            // ------------------------------------------------------------ AD FS
            r = R("ADFS", "AD FS", "Active Directory Federation Services sign-in and token errors.");
            r.Keywords = new[] { "adfs" }; r.Plain = new[] { "adfs" };
            r.Services = new[] { "adfssrv" };
            r.Logs = new[] { "AD FS/Admin" };
            a.Add(r);

            // ------------------------------------------------------------ WDS
            r = R("WDS", "Deployment Services (WDS)", "Windows Deployment Services: PXE boot and image deployment errors.");
            r.Keywords = new[] { "wds" }; r.Plain = new[] { "wds" };
            r.Services = new[] { "WDSServer" };
            r.Providers = new[] { "WDSServer" };
            r.LogKeywords = new[] { "Deployment-Services" };
            a.Add(r);

            // ------------------------------------------------------------ Remote Access / VPN
            r = R("RemoteAccess", "Remote Access (VPN)", "Routing and Remote Access: VPN connections and errors.");
            r.Keywords = new[] { "vpn", "rras", "remoteaccess" }; r.Plain = new[] { "rras" };
            r.Services = new[] { "RemoteAccess" };
            // Detect 'enabled' makes Installed call AuditCheck.ServiceEnabled rather than
            // ServiceInstalled for each service of this role.
            r.Detect = "enabled";
            r.ServerOnly = true;
            r.Providers = new[] { "RemoteAccess", "Microsoft-Windows-RemoteAccess-RemoteAccessServer", "RasSstp" };
            r.LogKeywords = new[] { "RemoteAccess" };
            a.Add(r);

            // ------------------------------------------------------------ Fax
            r = R("Fax", "Fax server", "Fax service sending and receiving errors.");
            r.Keywords = new[] { "fax" }; r.Plain = new[] { "fax" };
            r.Services = new[] { "Fax" };
            // ServerOnly again: a computer known not to be a server skips the Fax role even when
            // the service exists.
            r.ServerOnly = true;
            r.LogKeywords = new[] { "Fax" };
            a.Add(r);

            return a;
        }

        /// <summary>
        /// Built once when the class is first used; every lookup below walks this list in Build
        /// order.
        /// </summary>
        public static readonly List<RoleDef> All = Build();

        /// <summary>
        /// Compares keys exactly and case-sensitively, and returns null for an unknown key:
        /// Find("dhcp") is null while Find("DHCP") is the DHCP role.
        /// </summary>
        public static RoleDef Find(string key)
        {
            foreach (RoleDef r in All) if (r.Key == key) return r;
            return null;
        }

        /// <summary>
        /// Gives the position in All of the first exact key match, or -1 when none matches; "ADDS",
        /// for example, is at index 4.
        /// </summary>
        public static int IndexOf(string key)
        {
            for (int i = 0; i < All.Count; i++) if (All[i].Key == key) return i;
            return -1;
        }

        // ------------------------------------------------------------ Search and Plain English filters

        // Quoting for filter expressions: single quotes double up, and [ * % are escaped for LIKE.
        static string Esc(string s)
        {
            // Order matters: '[' is escaped before '*' and '%' because those later replacements
            // add brackets that must not be escaped again. Example: "a'b[c%" becomes "a''b[c%",
            // then "a''b[[]c%", then "a''b[[]c[%]".
            return s.Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]");
        }

        /// <summary>
        /// Used for '=' comparisons, where only the quote has to be doubled so the value cannot end
        /// the quoted string early.
        /// </summary>
        static string EscEq(string s) { return s.Replace("'", "''"); }

        /// <summary>
        /// Returns a role's fixed SearchFilter when it has one. Otherwise it ORs equality tests on
        /// each provider and log, LIKE tests on each log keyword and one Security ID list; ADFS,
        /// for example, gives "(Log = 'AD FS/Admin')". It loops over Providers, Logs and
        /// LogKeywords without null checks, so every role must hold arrays there, empty when
        /// unused.
        /// </summary>
        static string BuildFilter(RoleDef r)
        {
            if (r.SearchFilter != null) return r.SearchFilter;
            List<string> parts = new List<string>();
            foreach (string p in r.Providers) parts.Add("Source = '" + EscEq(p) + "'");
            foreach (string l in r.Logs) parts.Add("Log = '" + EscEq(l) + "'");
            foreach (string k in r.LogKeywords) parts.Add("Log LIKE '%" + Esc(k) + "%'");
            // The Security IDs are tied to the Security log, so the same ID number in another log
            // does not match.
            if (r.SecurityIds.Length > 0)
                parts.Add("(Log = 'Security' AND Id IN (" + string.Join(",", r.SecurityIds.Select(i => i.ToString()).ToArray()) + "))");
            // Print has no Providers, so a LIKE test on its PrintService source name is added to
            // catch those events wherever they were logged.
            if (r.Key == "Print") parts.Add("Source LIKE '%PrintService%'");
            // With no parts the result is 'Idx = -1' instead of empty parentheses, so the caller
            // always receives a complete expression.
            return parts.Count == 0 ? "Idx = -1" : "(" + string.Join(" OR ", parts.ToArray()) + ")";
        }

        // Filter for a Search term such as "dhcp" or "spooler"; falls back to a plain phrase search.
        public static string SearchFor(string word)
        {
            // Lowercases the word so 'DHCP' or 'Spooler' hit the lower-case Keywords; the first
            // role in All that lists the word wins.
            string w = (word ?? "").ToLowerInvariant();
            foreach (RoleDef r in All)
                if (r.Keywords.Contains(w)) return BuildFilter(r);
            // An unknown word is searched as a substring of both Source and Log, escaped so that
            // quotes and wildcard characters in it are taken literally; 'backup' gives "(Source
            // LIKE '%backup%' OR Log LIKE '%backup%')".
            return "(Source LIKE '%" + Esc(word) + "%' OR Log LIKE '%" + Esc(word) + "%')";
        }

        // Filter for a Plain English term, or null if the term is not a known role keyword.
        public static string PlainFor(string word)
        {
            // Does the same lookup as SearchFor but against the shorter Plain lists, and returns
            // null instead of a phrase search. 'radius' hits NPS, but 'ias', which is only in
            // NPS's Keywords, does not.
            string w = (word ?? "").ToLowerInvariant();
            foreach (RoleDef r in All)
                if (r.Plain.Contains(w)) return BuildFilter(r);
            return null;
        }

        // ------------------------------------------------------------ Installation check

        // Whether a role is installed on a computer. Roles only found from their logs are never reported here.
        public static bool Installed(RoleDef r, string comp, bool? isServer)
        {
            if (r.Custom) return false;
            // Only a definite false skips a ServerOnly role; null, meaning the server question
            // could not be answered, falls through to the checks below.
            if (r.ServerOnly && isServer == false) return false;
            // For Print only a definite true counts, so a null from HasSharedPrinters means not
            // installed.
            if (r.Detect == "printers") return AuditCheck.HasSharedPrinters(comp) == true;
            foreach (string svc in r.Services)
            {
                // Each service is tried in turn and the first definite true ends the search. False
                // and null both move on, and a role with no Services ends up false.
                bool? st = r.Detect == "enabled" ? AuditCheck.ServiceEnabled(comp, svc) : AuditCheck.ServiceInstalled(comp, svc);
                if (st == true) return true;
            }
            return false;
        }

        // All logs a role looks at on a computer: its own list plus any Admin/Operational logs matching its keywords.
        public static List<string> ChannelsFor(RoleDef r, List<string> allLogs)
        {
            // Starts from a copy of the role's own Logs, so adding keyword matches never changes
            // the RoleDef.
            List<string> list = new List<string>(r.Logs);
            // When allLogs is null, or the role has no keywords, only its own Logs are returned.
            if (r.LogKeywords.Length > 0 && allLogs != null)
                foreach (string l in allLogs)
                {
                    // Caps the list at ten channels in total, counting the role's own Logs; later
                    // keyword matches in allLogs order are dropped.
                    if (list.Count >= 10) break;
                    // Skips a channel already in the list, such as one named in Logs that also
                    // matches a keyword.
                    if (list.Contains(l)) continue;
                    // Only Admin and Operational channels are added, named with "/" or, as Hyper-V's
                    // are, with "-", so keyword matches on other channel types are ignored.
                    if (!Regex.IsMatch(l, "[/-](Admin|Operational)$", RegexOptions.IgnoreCase)) continue;
                    // One matching keyword is enough, and break stops the same channel being added
                    // twice. Example: 'Microsoft-Windows-Hyper-V-Worker-Admin' ends in '-Admin'
                    // and contains 'Hyper-V-Worker', so Hyper-V gets it.
                    foreach (string k in r.LogKeywords)
                        if (l.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) { list.Add(l); break; }
                }
            return list;
        }

        // Reads the role-specific logs on one computer (or locally when comp is null).
        public static void LoadRoles(string comp, EventLogSession session, SvcConfig cfg, SvcResult res, System.ComponentModel.BackgroundWorker w)
        {
            // A null comp means the local machine; label only feeds progress text and notes.
            string label = comp ?? Environment.MachineName;
            bool? isServer = AuditCheck.IsServer(comp);
            // The note is added only for a remote computer whose server status is unknown;
            // Installed still lets ServerOnly roles through in that case.
            if (isServer == null && comp != null)
                res.Notes.Add(label + ": could not read the registry to detect server roles (the Remote Registry service may be stopped). Only DHCP, DNS, file server and NPS were checked from their logs.");

            // Filled lazily on the first installed role and reused for every later role on this
            // computer.
            List<string> allLogs = null;

            foreach (RoleDef r in All)
            {
                // Cancellation is checked between roles, so rows already added for earlier roles
                // stay in res.
                if (w != null && w.CancellationPending) return;
                if (!Installed(r, comp, isServer)) continue;
                // The key goes into Roles and Found before any reading, so the role counts as
                // found even if every read returns nothing.
                res.Roles.Add(r.Key);
                res.Found.Add(r.Key);
                // Uses the caller's session when given, and disposes a session made here right
                // after GetLogNames. Any error leaves allLogs empty but non-null, so it is not
                // fetched again and the role is limited to its own Logs, providers and Security
                // IDs.
                if (allLogs == null) { allLogs = new List<string>(); try { EventLogSession s = session ?? new EventLogSession(); try { allLogs.AddRange(s.GetLogNames()); } finally { if (session == null) s.Dispose(); } } catch { } }

                // failed receives each channel and provider read's flag but is not read
                // afterwards. secFailed starts false and is set only by the Security read, whose
                // outcome CheckRole needs.
                bool failed, secFailed = false;

                // Channels (logs) for this role.
                foreach (string ch in ChannelsFor(r, allLogs))
                {
                    ServiceLogs.Rep(w, res.Rows.Count, "Reading " + ch + " on " + label + " ...");
                    // A negative return from ReadChannel stops all of LoadRoles at once, skipping
                    // later roles and their checks. The XPath passes no provider or ID list
                    // because the whole channel belongs to the role.
                    if (ServiceLogs.ReadChannel(ch, ServiceLogs.XPath(cfg, null, null), session, comp, cfg.Max, w, res, r.Key, null, r, out failed) < 0) return;
                }
                // Providers (events written by a specific program, in System and Application logs).
                if (r.Providers.Length > 0)
                    foreach (string ch in new[] { "System", "Application" })
                    {
                        ServiceLogs.Rep(w, res.Rows.Count, "Reading " + r.Name + " events in the " + ch + " log on " + label + " ...");
                        // Provider events are read only from System and Application, with the
                        // XPath limited to the role's provider names.
                        if (ServiceLogs.ReadChannel(ch, ServiceLogs.XPath(cfg, r.Providers, null), session, comp, cfg.Max, w, res, r.Key, null, r, out failed) < 0) return;
                    }
                // Security log (account lockouts, group changes, ...).
                int before = res.Rows.Count;
                if (r.SecurityIds.Length > 0)
                {
                    ServiceLogs.Rep(w, res.Rows.Count, "Reading " + r.Name + " audit events on " + label + " ...");
                    // The XPath carries the role's Security IDs, so only those events are read
                    // from the Security log.
                    if (ServiceLogs.ReadChannel("Security", ServiceLogs.XPath(cfg, null, r.SecurityIds), session, comp, cfg.Max, w, res, r.Key, null, r, out secFailed) < 0) return;
                }
                // Health checks: logs that must be on, and audit policy.
                CheckRole(r, comp, session, res, res.Rows.Count > before, secFailed);
            }
        }

        /// <summary>
        /// Adds health-check rows: one per MustEnable log, and for ADDS an auditing row whose
        /// source depends on where EventLens runs. Locally it queries audit policy directly;
        /// remotely it can only infer from the Security read that LoadRoles reported through
        /// secRows and secFailed.
        /// </summary>
        static void CheckRole(RoleDef r, string comp, EventLogSession session, SvcResult res, bool secRows, bool secFailed)
        {
            string label = comp ?? Environment.MachineName;

            // Logs that are off by default (Print Service Operational / job completion log).
            foreach (string ch in r.MustEnable)
            {
                // A log that cannot be opened or queried is skipped silently, so no check row
                // appears for it.
                try
                {
                    // Without a session the local log configuration is read; with one, the
                    // configuration comes through that session.
                    using (EventLogConfiguration cfgL = session == null ? new EventLogConfiguration(ch) : new EventLogConfiguration(ch, session))
                    {
                        // The check name drops the 'Microsoft-Windows-' prefix, so the print log
                        // shows as 'PrintService/Operational log'.
                        if (!cfgL.IsEnabled)
                            ServiceLogs.AddCheck(res, r.Key, label, ch.Replace("Microsoft-Windows-", "") + " log", "Off",
                                "The " + ch + " log is turned off on " + label + " (Windows leaves it off by default), so these events are not recorded.");
                        else
                            ServiceLogs.AddCheck(res, r.Key, label, ch.Replace("Microsoft-Windows-", "") + " log", "On", "The " + ch + " log is enabled.");
                    }
                }
                catch { }
            }

            if (r.Key == "ADDS")
            {
                // Audit policy can only be queried on the machine EventLens runs on, so this
                // branch needs comp to be null.
                if (comp == null)
                {
                    // Running on the DC itself: read the local audit policy for the settings lockout and group events depend on.
                    int lockFlags = AuditCheck.Query(AuditCheck.UserAccountMgmt);
                    int groupFlags = AuditCheck.Query(AuditCheck.SecurityGroupMgmt);
                    int kerbFlags = AuditCheck.Query(AuditCheck.KerberosAuth);
                    // The flag pairs passed to State differ: (true, false) for both management
                    // settings and (false, true) for Kerberos. This matches Guide, which asks for
                    // Success on the first two and Failure on Kerberos.
                    ServiceLogs.AddCheck(res, r.Key, label, "Audit User Account Management", AuditCheck.State(lockFlags, true, false),
                        "'Audit User Account Management' is set to " + AuditCheck.FlagsText(lockFlags) + ". It records account lockouts (4740) and accounts created or deleted.");
                    ServiceLogs.AddCheck(res, r.Key, label, "Audit Security Group Management", AuditCheck.State(groupFlags, true, false),
                        "'Audit Security Group Management' is set to " + AuditCheck.FlagsText(groupFlags) + ". It records members added to or removed from groups.");
                    ServiceLogs.AddCheck(res, r.Key, label, "Audit Kerberos Authentication Service", AuditCheck.State(kerbFlags, false, true),
                        "'Audit Kerberos Authentication Service' is set to " + AuditCheck.FlagsText(kerbFlags) + ". Failure auditing records bad passwords (4771).");
                }
                else if (secFailed)
                {
                    // A remote computer whose Security log could not be read cannot be judged, so
                    // the row says Unknown.
                    ServiceLogs.AddCheck(res, r.Key, label, "Account auditing", "Unknown", "EventLens could not read the Security log on " + label + ".");
                }
                else if (!secRows)
                {
                    // The Security log on the remote computer was readable but gave no rows for
                    // the role's IDs in the range. When rows were found, no auditing row is added
                    // at all.
                    ServiceLogs.AddCheck(res, r.Key, label, "Account auditing", "Probably off",
                        "No lockout, bad-password or account-change events were found on " + label + " in this time range. Account auditing may be off; run 'auditpol /get /category:\"Account Management\"' there to check.");
                }
            }
        }

        // Figure out which role an event belongs to, by log + provider name.
        public static RoleDef Match(EvRow ev)
        {
            // A null log or source becomes an empty string, so the comparisons below never see
            // null.
            string log = ev.Log ?? "", src = ev.Source ?? "";
            foreach (RoleDef r in All)
            {
                if (r.Custom) continue;
                // A Security event is decided by SecurityIds alone and skips the other tests. In
                // Build only ADDS sets SecurityIds.
                if (log == "Security") { if (r.SecurityIds.Contains(ev.Id)) return r; continue; }
                // A role's own Logs are compared by name, case-insensitively.
                if (r.Logs.Any(x => x.Equals(log, StringComparison.OrdinalIgnoreCase))) return r;
                // Provider names count only in System and Application, the same two logs LoadRoles
                // reads providers from.
                if (log.Equals("System", StringComparison.OrdinalIgnoreCase) || log.Equals("Application", StringComparison.OrdinalIgnoreCase))
                    if (r.Providers.Any(x => x.Equals(src, StringComparison.OrdinalIgnoreCase))) return r;
                // The keyword test uses the same Admin/Operational pattern as ChannelsFor, so
                // keyword matching accepts only channels of the kind ChannelsFor could have added.
                if (Regex.IsMatch(log, "[/-](Admin|Operational)$", RegexOptions.IgnoreCase))
                    if (r.LogKeywords.Any(k => log.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) return r;
            }
            return null;
        }

        // Turns one event into a Services-page row with a plain-English meaning. Falls back to the KB.
        public static SvcRow Generic(EvRow ev, RoleDef role)
        {
            // The third argument is the log name without the 'Microsoft-Windows-' prefix, so
            // 'Microsoft-Windows-PrintService/Admin' is passed as 'PrintService/Admin'.
            SvcRow row = ServiceLogs.NewRow(role.Key, ev, (ev.Log ?? "").Replace("Microsoft-Windows-", ""));
            // The first tag follows the Result NewRow set: Problem and Denied become error,
            // Warning becomes warning, anything else info. Explain may replace it.
            row.Tag = row.Result == "Problem" ? "error" : row.Result == "Warning" ? "warning" : row.Result == "Denied" ? "error" : "info";

            var d = ServiceLogs.Fields(ev.Xml);
            // Several field names are passed to cover account, virtual machine, application pool
            // and replicated folder events; the Hyper-V sentences in Explain rely on the Who set
            // here.
            row.Who = ServiceLogs.F(d, "TargetUserName", "UserName", "AccountName", "VmName", "VirtualMachineName", "AppPoolID", "ReplicatedFolderName");
            // The source name is the default detail, and several Explain cases overwrite it.
            row.Detail = ev.Source ?? "";

            // Explain may change Who, Address, Detail, Action, Tag and Result on the row before
            // returning its sentence.
            string meaning = Explain(role.Key, ev, d, row);
            if (meaning == null)
            {
                // Fallback: an entry found by Kb.Lookup from log, source and ID supplies title and
                // tip as the meaning.
                KbEntry kb = Kb.Lookup(ev.Log, ev.Source, ev.Id);
                if (kb != null) meaning = kb.Title + ". " + kb.Tip;
            }
            if (meaning == null)
            {
                // As a last resort, a sentence naming the role is chosen by Result.
                if (row.Result == "Problem") meaning = "The " + role.Name + " role logged an error. Read the message below; if it repeats, search the event ID together with the source name.";
                else if (row.Result == "Warning") meaning = "The " + role.Name + " role logged a warning. Worth a look if it repeats.";
                else meaning = "Information logged by the " + role.Name + " role. No action is normally needed.";
            }
            row.Meaning = meaning;
            // For AD rows still tagged error or warning, a message containing 'replicat' moves the
            // row to the replication tile. Info rows and rows Explain tagged lockout or change
            // keep their tag. Example: an unexplained warning saying replication failed becomes
            // 'replication'.
            if (role.Key == "ADDS") { if (row.Tag != "info" && row.Tag != "lockout" && row.Tag != "change") if ((ev.Message ?? "").IndexOf("replicat", StringComparison.OrdinalIgnoreCase) >= 0) row.Tag = "replication"; }
            return row;
        }

        /// <summary>
        /// Maps Kerberos status codes from the Status field, keyed case-insensitively so '0x18' and
        /// '0X18' both match. 4771 shows any other code as 'Kerberos error ' followed by the raw
        /// value.
        /// </summary>
        static readonly Dictionary<string, string> KerbStatus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "0x18", "wrong password" },
            { "0x12", "account disabled, expired or locked out" },
            { "0x17", "password has expired" },
            { "0x25", "clock difference with the domain controller is too large" },
            { "0x6",  "user name not found" },
        };

        /// <summary>
        /// Takes the first CN value from a distinguished name:
        /// 'CN=Sales,OU=Groups,DC=example,DC=com' gives 'Sales'. Without a comma everything after
        /// 'CN=' is kept, a name not starting with CN= comes back unchanged, and null or empty
        /// gives an empty string.
        /// </summary>
        static string ShortDn(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return "";
            if (dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) { int i = dn.IndexOf(','); return (i > 3) ? dn.Substring(3, i - 3) : dn.Substring(3); }
            return dn;
        }

        // Role-specific plain-English meaning. Returns null if nothing specific.
        static string Explain(string key, EvRow ev, Dictionary<string, string> d, SvcRow r)
        {
            switch (key)
            {
                case "ADDS":
                    switch (ev.Id)
                    {
                        case 1988: r.Tag = "replication"; r.Result = "Problem"; return "A partner tried to replicate a 'lingering object' (an object deleted elsewhere long ago). Replication from that partner is blocked until the lingering objects are removed.";
                        case 1925: r.Tag = "replication"; return "This domain controller could not set up replication with a partner. Check DNS and network connectivity to that DC.";
                        case 1311: r.Tag = "replication"; return "The replication topology could not be built, so some domain controllers or sites may not be replicating. Check site links and that every DC is reachable (repadmin /showrepl).";
                        case 2042: r.Tag = "replication"; r.Result = "Problem"; return "It has been too long since this DC replicated with a partner (longer than the tombstone lifetime). Replication with that partner is blocked to protect the directory. Follow Microsoft's guidance for event 2042 before forcing it.";
                        case 2087: r.Tag = "replication"; return "Replication failed because this DC could not look up its partner in DNS. Check the partner's DNS records and this DC's DNS settings.";
                        case 2088: r.Tag = "replication"; return "This DC could not find its partner in DNS but replicated anyway using another method. Fix the partner's DNS records before it becomes a failure.";
                        case 5805: return "A computer failed to authenticate with the domain controller, usually because its computer account password is out of sync.";
                        case 5719: return "This server could not reach a domain controller for its domain. Check network and DNS connectivity to the other DCs.";
                        case 5722:
                        case 5723: return "A computer's trust with the domain failed: its computer account password does not match. Re-join the computer to the domain or reset its account.";
                        case 5807: return "Some clients connect from IP addresses that are not mapped to any Active Directory site, so they may use a far-away DC. Add their subnets in Active Directory Sites and Services.";
                        case 4740:
                            // Security-log IDs are explained only when the event really came from
                            // the Security log; the same ID in another log returns null.
                            if (ev.Log != "Security") return null;
                            r.Who = ServiceLogs.F(d, "TargetUserName"); r.Address = ServiceLogs.F(d, "TargetDomainName");
                            r.Action = "Account locked out"; r.Tag = "lockout"; r.Result = "Problem";
                            // Address comes from TargetDomainName; when it is empty the sentence
                            // says 'an unknown computer'.
                            return r.Who + " was locked out after too many wrong passwords. The bad passwords came from " + (r.Address.Length > 0 ? r.Address : "an unknown computer") + ". Usually a phone, mapped drive, service or saved password there still uses the old password.";
                        case 4767:
                            if (ev.Log != "Security") return null;
                            r.Who = ServiceLogs.F(d, "TargetUserName"); r.Detail = "by " + ServiceLogs.F(d, "SubjectUserName");
                            r.Action = "Account unlocked"; r.Tag = "lockout"; r.Result = "Info";
                            return r.Who + " was unlocked " + r.Detail + ".";
                        case 4771:
                            if (ev.Log != "Security") return null;
                            r.Who = ServiceLogs.F(d, "TargetUserName");
                            r.Address = ServiceLogs.F(d, "IpAddress").Replace("::ffff:", "");
                            string st = ServiceLogs.F(d, "Status"); string stTxt;
                            // Example: Status '0x18' gives 'wrong password', while an unlisted
                            // '0x1f' gives 'Kerberos error 0x1f'.
                            if (!KerbStatus.TryGetValue(st, out stTxt)) stTxt = "Kerberos error " + st;
                            // Result Denied with the lockout tag keeps these rows on the lockout
                            // tile, since the replication test in Generic skips lockout rows.
                            r.Action = "Bad password / sign-in failed (" + stTxt + ")"; r.Tag = "lockout"; r.Result = "Denied";
                            return "A Kerberos sign-in for " + r.Who + " from " + r.Address + " failed: " + stTxt + ". Repeated failures from one address are what lock accounts out.";
                        case 4720:
                        case 4726:
                            if (ev.Log != "Security") return null;
                            r.Who = ServiceLogs.F(d, "TargetUserName"); r.Detail = "by " + ServiceLogs.F(d, "SubjectUserName");
                            // A deletion is marked Warning and a creation Info.
                            r.Action = ev.Id == 4720 ? "User account created" : "User account deleted"; r.Tag = "change"; r.Result = ev.Id == 4726 ? "Warning" : "Info";
                            return "The account " + r.Who + " was " + (ev.Id == 4720 ? "created " : "deleted ") + r.Detail + ".";
                        case 4728:
                        case 4729:
                        case 4732:
                        case 4733:
                        case 4756:
                        case 4757:
                            if (ev.Log != "Security") return null;
                            // Added for 4728, 4732 and 4756, removed for 4729, 4733 and 4757. In
                            // these events the group name is read from TargetUserName.
                            bool added = ev.Id == 4728 || ev.Id == 4732 || ev.Id == 4756; string grp = ServiceLogs.F(d, "TargetUserName");
                            // The member is shown by its shortened distinguished name, or by
                            // MemberSid when MemberName yields an empty string.
                            r.Who = ShortDn(ServiceLogs.F(d, "MemberName")); if (r.Who.Length == 0) r.Who = ServiceLogs.F(d, "MemberSid");
                            r.Detail = "group: " + grp + "   •   by " + ServiceLogs.F(d, "SubjectUserName");
                            r.Action = added ? "Added to group " + grp : "Removed from group " + grp;
                            // Additions are Warning and removals Info.
                            r.Tag = "change"; r.Result = added ? "Warning" : "Info";
                            return r.Who + " was " + (added ? "added to" : "removed from") + " the security group '" + grp + "' by " + ServiceLogs.F(d, "SubjectUserName") + "." + (added ? " Additions to admin groups (Domain Admins, Administrators, Enterprise Admins) deserve a check." : "");
                    }
                    return null;

                case "DFSR":
                    switch (ev.Id)
                    {
                        // Only 4012 and 2213 force Problem and the error tag; the other DFSR cases
                        // keep what Generic set.
                        case 4012: r.Result = "Problem"; r.Tag = "error"; return "This server has not replicated for longer than the allowed time (MaxOfflineTimeInDays), so replication of this folder has stopped to avoid restoring old data.";
                        case 2213: r.Result = "Problem"; r.Tag = "error"; return "DFS Replication stopped after an unexpected shutdown (dirty database) and is waiting. Follow the 'wmic ... ResumeReplication' command shown in the message to resume it.";
                        case 5002: return "DFS Replication could not talk to a partner server. Check that the partner is online and the network and firewall allow DFSR.";
                        case 4602:
                        case 4604:
                        // Three IDs share one sentence, which does not say whether replication
                        // started or finished.
                        case 4614: return "Initial replication of a replicated folder has started or finished.";
                    }
                    return null;

                case "IIS":
                    // Set before the ID switch, so every IIS row gets the pool name even when no
                    // sentence is found; both spellings of the field name are tried.
                    r.Who = ServiceLogs.F(d, "AppPoolID", "AppPoolId");
                    switch (ev.Id)
                    {
                        case 5002: r.Result = "Problem"; r.Tag = "error"; return "IIS turned off the application pool " + r.Who + " because its worker process failed several times in a row (rapid-fail protection). The website is down until the pool is started again; check the application's own errors.";
                        case 5009: return "A worker process serving the application pool " + r.Who + " stopped unexpectedly (crashed). Look in the Application log at the same time for the crash details.";
                        case 5010: return "A worker process in the application pool " + r.Who + " stopped responding to IIS and was recycled. The application may be hanging or overloaded.";
                        case 5011: return "A worker process in the application pool " + r.Who + " had a fatal communication error with IIS and was shut down.";
                    }
                    return null;

                case "Print":
                    switch (ev.Id)
                    {
                        case 307:
                            // Print job fields are positional: Param3 is the user and Param4 the
                            // client, with leading backslashes trimmed, so '\\PC01' becomes
                            // 'PC01'.
                            r.Who = ServiceLogs.F(d, "Param3"); r.Address = ServiceLogs.F(d, "Param4").TrimStart('\\');
                            // Param5 is the printer and Param2 the document; a page count from
                            // Param8 is appended only when it is non-empty.
                            r.Detail = ServiceLogs.Join("   •   ", ServiceLogs.F(d, "Param5"), ServiceLogs.F(d, "Param2"), (ServiceLogs.F(d, "Param8").Length > 0 ? ServiceLogs.F(d, "Param8") + " page(s)" : ""));
                            r.Action = "Document printed"; r.Tag = "printed"; r.Result = "OK";
                            return r.Who + " printed '" + ServiceLogs.F(d, "Param2") + "' on " + ServiceLogs.F(d, "Param5") + ".";
                        case 372: return "A document failed to print. The message names the printer and the error; often a driver or printer connection problem.";
                        case 808: return "The print spooler could not load a printer driver or plug-in. A faulty or old printer driver is the usual cause; update or remove it.";
                    }
                    return null;

                case "HyperV":
                    switch (ev.Id)
                    {
                        // Uses the Who that Generic set from VmName or VirtualMachineName.
                        case 18500: r.Tag = "vmstate"; r.Action = "VM started"; return "The virtual machine " + r.Who + " started.";
                        case 18502: r.Tag = "vmstate"; r.Action = "VM turned off"; return "The virtual machine " + r.Who + " was turned off.";
                        case 18504: r.Tag = "vmstate"; r.Action = "VM shut down"; return "The virtual machine " + r.Who + " was shut down.";
                    }
                    return null;

                case "Cluster":
                    switch (ev.Id)
                    {
                        case 1135: return "A cluster node was removed from the cluster because the other nodes could not reach it. Check that node's network and the cluster networks.";
                        case 1069: return "A cluster resource failed. The message names the resource and role; check that resource's own logs.";
                        // Only quorum loss (1177) forces Problem; 1135 and 1069 keep Generic's tag
                        // and result.
                        case 1177: r.Result = "Problem"; r.Tag = "error"; return "The cluster lost quorum (too few nodes or witness votes), so the cluster service shut down. Bring nodes or the witness back online.";
                    }
                    return null;

                case "WSUS":
                    // Covers every ID from 12002 to 12072 whose last digit is 2, eight in all:
                    // 12032 matches, 12033 does not.
                    if (ev.Id >= 12002 && ev.Id <= 12072 && (ev.Id % 10) == 2) return "A WSUS web service is not working, so clients may not get updates or report status. Check the WSUS web site and application pool in IIS.";
                    if (ev.Id == 13042) return "WSUS self-update is not working. Check the WSUS web site in IIS.";
                    return null;

                case "ADCS":
                    // Both ADCS cases set the error tag but leave Result as NewRow set it.
                    if (ev.Id == 53) { r.Tag = "error"; return "The certificate authority denied a certificate request. The message gives the reason (often template permissions or a missing field)."; }
                    if (ev.Id == 22) { r.Tag = "error"; return "The certificate authority could not process a request because of an error. The message gives the error code."; }
                    return null;
            }
            return null;
        }

        // ------------------------------------------------------------ Guides shown from the Settings page

        public static FixGuide Guide(RoleDef r)
        {
            var steps = new List<string>();
            steps.Add("Run EventLens on the " + r.Name + " server, or add the server's name in Scan options. Your account must be an administrator there.");
            // Describes Logs, LogKeywords, Providers and SecurityIds, the same sources LoadRoles
            // reads for the role.
            var logs = new List<string>(r.Logs); foreach (string k in r.LogKeywords) logs.Add("Admin / Operational logs containing '" + k + "'");
            if (r.Providers.Length > 0) logs.Add("System and Application events from " + string.Join(", ", r.Providers));
            if (r.SecurityIds.Length > 0) logs.Add("Security events " + string.Join(", ", r.SecurityIds.Select(i => i.ToString()).ToArray()));

            var cmds = new List<string>();
            foreach (string ch in r.MustEnable)
            {
                steps.Add("The " + ch + " log is off by default. Turn it on with the command below (or in Event Viewer: right-click the log > Enable Log).");
                // For Print this gives wevtutil sl "Microsoft-Windows-PrintService/Operational"
                // /e:true.
                cmds.Add("wevtutil sl \"" + ch + "\" /e:true");
            }
            if (r.Key == "ADDS")
            {
                // These steps and auditpol commands cover the three audit settings CheckRole
                // reports for ADDS, plus a replication summary.
                steps.Add("Account lockouts, bad passwords and group changes come from the Security log. Make sure these audit settings are on in the Default Domain Controllers Policy > Advanced Audit Policy: Account Management (User Account and Security Group Management: Success) and Account Logon (Kerberos Authentication Service: Failure).");
                cmds.Add("auditpol /set /subcategory:\"User Account Management\" /success:enable /failure:enable");
                cmds.Add("auditpol /set /subcategory:\"Security Group Management\" /success:enable");
                cmds.Add("auditpol /set /subcategory:\"Kerberos Authentication Service\" /failure:enable");
                cmds.Add("repadmin /replsummary");
            }
            // Only the first keyword is used to list matching channel names on the server; Hyper-V
            // gets findstr /i "Hyper-V-VMMS".
            if (r.LogKeywords.Length > 0) cmds.Add("wevtutil el | findstr /i \"" + r.LogKeywords[0] + "\"");
            steps.Add("Rescan, then open the Services page again.");
            // The intro joins the source descriptions with CRLF and bullets, and the title is the
            // role name followed by ' logs'.
            return new FixGuide(r.Name + " logs", "EventLens reads these logs for the " + r.Name + " role:\r\n• " + string.Join("\r\n• ", logs.ToArray()), steps.ToArray(), cmds.ToArray());
        }
    }
}
