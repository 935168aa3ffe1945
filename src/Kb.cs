/*
 * Builds a static catalogue that turns an event's provider or log name plus its numeric ID into a
 * plain-language KbEntry, and links many entries to step-by-step FixGuide records. The static
 * constructor fills both tables once through five loaders. The entry loaders run before the guide
 * loader because Fx only tags keys that already exist. Lookup tries a provider key before a
 * log-name key, and Guide turns an entry's FixKey into its guide. Side tables explain logon types,
 * logon failure codes, log names and event data field names for display.
 */
using System;
using System.Collections.Generic;

namespace EventLens
{
    // Plain-language knowledge base for Windows event IDs.
    // Keyed by "ProviderName:EventID" first (most precise), falling back to "LogName:EventID".
    internal static partial class Kb
    {
        /// <summary>
        /// Keys have the form "Source:ID", such as "Service Control Manager:7034". The comparer
        /// ignores case, so "security:4624" finds "Security:4624". A writes by index, so a repeated
        /// key replaces the earlier entry. Each key holds its own KbEntry object.
        /// </summary>
        private static Dictionary<string, KbEntry> entries = new Dictionary<string, KbEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are short guide names such as "bsod" or "disk", and case is ignored. Only G writes
        /// here, and only Guide reads from outside the class.
        /// </summary>
        private static Dictionary<string, FixGuide> fixes = new Dictionary<string, FixGuide>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The key is the logon type number as decimal text, for example "10" gives the Remote
        /// Desktop row. Types 0, 1 and 6 have no row, so a TryGetValue miss has to be handled by
        /// the caller.
        /// </summary>
        public static readonly Dictionary<string, string> LogonTypes = new Dictionary<string, string> {
            {"2","Interactive - someone sat at the keyboard or console"},
            {"3","Network - connecting to a file share, printer or service over the network"},
            {"4","Batch - a scheduled task ran"},
            {"5","Service - a Windows service started under this account"},
            {"7","Unlock - someone unlocked a locked workstation"},
            {"8","Network clear text - password sent in clear text (rare, insecure)"},
            {"9","New credentials - RunAs /netonly style"},
            {"10","Remote desktop (RDP)"},
            {"11","Cached interactive - logged on with cached domain credentials (offline)"},
            {"12","Cached remote interactive - Remote Desktop logon using cached domain credentials"},
            {"13","Cached unlock - a workstation was unlocked using cached domain credentials"}
        };

        /// <summary>
        /// Keys are lowercase hex with the 0x prefix, and this dictionary uses the default
        /// case-sensitive comparer. "0xc000006a" gives "Wrong password", but "0xC000006A" only
        /// matches after it is lowercased.
        /// </summary>
        public static readonly Dictionary<string, string> FailStatus = new Dictionary<string, string> {
            {"0xc000006d","Logon failed: bad user name or authentication info"},
            {"0xc000006a","Wrong password (the user name exists)"},
            {"0xc0000064","User name does not exist"},
            {"0xc0000234","Account is locked out"},
            {"0xc0000072","Account is disabled"},
            {"0xc0000071","Password has expired"},
            {"0xc000006f","Logon attempted outside allowed hours"},
            {"0xc0000070","Not allowed to log on from this workstation"},
            {"0xc0000193","Account has expired"},
            {"0xc0000133","Clock is out of sync with the domain controller"},
            {"0xc000015b","User has not been granted this type of logon"},
            {"0xc0000224","Password must be changed at next logon"},
            {"0xc000018c","The trust relationship with the logon domain failed (secure channel problem)"}
        };

        /// <summary>
        /// Each row is a pair: [0] is the log name and [1] is its explanation. The last row's name
        /// contains '*', so it is a pattern covering many Operational logs rather than one log
        /// name.
        /// </summary>
        public static readonly string[][] LogInfo = new string[][] {
            new string[]{"System","Events from Windows itself: drivers, services, disks, shutdowns, hardware. Start here for crashes, reboots and 'the PC is slow' problems."},
            new string[]{"Application","Events from installed programs (Office, SQL Server, antivirus, your own apps). Start here when one program misbehaves."},
            new string[]{"Security","Audit trail: who logged on, failed logons, account and permission changes. Needs administrator rights. Start here for 'is someone trying to break in?'."},
            new string[]{"Setup","Windows installation and update servicing events."},
            new string[]{"Microsoft-Windows-*/Operational","Detailed logs for individual Windows features (PowerShell, Task Scheduler, RDP, Defender, DNS ...). Use 'Logs' in Scan options to include them."}
        };

        /// <summary>
        /// Runs once, before the first use of any Kb member. Static field initializers, including
        /// fieldHelp declared further down, have already run by then, so entries and fixes exist
        /// before the loaders write to them.
        /// </summary>
        static Kb()
        {
            // The System log entries come first. A later loader that repeats one of these keys
            // replaces the entry, because A assigns by index.
            LoadSystem();
            LoadNet();
            LoadSecurity();
            // This must follow the three entry loaders, because Fx silently skips keys that are
            // not present yet. Moving it earlier would leave those entries with no FixKey.
            LoadFixes();
            // This runs last for two reasons. Its closing Fx calls reuse the guide keys "disk",
            // "vss" and "domain" that LoadFixes defines, and the entries they tag are added
            // earlier in LoadMore itself.
            LoadMore();
        }

        /// <summary>
        /// Returns the entry for an event, or null. Example: log "System", provider "EventLog", id
        /// 6008 finds "EventLog:6008" on the first try. Provider "Other" with the same log and id
        /// misses, then finds "System:6008".
        /// </summary>
        public static KbEntry Lookup(string log, string prov, int id)
        {
            // A null provider becomes "". This builds a key like ":41", which matches nothing, so
            // the search moves on to the log name.
            string p = prov ?? "";
            // Any provider starting with MSSQL$ is folded onto MSSQLSERVER. For example,
            // "MSSQL$SQLEXPRESS" with 18456 looks up "MSSQLSERVER:18456" and gets the SQL login
            // entry.
            if (p.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase)) p = "MSSQLSERVER";
            KbEntry e;
            // The provider key is tried first because one ID means different things for different
            // sources. 1001 is a bugcheck for WER-SystemErrorReporting, a crash report for Windows
            // Error Reporting, and a finished scan for Defender.
            if (entries.TryGetValue(p + ":" + id, out e)) return e;
            // The fallback uses the log name. This is how keys such as "System:6005" and every
            // "Security:" key match when the provider name differs from those prefixes.
            if (entries.TryGetValue((log ?? "") + ":" + id, out e)) return e;
            return null;
        }

        /// <summary>
        /// Returns the guide for an entry's FixKey, ignoring case. It returns null for a null key,
        /// for an unknown key, or for a FixKey that no G call registered.
        /// </summary>
        public static FixGuide Guide(string key)
        {
            FixGuide g;
            // The null check comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key.
            if (key != null && fixes.TryGetValue(key, out g)) return g;
            return null;
        }

        /// <summary>
        /// Keys are event data field names, and case is ignored. Only the names listed here get
        /// specific text. FieldHelp handles everything else.
        /// </summary>
        private static readonly Dictionary<string, string> fieldHelp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"TargetUserName","The account being logged on to / acted upon."},
            {"TargetDomainName","Domain (or computer name) of that account."},
            {"SubjectUserName","The account that performed the action. SYSTEM / machine$ names are normal background activity."},
            {"SubjectDomainName","Domain of the account that performed the action."},
            {"SubjectLogonId","Session ID of the actor. Match it across events to follow one session."},
            {"TargetLogonId","Session ID created by this logon."},
            {"LogonType","How the user logged on (2 = keyboard, 3 = network, 10 = RDP ...)."},
            {"LogonProcessName","Windows component that handled the logon (e.g. User32, NtLmSsp)."},
            {"AuthenticationPackageName","Protocol used: Kerberos, NTLM or Negotiate."},
            {"IpAddress","Network address the request came from. '::1' or 127.0.0.1 means this same machine."},
            {"IpPort","Source network port."},
            {"WorkstationName","Name of the computer the user connected from."},
            {"Status","Result code. 0x0 = success; other codes explain why it failed."},
            {"SubStatus","More specific failure reason code (often the most useful one)."},
            {"FailureReason","Text description of why the logon failed."},
            {"ProcessName","Program that triggered the event."},
            {"NewProcessName","Program that was started."},
            {"ParentProcessName","Program that started it."},
            {"CommandLine","Exact command used to start the program."},
            {"ServiceName","Name of the Windows service involved."},
            {"ImagePath","Program file the service runs. Unknown paths in odd folders deserve suspicion."},
            {"ServiceType","Kind of service (user-mode, kernel driver ...)."},
            {"StartType","When the service starts: boot, auto, demand (manual) or disabled."},
            {"ObjectName","The file, key or object that was accessed."},
            {"PrivilegeList","Special rights that were granted or used."},
            {"MemberName","The account added to / removed from a group."},
            {"MemberSid","Unique ID (SID) of that account."},
            {"CallerComputerName","Computer that was sending the bad passwords that locked the account."},
            {"ShareName","Name of the network share accessed."},
            {"RelativeTargetName","File or folder path inside the share."},
            {"TaskName","Name of the scheduled task."},
            {"FaultingApplicationName","Program that crashed."},
            {"FaultingModuleName","DLL/module inside the program that actually failed (usually the real culprit)."},
            {"ExceptionCode","Windows error code for the crash (0xc0000005 = access violation)."},
            {"BugcheckCode","Blue-screen stop code. Search it online to find the cause."},
            {"param1","First parameter supplied by the program (meaning depends on the event - read the message)."},
            {"param2","Second parameter supplied by the program."},
            {"param3","Third parameter supplied by the program."},
            {"param4","Fourth parameter supplied by the program."}
        };

        /// <summary>
        /// Counts keys, not distinct titles. The disk I/O call in LoadSystem passes eight keys and
        /// adds eight to this count.
        /// </summary>
        public static int EntryCount { get { return entries.Count; } }

        /// <summary>
        /// Precondition: name must not be null, since TryGetValue throws on a null key. The result
        /// is never null; an unknown name gives "".
        /// </summary>
        public static string FieldHelp(string name)
        {
            string v;
            // The table is checked before the prefix rule, so a listed name always gets its own
            // text.
            if (fieldHelp.TryGetValue(name, out v)) return v;
            // Any name beginning with "Data", in any case, such as "Data" or "data3", gets the
            // generic unnamed-value text.
            if (name.StartsWith("Data", StringComparison.OrdinalIgnoreCase)) return "Unnamed data value - see the message text for what it means.";
            // Example: "Foo" returns the empty string, so callers can test for empty rather than
            // null.
            return "";
        }

        // ---------------- System ----------------
        private static void LoadSystem()
        {
            // Only the provider key is registered here. LoadFixes later points it at the
            // "unexpected_shutdown" guide.
            A("Unexpected restart (no clean shutdown)","The PC rebooted without shutting down cleanly: power loss, hard reset, freeze or a crash (BSOD). Look for a BugCheck (event 1001) right after boot, and check power supply, overheating and drivers.","Problem","Microsoft-Windows-Kernel-Power:41");
            // Two keys for one ID: the provider form and the System log form. The entry is found
            // whether the event names the EventLog provider or only comes from the System log.
            A("Previous shutdown was unexpected","Windows recorded that the last shutdown was not clean (crash, power loss or forced power-off). Pair with Kernel-Power 41.","Problem","EventLog:6008","System:6008");
            // Both keys get the "bsod" guide in LoadFixes. The same number under Windows Error
            // Reporting is a different entry further down.
            A("Blue screen (bugcheck) recorded","The PC crashed with a stop error and rebooted. The message holds the bugcheck code (e.g. 0x0000009f). Search that code; usually a driver, RAM or disk problem.","Problem","Microsoft-Windows-WER-SystemErrorReporting:1001","BugCheck:1001");
            A("Event Log service started (system boot)","Marks a system start-up. Useful to see when the machine booted.","Info","EventLog:6005","System:6005");
            A("Event Log service stopped (clean shutdown)","Marks a normal shutdown.","Info","EventLog:6006","System:6006");
            A("System uptime report","Daily uptime record in seconds.","Info","EventLog:6013","System:6013");
            // No log-name key is registered, so a 1074 from any provider other than User32 gets no
            // entry.
            A("Shutdown/restart was initiated","Shows which process and user restarted or shut down the PC, and the stated reason (e.g. Windows Update, user request).","Info","User32:1074");
            // The tag is chosen per entry, not per log, so this System log event is tagged
            // Security.
            A("Computer was renamed","The computer's name was changed. The message shows the old and the new name; the time is when the new name took effect (usually after a restart).","Security","EventLog:6011","System:6011");
            A("OS started","Normal start-up marker.","Info","Microsoft-Windows-Kernel-General:12");
            A("Operating system shutting down","Normal shutdown marker.","Info","Microsoft-Windows-Kernel-General:13");
            // This is the kernel's view of a clock change. The audit view is Security:4616 in
            // LoadSecurity.
            A("System time changed","The system clock was changed (by a user, time sync or VM host). Check who if unexpected.","Info","Microsoft-Windows-Kernel-General:1");
            A("Computer entering sleep","The PC went to sleep. Reason is in the message.","Info","Microsoft-Windows-Kernel-Power:42");
            A("Computer woke from sleep","The PC resumed from sleep or hibernate. Wake source is in the message.","Info","Microsoft-Windows-Power-Troubleshooter:1");
            // LoadFixes attaches this key to the "hardware" guide, alongside the WHEA keys.
            A("CPU speed limited by firmware","Firmware throttled the CPU, usually due to heat or power limits. Check cooling and power plan.","Problem","Microsoft-Windows-Kernel-Processor-Power:37");
            A("Driver failed to load","A device driver could not be loaded for a device. Update or reinstall that driver.","Problem","Microsoft-Windows-Kernel-PnP:219");
            // Both Code Integrity IDs share this wording, and LoadFixes points both at the
            // "driver" guide.
            A("Driver/code blocked (signature)","Code Integrity blocked a file that did not meet signing requirements. Check the file named in the message.","Security","Microsoft-Windows-CodeIntegrity:3033","Microsoft-Windows-CodeIntegrity:3077");
            // Service Control Manager IDs 7000 to 7034 in this group are all tagged with the
            // "service_fail" guide in LoadFixes.
            A("Service failed to start","A service did not start (logon failure, bad path or missing file). The message names the service and error.","Problem","Service Control Manager:7000");
            A("Service failed: dependency problem","A service could not start because another service it depends on failed.","Problem","Service Control Manager:7001");
            A("Service start timed out","A service took longer than 30 s to respond. Often slow disk, heavy boot load or a broken service.","Problem","Service Control Manager:7009");
            A("Service did not respond in time","A service request timed out. Frequently seen on overloaded or low-memory machines.","Problem","Service Control Manager:7011");
            A("Service hung on starting","The service stalled while starting.","Problem","Service Control Manager:7022");
            A("Service terminated with an error","The service stopped and reported an error. Read the error text in the message.","Problem","Service Control Manager:7023");
            A("Service terminated with service-specific error","The service stopped with an application-specific error code.","Problem","Service Control Manager:7024");
            A("Boot-start driver failed to load","A driver needed at boot did not load. Can cause instability.","Problem","Service Control Manager:7026");
            A("Service crashed (recovery action taken)","A service ended unexpectedly and Windows is applying its recovery action (e.g. restart).","Problem","Service Control Manager:7031");
            A("Service recovery action failed","Windows tried the recovery action for a crashed service and it failed.","Problem","Service Control Manager:7032");
            A("Service terminated unexpectedly","A service crashed. Repeated 7034 for the same service means it needs repair, update or reinstall.","Problem","Service Control Manager:7034");
            // Tagged Noise because it reports routine Running or Stopped changes. It gets no
            // guide.
            A("Service changed state (running/stopped)","Routine notice that a service entered Running or Stopped state.","Noise","Service Control Manager:7036");
            A("Service start type changed","The start type (Auto/Manual/Disabled) of a service was changed. Check who did it if unexpected.","Info","Service Control Manager:7040");
            // Gets the "new_service" guide together with the Security log IDs 4697, 4698 and 4702.
            A("New service installed","A service was installed. Verify it is expected; malware and attackers often install services.","Security","Service Control Manager:7045");
            // Eight keys share this entry. ID 129 appears under Disk, storahci and stornvme, so
            // each provider name matches on its own.
            A("Disk I/O error or retry","Windows hit a read/write problem on a disk (bad block, cable, controller or failing drive). Back up data and check SMART/health.","Problem","Disk:7","Disk:11","Disk:15","Disk:51","Disk:153","Disk:129","storahci:129","stornvme:129");
            // Both spellings of the NTFS provider are registered, so either one matches. Both get
            // the "disk" guide.
            A("File system corruption detected","NTFS found corruption on a volume. Run chkdsk and check disk health.","Problem","Ntfs:55","Microsoft-Windows-Ntfs:55");
            A("Volume checked and healthy","Informational: NTFS reports the volume is healthy.","Info","Ntfs:98","Microsoft-Windows-Ntfs:98");
            // The four WHEA-Logger IDs 17 to 20 share one entry and the "hardware" guide.
            A("Hardware error reported (WHEA)","CPU, memory, PCIe or motherboard reported a hardware fault. Possible failing hardware or overheating.","Problem","Microsoft-Windows-WHEA-Logger:17","Microsoft-Windows-WHEA-Logger:18","Microsoft-Windows-WHEA-Logger:19","Microsoft-Windows-WHEA-Logger:20");
            A("Low virtual memory","Windows ran low on memory and named the top consumers. Add RAM or fix the leaking process.","Problem","Microsoft-Windows-Resource-Exhaustion-Detector:2004");
            // Gets the "vss" guide, as does volsnap:36 added in LoadMore.
            A("Volume Shadow Copy (VSS) error","A VSS operation failed, which breaks backups and restore points. Check the VSS writers and free disk space.","Problem","VSS:8193");
            A("Backup completed","Windows Backup finished successfully.","Info","Microsoft-Windows-Backup:4");
            // This key, Application Hang:1002 and .NET Runtime:1026 all get the "app_crash" guide.
            A("Application crashed","A program crashed. The message names the app, faulting module and exception code. Repeats suggest a buggy app or bad DLL.","Problem","Application Error:1000");
            A("Application stopped responding","A program froze and was ended. Check for updates or conflicts.","Problem","Application Hang:1002");
            A(".NET application crash","A .NET app failed with an unhandled exception. The stack trace is in the message.","Problem",".NET Runtime:1026");
            // Tagged Info and left without a guide. This keeps it apart from the bugcheck 1001,
            // which has its own provider key.
            A("Crash report filed (Windows Error Reporting)","Detail record for a crash or hang. The bucket and module names help identify the cause.","Info","Windows Error Reporting:1001");
            A("Software installed successfully","Windows Installer finished an installation.","Info","MsiInstaller:11707","MsiInstaller:1033");
            A("Software installation failed","Windows Installer could not complete an install.","Problem","MsiInstaller:11708");
        }

        // ---------------- Network / app / misc ----------------
        private static void LoadNet()
        {
            // Tagged Noise, so it stands apart from the Problem entries.
            A("DCOM permission error (usually harmless)","A component lacks DCOM activation permission. Very common and typically safe to ignore unless a feature is broken.","Noise","Microsoft-Windows-DistributedCOM:10016");
            A("DCOM server did not register in time","A COM server timed out starting. Usually harmless unless it repeats for a needed app.","Noise","Microsoft-Windows-DistributedCOM:10010");
            A("DNS name resolution timed out","A DNS lookup did not complete. Check DNS server settings and connectivity.","Problem","Microsoft-Windows-DNS-Client:1014");
            // This and NETLOGON:5805 are pointed at the "domain" guide.
            A("No domain controller available","The PC could not reach a domain controller at start-up (network/DNS issue or DC down).","Problem","NETLOGON:5719");
            A("Domain session setup failed","A machine account authentication to the domain failed; secure channel may be broken.","Problem","NETLOGON:5805");
            // Three NETLOGON IDs share one Security-tagged entry with no guide.
            A("Netlogon vulnerable (Zerologon) connection","A device tried to use an insecure Netlogon secure channel. Update or fix the named device.","Security","NETLOGON:5827","NETLOGON:5828","NETLOGON:5829");
            A("IP address conflict","Another device is using the same IP address as this PC.","Problem","Tcpip:4199");
            // All four Group Policy IDs get the "domain" guide in LoadFixes.
            A("Group Policy processing problem","Group Policy failed to apply (network, DNS, permissions or SYSVOL access). Run gpupdate /force and check DC connectivity.","Problem","Microsoft-Windows-GroupPolicy:1085","Microsoft-Windows-GroupPolicy:1129","Microsoft-Windows-GroupPolicy:1058","Microsoft-Windows-GroupPolicy:1030");
            A("Windows update installed","An update installed successfully.","Info","Microsoft-Windows-WindowsUpdateClient:19");
            // Only the failure ID 20 gets the "update_fail" guide. The success ID 19 above has
            // none.
            A("Windows update failed to install","An update failed. The message contains the error code; search it.","Problem","Microsoft-Windows-WindowsUpdateClient:20");
            A("Time sync problem","The Windows Time service could not sync. Check the time source or domain hierarchy.","Problem","Microsoft-Windows-Time-Service:134");
            A("TLS/SSL fatal alert (Schannel)","A secure connection failed during the TLS handshake (protocol/cipher mismatch or bad certificate). Check the named remote and TLS settings.","Problem","Schannel:36887","Schannel:36888","Schannel:36874");
            A("AD replication topology problem","The Knowledge Consistency Checker could not build the replication topology. Check DC connectivity and sites.","Problem","NTDS KCC:1311");
            A("AD replication link failed","A domain controller could not establish a replication link with a partner. Check DNS and connectivity (repadmin /showrepl).","Problem","NTDS Replication:1925");
            A("DC has not replicated for too long","This domain controller has not replicated within the tombstone lifetime. Urgent: risk of lingering objects.","Problem","NTDS Replication:2042");
            A("Unsigned/clear-text LDAP binds","Clients are making insecure LDAP binds. Identify the clients before enforcing LDAP signing.","Security","Microsoft-Windows-ActiveDirectory_DomainService:2889");
            // Registered only under MSSQLSERVER. Lookup folds MSSQL$ provider names onto this
            // prefix. Gets the "failed_logon" guide.
            A("SQL Server login failed","A SQL login failed. The message holds the reason code and client IP. Many from one IP can be an attack.","Security","MSSQLSERVER:18456");
            A("SQL transaction log full","A database transaction log has no space. Back up the log or add space.","Problem","MSSQLSERVER:9002");
            // The tip warns that this event also appears for failed attempts, and names the events
            // that confirm a successful logon.
            A("RDP: connection reached authentication","A Remote Desktop connection reached the server and began authenticating. Windows logs this BEFORE the password is checked, so it also appears for failed attempts. The message shows user and source IP; confirm success with a 4624 logon (type 10 or 3) or LocalSessionManager event 21.","Info","Microsoft-Windows-TerminalServices-RemoteConnectionManager:1149");
            // LocalSessionManager IDs 21 to 25 each get their own entry, with no guide.
            A("RDP session logon succeeded","A Remote Desktop session logged on.","Info","Microsoft-Windows-TerminalServices-LocalSessionManager:21");
            A("RDP shell start","The desktop shell started for a Remote Desktop session.","Info","Microsoft-Windows-TerminalServices-LocalSessionManager:22");
            A("RDP session logoff","A Remote Desktop session logged off.","Info","Microsoft-Windows-TerminalServices-LocalSessionManager:23");
            A("RDP session disconnected","A Remote Desktop session was disconnected (still running).","Info","Microsoft-Windows-TerminalServices-LocalSessionManager:24");
            A("RDP session reconnected","A user reconnected to a Remote Desktop session.","Info","Microsoft-Windows-TerminalServices-LocalSessionManager:25");
            // The provider name contains a space, and it stays in the key exactly as written.
            A("Defender scan started","A malware scan began.","Info","Microsoft-Windows-Windows Defender:1000");
            A("Defender scan finished","A malware scan completed.","Info","Microsoft-Windows-Windows Defender:1001");
            A("Defender scan failed or stopped","A scan did not complete.","Problem","Microsoft-Windows-Windows Defender:1002","Microsoft-Windows-Windows Defender:1005");
            // This entry and the two below share the "malware" guide: seven Defender IDs in all.
            A("Malware detected by Defender","Defender found a threat. Check the name, path and whether it was removed.","Security","Microsoft-Windows-Windows Defender:1116","Microsoft-Windows-Windows Defender:1006");
            A("Defender took action on malware","Defender quarantined or removed a threat.","Security","Microsoft-Windows-Windows Defender:1117","Microsoft-Windows-Windows Defender:1007");
            A("Defender could not clean threat","Defender failed to remediate a threat. Investigate manually.","Security","Microsoft-Windows-Windows Defender:1008","Microsoft-Windows-Windows Defender:1118","Microsoft-Windows-Windows Defender:1119");
            A("Defender definitions updated","Antivirus signatures updated.","Info","Microsoft-Windows-Windows Defender:2000");
            A("Defender definition update failed","Signatures could not update. Check connectivity/WSUS.","Problem","Microsoft-Windows-Windows Defender:2001");
            A("Defender real-time protection turned off","Real-time protection was disabled. Confirm it was intentional.","Security","Microsoft-Windows-Windows Defender:5001");
            A("Defender settings changed","A Defender configuration value changed. Verify who and why.","Security","Microsoft-Windows-Windows Defender:5007");
            A("AppLocker blocked a program","AppLocker blocked an executable or DLL per policy.","Security","Microsoft-Windows-AppLocker:8004");
            A("PowerShell script block logged","Records PowerShell code that ran. Review for suspicious or encoded commands.","Info","Microsoft-Windows-PowerShell:4104");
            // Keyed under "Security". It matches a provider of that name or, through the fallback,
            // any 1102 in the Security log. Gets the "log_cleared" guide.
            A("Security audit log was cleared","Someone cleared the Security log. Treat as suspicious unless planned; see who did it in the details.","Security","Security:1102");
            // A different provider and ID for a cleared log. It also gets the "log_cleared" guide.
            A("An event log was cleared","A log was cleared. Check who and why.","Security","Microsoft-Windows-Eventlog:104");
            A("Event logging service shut down","The Security event logging service stopped. Normal at shutdown; suspicious otherwise.","Security","Security:1100");
            A("Audit events were dropped","Security auditing could not keep up and lost events.","Problem","Security:1101");
        }

        // ---------------- Security audit log ----------------
        private static void LoadSecurity()
        {
            A("Windows starting up (audit)","Audit marker for system start.","Info","Security:4608");
            A("Windows shutting down (audit)","Audit marker for system shutdown.","Info","Security:4609");
            // The numbers in the tip are LogonTypes keys, and that table gives the full wording
            // for each.
            A("Successful logon","An account logged on. Logon Type tells how: 2 = at keyboard, 3 = network, 10 = RDP, 5 = service. Most 4624 events are normal.","Info","Security:4624");
            // The failure reason comes from Status and SubStatus codes such as those in
            // FailStatus. Gets the "failed_logon" guide with 4771, 4776 and SQL 18456.
            A("FAILED logon","A logon attempt failed. See the reason below. Many failures from one source can mean password guessing; from one user, a stale saved password.","Security","Security:4625");
            A("Logoff","An account logged off.","Noise","Security:4634");
            A("User-initiated logoff","A user signed out on purpose.","Noise","Security:4647");
            A("Logon with explicit credentials","A process used alternate credentials (RunAs, mapped drive, scheduled task). Normal, but also used in lateral movement.","Info","Security:4648");
            A("Special privileges assigned to logon","An administrator-level account logged on. Expected for admins; unexpected for normal users.","Info","Security:4672");
            A("Sensitive privilege used","A privileged operation was attempted by an account.","Info","Security:4673");
            A("New process created","A program started (needs process auditing on). Useful for forensic tracing.","Info","Security:4688");
            // 4697, 4698 and 4702 below join SCM 7045 under the "new_service" guide.
            A("Service installed on the system","A service was installed. Verify it is expected.","Security","Security:4697");
            A("Scheduled task created","A scheduled task was created. Check for persistence mechanisms.","Security","Security:4698");
            A("Scheduled task updated","A scheduled task was modified.","Security","Security:4702");
            A("Token privileges adjusted","Privileges on a security token were enabled or disabled.","Noise","Security:4703");
            // One entry covers both the grant ID and the removal ID.
            A("User right assigned/removed","A user right (e.g. log on locally, debug programs) was granted or removed.","Security","Security:4704","Security:4705");
            // This is the audit counterpart of Kernel-General:1 from LoadSystem.
            A("System time changed (audit)","The system clock was changed.","Security","Security:4616");
            A("Audit policy changed","The system audit policy was modified. Confirm it was authorized.","Security","Security:4719");
            A("User account created","A new local or domain user account was created.","Security","Security:4720");
            A("User account enabled","An account was re-enabled.","Security","Security:4722");
            A("Password change attempted","A user tried to change their own password.","Info","Security:4723");
            A("Password reset attempted","An administrator reset an account password.","Security","Security:4724");
            A("User account disabled","An account was disabled.","Security","Security:4725");
            A("User account deleted","An account was deleted.","Security","Security:4726");
            // Three group-add IDs share this wording. The matching removals are 4729, 4733 and
            // 4757 below.
            A("Member added to a security group","Someone was added to a group (check admin groups carefully).","Security","Security:4728","Security:4732","Security:4756");
            A("Member removed from a security group","Someone was removed from a group.","Security","Security:4729","Security:4733","Security:4757");
            A("User account changed","Properties of an account were modified.","Security","Security:4738");
            A("Domain policy changed","A domain policy (e.g. password policy) was modified.","Security","Security:4739");
            A("Computer account created/changed/deleted","A computer account in the domain was created, changed or deleted.","Security","Security:4741","Security:4742","Security:4743");
            // The only key tagged with the "lockout" guide. FieldHelp explains the
            // CallerComputerName field named in the tip.
            A("Account LOCKED OUT","An account was locked after too many bad passwords. 'Caller Computer Name' shows where the bad attempts came from.","Security","Security:4740");
            A("Account unlocked","A locked account was unlocked.","Info","Security:4767");
            A("Kerberos ticket (TGT) requested","A domain logon requested a Kerberos ticket. Failures show the reason code.","Info","Security:4768");
            A("Kerberos service ticket requested","A user asked for access to a service.","Noise","Security:4769");
            // This and NTLM 4776 are both pointed at the "failed_logon" guide.
            A("Kerberos pre-authentication failed","A domain login failed Kerberos pre-auth (usually wrong password).","Security","Security:4771");
            A("NTLM credential validation","A domain controller or local machine validated credentials via NTLM. Error code shows success/failure reason.","Info","Security:4776");
            A("RDP/terminal session reconnected (audit)","A user reconnected to a session.","Info","Security:4778");
            A("RDP/terminal session disconnected (audit)","A user disconnected from a session.","Info","Security:4779");
            A("Workstation locked","A user locked the workstation.","Noise","Security:4800");
            A("Workstation unlocked","A user unlocked the workstation.","Noise","Security:4801");
            A("Local group membership enumerated","A process listed members of a local group. Common in normal software, also used in reconnaissance.","Noise","Security:4798","Security:4799");
            A("Directory object modified","An Active Directory object was changed. Review who and what.","Security","Security:5136");
            A("Windows Firewall rule changed","A firewall exception was added, modified or deleted.","Security","Security:4946","Security:4947","Security:4948");
            A("Network share accessed","A file share or file on a share was accessed.","Info","Security:5140","Security:5145");
            // Four high-volume Filtering Platform IDs share one Noise entry.
            A("Network connection allowed/blocked (Filtering Platform)","Very high-volume firewall audit events. Usually noise unless investigating traffic.","Noise","Security:5152","Security:5156","Security:5157","Security:5158");
            A("New external device recognized (e.g. USB)","A new USB or external device was plugged in and recognized.","Security","Security:6416");
            A("Object permissions changed","Permissions on a file, key or object were changed.","Security","Security:4670");
        }

        // ---------------- Guided fixes ----------------
        private static void LoadFixes()
        {
            {
            // p is the guide key, v the title, r the explanation, t the ordered steps and c the
            // commands. They are passed to G in that order as key, title, why, steps and cmds.
            string p = "unexpected_shutdown";
            string v = "Unexpected restarts / power loss";
            string r = "The machine stopped without a normal shutdown. This is almost always power, heat, a crash or someone holding the power button.";
            string[] t = new string[]{"Check whether a blue screen came with it: look for event 1001 (BugCheck) in the System log just after the restart.","If there is no BugCheck, suspect power: check the power cable, UPS/battery, and whether the PC was manually powered off.","Check temperatures. Dust, a dead fan or a throttled CPU (Kernel-Processor-Power 37) can cause thermal shutdowns.","Update BIOS/firmware, chipset and graphics drivers.","If it repeats, run a memory test (Windows Memory Diagnostic) and a disk health check."};
            // Commands are stored as display text. The PowerShell @{...} hashtable is ordinary
            // characters inside the C# string.
            string[] c = new string[]{"mdsched.exe","Get-PhysicalDisk | Select FriendlyName,HealthStatus","powercfg /energy","Get-WinEvent -FilterHashtable @{LogName='System';Id=41} -MaxEvents 10"};
            G(p, v, r, t, c);
            // Kernel-Power 41 plus both keys of the 6008 entry, so the guide appears whether the
            // provider or the log name matched.
            Fx(p, "Microsoft-Windows-Kernel-Power:41","EventLog:6008","System:6008");
            }
            {
            string p = "bsod";
            string v = "Blue screen (BugCheck)";
            string r = "Windows hit an error it could not recover from and stopped to protect data. The BugCheck code in the message points to the cause.";
            // In these regular string literals "\\" is one backslash, so the path reads
            // C:\Windows\Minidump.
            string[] t = new string[]{"Open the event and copy the bugcheck code (for example 0x0000009f or 0x0000007e).","Search the code online together with 'Windows bugcheck' to see what it means (driver, memory, disk ...).","Note the last driver or update installed before the first crash; uninstall or roll it back.","Update the graphics, storage and network drivers from the PC maker, not from generic sites.","Run sfc and DISM to repair system files, then test RAM with Windows Memory Diagnostic.","Analyse the dump with WinDbg or WhoCrashed if crashes continue (C:\\Windows\\Minidump)."};
            string[] c = new string[]{"sfc /scannow","DISM /Online /Cleanup-Image /RestoreHealth","mdsched.exe","dir C:\\Windows\\Minidump"};
            G(p, v, r, t, c);
            Fx(p, "Microsoft-Windows-WER-SystemErrorReporting:1001","BugCheck:1001");
            }
            {
            string p = "disk";
            string v = "Disk or file system errors";
            string r = "Disk errors mean Windows had trouble reading or writing data. This can come before total drive failure, so treat it as urgent.";
            string[] t = new string[]{"Back up important data immediately.","Check drive health (SMART). Reallocated or pending sectors mean the drive is dying.","Run a file system check: chkdsk /scan (online) and, if needed, chkdsk /f at next boot.","Reseat or replace the SATA/NVMe cable or controller if the same disk keeps failing.","Replace the drive if errors continue."};
            string[] c = new string[]{"Get-PhysicalDisk | Select FriendlyName,HealthStatus,OperationalStatus","chkdsk C: /scan"};
            G(p, v, r, t, c);
            // Ten keys: all eight disk I/O keys plus both NTFS corruption keys. Disk:157 and
            // Disk:52 join later in LoadMore.
            Fx(p, "Disk:7","Disk:11","Disk:15","Disk:51","Disk:153","Disk:129","storahci:129","stornvme:129","Ntfs:55","Microsoft-Windows-Ntfs:55");
            }
            {
            string p = "hardware";
            string v = "Hardware error (WHEA)";
            string r = "The CPU, memory or bus reported a hardware-level fault. Windows corrected or logged it; repeated reports point to failing hardware or overheating.";
            string[] t = new string[]{"Open the event details and note the component (processor, PCI Express, memory).","Check temperatures and fans; clean dust.","Update BIOS and chipset drivers.","Remove overclock settings and test one RAM stick at a time.","Contact the hardware vendor if the errors keep coming."};
            string[] c = new string[]{"mdsched.exe","Get-WinEvent -FilterHashtable @{LogName='System';ProviderName='Microsoft-Windows-WHEA-Logger'} -MaxEvents 20"};
            G(p, v, r, t, c);
            // Adds Kernel-Processor-Power:37 to the four WHEA keys, so CPU throttling shares the
            // hardware guide.
            Fx(p, "Microsoft-Windows-WHEA-Logger:17","Microsoft-Windows-WHEA-Logger:18","Microsoft-Windows-WHEA-Logger:19","Microsoft-Windows-WHEA-Logger:20","Microsoft-Windows-Kernel-Processor-Power:37");
            }
            {
            string p = "service_fail";
            string v = "Service failed or crashed";
            string r = "A Windows service did not start or stopped unexpectedly. Whatever depends on that service will be broken until it runs.";
            string[] t = new string[]{"Read the message to find the service name and the error text.","Open Services (services.msc), find it, and try Start. Note any error code.","On the Log On tab, check the service account: expired passwords and missing 'Log on as a service' rights are common causes.","On the Dependencies tab, make sure everything it needs is running.","If it crashes repeatedly (7031/7034), repair or reinstall the software that owns the service and install updates."};
            // Angle-bracket names such as <ServiceName> are literal text inside the command
            // strings.
            string[] c = new string[]{"services.msc","Get-Service | Where Status -eq 'Stopped' | Where StartType -eq 'Automatic'","sc.exe qc <ServiceName>","Restart-Service <ServiceName>"};
            G(p, v, r, t, c);
            // Eleven SCM IDs. 7036, 7040 and 7045 are left out: 7045 goes to "new_service", and
            // the other two get no guide.
            Fx(p, "Service Control Manager:7000","Service Control Manager:7001","Service Control Manager:7009","Service Control Manager:7011","Service Control Manager:7022","Service Control Manager:7023","Service Control Manager:7024","Service Control Manager:7026","Service Control Manager:7031","Service Control Manager:7032","Service Control Manager:7034");
            }
            {
            string p = "app_crash";
            string v = "Application crashes and hangs";
            string r = "A program crashed. The 'faulting module' in the message is the file that actually failed, and tells you whether the app itself or a third-party DLL is to blame.";
            string[] t = new string[]{"Open the event and note the Faulting application and Faulting module names.","If the module belongs to the app, update or repair that app.","If the module is a shared DLL (for example a driver, antivirus or plug-in), update or remove that component.","Install pending Windows and .NET updates.","Run sfc /scannow, then try the app in a clean boot to rule out conflicts."};
            string[] c = new string[]{"sfc /scannow","appwiz.cpl","Get-WinEvent -FilterHashtable @{LogName='Application';ProviderName='Application Error'} -MaxEvents 10"};
            G(p, v, r, t, c);
            Fx(p, "Application Error:1000","Application Hang:1002",".NET Runtime:1026");
            }
            {
            string p = "failed_logon";
            string v = "Failed logons / possible password guessing";
            string r = "Failed logons are normal in small numbers (typos, old saved passwords). Many failures from one address, or against many different accounts, can be an attack.";
            string[] t = new string[]{"Open a 4625 event and read the Failure reason, Account and From IP.","'Wrong password' on a real account usually means a mistyped or stale password (mapped drives, services, phones).","'User does not exist' repeated across many names suggests guessing. Check the source IP.","If the source is on the internet, block it at the firewall and make sure RDP is not exposed directly.","Enforce an account lockout policy and MFA for remote access."};
            string[] c = new string[]{"Get-WinEvent -FilterHashtable @{LogName='Security';Id=4625} -MaxEvents 50","net accounts","New-NetFirewallRule -DisplayName 'Block bad IP' -Direction Inbound -RemoteAddress <IP> -Action Block"};
            G(p, v, r, t, c);
            // One guide for four failure sources: Security 4625, 4771 and 4776 and SQL Server
            // 18456.
            Fx(p, "Security:4625","Security:4771","Security:4776","MSSQLSERVER:18456");
            }
            {
            string p = "lockout";
            string v = "Account lockouts";
            string r = "An account was locked by too many wrong passwords. The 'Caller Computer Name' tells you which machine is sending the bad password.";
            string[] t = new string[]{"Open the 4740 event and read Caller Computer Name.","Go to that computer and look for stale credentials: mapped drives, scheduled tasks, services, saved RDP or phone mail apps.","Update or remove the stale password, then unlock the account.","If the caller is unknown or external, treat as an attack and block the source."};
            string[] c = new string[]{"net user <username> /domain","Unlock-ADAccount -Identity <username>","Get-WinEvent -FilterHashtable @{LogName='Security';Id=4740} -MaxEvents 20"};
            G(p, v, r, t, c);
            Fx(p, "Security:4740");
            }
            {
            string p = "log_cleared";
            string v = "Event log was cleared";
            string r = "Clearing a log erases evidence. It is a classic step after a break-in, but also done by admins during maintenance.";
            string[] t = new string[]{"Open the 1102 / 104 event and read who cleared it and when.","Check whether that matches a planned change. If not, treat it as a security incident.","Review other Security events around that time (new accounts, new services, logons).","Forward logs to a central server so they cannot be erased locally."};
            string[] c = new string[]{"wevtutil el","Get-WinEvent -FilterHashtable @{LogName='Security';Id=1102}"};
            G(p, v, r, t, c);
            // Both the Security 1102 key and the Eventlog 104 key point here.
            Fx(p, "Security:1102","Microsoft-Windows-Eventlog:104");
            }
            {
            string p = "new_service";
            string v = "New service or scheduled task installed";
            string r = "Attackers and some malware install services or tasks to survive reboots. Most are legitimate software installs, so verify each one.";
            string[] t = new string[]{"Open the event and note the service name and file path.","Normal installs live in Program Files or Windows\\System32. Unknown names in Temp, AppData or ProgramData are suspicious.","Check whether you or a colleague just installed software.","If suspicious, stop and disable the service, then scan with Defender and investigate."};
            string[] c = new string[]{"sc.exe qc <ServiceName>","Get-Service <ServiceName> | Format-List *","Get-ScheduledTask | Where State -ne 'Disabled'"};
            G(p, v, r, t, c);
            // Service and task creation events share this guide, across the SCM provider and the
            // Security log.
            Fx(p, "Service Control Manager:7045","Security:4697","Security:4698","Security:4702");
            }
            {
            string p = "update_fail";
            string v = "Windows Update failures";
            string r = "An update could not install. The error code in the message identifies why (corruption, disk space, network, conflicting software).";
            string[] t = new string[]{"Copy the error code (like 0x80070005) from the event message and search for it.","Free at least 10 GB on the system drive.","Run the Windows Update troubleshooter.","Repair system files with DISM and sfc, then retry.","Reset update components if it still fails."};
            string[] c = new string[]{"DISM /Online /Cleanup-Image /RestoreHealth","sfc /scannow","Get-WindowsUpdateLog","Restart-Service wuauserv"};
            G(p, v, r, t, c);
            // Only the failure ID gets this guide. Successful update events are left without one.
            Fx(p, "Microsoft-Windows-WindowsUpdateClient:20");
            }
            {
            string p = "domain";
            string v = "Domain, DNS and Group Policy problems";
            string r = "Many domain problems come down to the PC being unable to find or trust a domain controller: DNS, network, time or a broken secure channel.";
            // "\\\\domain\\SYSVOL" becomes \\domain\SYSVOL once the escapes are applied.
            string[] t = new string[]{"Check the PC has a network connection and that DNS points to a domain controller, not a public DNS.","Verify the clock is within 5 minutes of the domain controller.","Test the secure channel with nltest; repair it if it fails.","Run gpupdate /force and read gpresult for policies that failed.","Make sure the PC can reach SYSVOL (\\\\domain\\SYSVOL)."};
            string[] c = new string[]{"ipconfig /all","nltest /sc_verify:<domain>","gpupdate /force","gpresult /r","w32tm /query /status"};
            G(p, v, r, t, c);
            // Eleven keys across Group Policy, NETLOGON, DNS client, NTDS and Time-Service.
            // LoadMore adds three more to this guide.
            Fx(p, "Microsoft-Windows-GroupPolicy:1085","Microsoft-Windows-GroupPolicy:1129","Microsoft-Windows-GroupPolicy:1058","Microsoft-Windows-GroupPolicy:1030","NETLOGON:5719","NETLOGON:5805","Microsoft-Windows-DNS-Client:1014","NTDS KCC:1311","NTDS Replication:1925","NTDS Replication:2042","Microsoft-Windows-Time-Service:134");
            }
            {
            string p = "malware";
            string v = "Malware detected";
            string r = "Defender found a threat. If it says 'removed' or 'quarantined' the immediate risk is handled, but you still need to find how it arrived.";
            string[] t = new string[]{"Open the event and note the threat name, file path and the action taken.","If remediation failed, run a full offline scan.","Check which user/process dropped the file and whether other machines show the same threat.","Change passwords used on this machine if it was an info-stealer.","Keep definitions updated and review the Defender protection history."};
            string[] c = new string[]{"Update-MpSignature","Start-MpScan -ScanType FullScan","Start-MpWDOScan","Get-MpThreatDetection"};
            G(p, v, r, t, c);
            // Seven Defender IDs from the three malware entries in LoadNet.
            Fx(p, "Microsoft-Windows-Windows Defender:1116","Microsoft-Windows-Windows Defender:1006","Microsoft-Windows-Windows Defender:1117","Microsoft-Windows-Windows Defender:1007","Microsoft-Windows-Windows Defender:1008","Microsoft-Windows-Windows Defender:1118","Microsoft-Windows-Windows Defender:1119");
            }
            {
            string p = "memory";
            string v = "Low memory";
            string r = "Windows ran short of RAM or virtual memory. This causes slowness, crashes and failing services.";
            string[] t = new string[]{"Open the event; it lists the top memory-consuming programs.","Close or fix the program with the largest commit (often a leak).","Make sure the page file is system-managed and the drive has free space.","Add RAM if the machine is regularly near its limit."};
            // \" puts literal double quotes into the find command.
            string[] c = new string[]{"Get-Process | Sort WorkingSet -Desc | Select -First 10 Name,WorkingSet","systeminfo | find \"Memory\""};
            G(p, v, r, t, c);
            Fx(p, "Microsoft-Windows-Resource-Exhaustion-Detector:2004");
            }
            {
            string p = "driver";
            string v = "Driver problems";
            string r = "A driver failed to load or was blocked. The related device may not work, and unstable drivers cause blue screens.";
            string[] t = new string[]{"Find the device named in the message in Device Manager.","Update the driver from the PC or device maker; if it started after an update, roll it back.","Uninstall the device and reboot to let Windows reinstall it.","If a signature block (Code Integrity) is reported, make sure the driver is genuine and signed."};
            string[] c = new string[]{"devmgmt.msc","pnputil /enum-drivers","driverquery /v"};
            G(p, v, r, t, c);
            // The Kernel-PnP load failure and both Code Integrity block IDs share this guide.
            Fx(p, "Microsoft-Windows-Kernel-PnP:219","Microsoft-Windows-CodeIntegrity:3033","Microsoft-Windows-CodeIntegrity:3077");
            }
            {
            string p = "vss";
            string v = "Backup / shadow copy errors";
            string r = "Volume Shadow Copy powers restore points and most backups. Errors usually mean low disk space or a stuck VSS writer.";
            string[] t = new string[]{"Make sure the drive has at least 15% free space.","List VSS writers and look for any in a failed state.","Restart the Volume Shadow Copy and related services.","Re-run the backup."};
            string[] c = new string[]{"vssadmin list writers","vssadmin list shadowstorage","Restart-Service VSS"};
            G(p, v, r, t, c);
            // Only VSS:8193 is tagged here. volsnap:36 is added at the end of LoadMore.
            Fx(p, "VSS:8193");
            }
        }

        // ---------------- Additional entries and guides ----------------
        private static void LoadMore()
        {
            // Disk and storage
            A("Disk removed unexpectedly","A disk or USB drive disappeared without being safely removed (cable, power or failing device).","Problem","Disk:157");
            // Its key gets the "disk" guide in the Fx call at the end of this method.
            A("Drive predicts it will fail (SMART)","The drive's own health monitoring says failure is likely soon. Back up immediately and replace the drive.","Problem","Disk:52");
            // Tagged with the "vss" guide at the end of this method.
            A("Shadow copy storage limit reached","Volume Shadow Copy ran out of allowed space and shadow copies were deleted. Restore points and backups may be incomplete.","Problem","volsnap:36");

            // Network / domain
            A("Network connected","A network connection came up. Useful to correlate with 'no network' complaints.","Info","Microsoft-Windows-NetworkProfile:10000");
            // Paired with 10000 above. Only the disconnect is tagged Problem, and neither gets a
            // guide.
            A("Network disconnected","A network connection went down. Repeated disconnects point to cable, Wi-Fi, driver or switch problems.","Problem","Microsoft-Windows-NetworkProfile:10001");
            A("Wi-Fi connection failed","The wireless adapter could not connect to the network. Check the password, signal and adapter driver.","Problem","Microsoft-Windows-WLAN-AutoConfig:8002");
            A("Wi-Fi connected","The wireless adapter connected to a network.","Info","Microsoft-Windows-WLAN-AutoConfig:8001");
            // Joins the "domain" guide at the end of this method.
            A("Domain: computer failed to authenticate","A computer could not authenticate to this domain controller, usually a broken machine account or secure channel.","Problem","NETLOGON:5722");
            // This entry and 4015 below both join the "domain" guide at the end of this method.
            A("DNS server waiting for Active Directory","The DNS server started before Active Directory was ready and is waiting. Usually clears itself; if it persists, check AD services.","Problem","Microsoft-Windows-DNS-Server-Service:4013");
            A("DNS server hit a critical directory error","The DNS service could not read zone data from Active Directory. Check AD health and replication.","Problem","Microsoft-Windows-DNS-Server-Service:4015");

            // Applications
            A("IIS application pool crashed","A worker process for a website's application pool ended unexpectedly. The site may return errors or restart.","Problem","WAS:5009");
            // 5002 and 5009 share the "iis_apppool" guide defined below.
            A("IIS application pool disabled after failures","IIS stopped an application pool because it kept failing (rapid-fail protection). The website is down until it is restarted.","Problem","WAS:5002");
            // IDs 823, 824 and 825 each get their own entry, and all three point to the
            // "sql_corruption" guide below.
            A("SQL Server I/O error (823)","SQL Server hit a disk read/write error. This often means failing storage. Check the disk and run DBCC CHECKDB.","Problem","MSSQLSERVER:823");
            A("SQL Server consistency error (824)","SQL Server found a logical consistency problem, which often indicates corruption. Run DBCC CHECKDB and consider restoring from backup.","Problem","MSSQLSERVER:824");
            A("SQL Server read retry (825)","A read succeeded only after retries. This is an early warning of storage trouble.","Problem","MSSQLSERVER:825");
            // Like 17806 below, this one gets no guide.
            A("SQL Server filegroup is full","A database ran out of space. Add space or clean up data.","Problem","MSSQLSERVER:1105");
            A("SQL Server SSPI handshake failed","A client could not authenticate to SQL Server over Windows authentication (Kerberos/SPN or time problem).","Problem","MSSQLSERVER:17806");

            // Security and policy
            A("Firewall rule added","A Windows Firewall rule was added. Confirm it was intentional.","Security","Microsoft-Windows-Windows Firewall With Advanced Security:2004");
            // The firewall provider name has several spaces, and all of them stay in the key.
            A("Firewall rule changed","A Windows Firewall rule was modified. Confirm it was intentional.","Security","Microsoft-Windows-Windows Firewall With Advanced Security:2005");
            A("Firewall rule deleted","A Windows Firewall rule was removed. Confirm it was intentional.","Security","Microsoft-Windows-Windows Firewall With Advanced Security:2006");
            // Gets the "profile" guide defined below.
            A("Temporary user profile in use","Windows could not load the user's profile and signed them in with a temporary one, so settings and files seem to be missing.","Problem","Microsoft-Windows-User Profiles Service:1511");

            // Security audit log
            A("Account name changed","A user account was renamed.","Security","Security:4781");
            A("Directory object created","An Active Directory object was created.","Security","Security:5137");
            A("Directory object deleted","An Active Directory object was deleted. Review who and why.","Security","Security:5141");
            A("Special groups assigned to a logon","A logon by an account that belongs to a special (privileged) group was recorded.","Info","Security:4964");
            // Four access-audit IDs share one Noise entry.
            A("File or object access (audit)","A file or object was accessed. This is high-volume and only useful if you are auditing specific files.","Noise","Security:4663","Security:4656","Security:4658","Security:4690");

            // Guided fixes
            {
            // No Fx call names this key, so no entry's FixKey points here. Guide returns it when
            // asked for "audit_off" directly.
            string p = "audit_off";
            string v = "Logon events missing: turn on auditing";
            string r = "If the Security log has no logon events (4624/4625) the usual reason is that auditing is switched off, not that nobody logged on.";
            string[] t = new string[]{"Make sure the Security log was included in Scan options and EventLens runs as Administrator.","Check the current audit policy with the command below.","Enable Logon auditing: Local Security Policy > Advanced Audit Policy > Logon/Logoff > Audit Logon (Success and Failure).","On domain PCs, set the same in a Group Policy so it applies to every machine.","Rescan after some activity has happened."};
            // Each \" adds a literal quote around the bracketed argument given to auditpol.
            string[] c = new string[]{"auditpol /get /category:\"{69979849-797A-11D9-BED3-505054503030}\"","auditpol /set /subcategory:\"{0CCE9215-69AE-11D9-BED3-505054503030}\" /success:enable /failure:enable","secpol.msc"};
            G(p, v, r, t, c);
            }
            {
            string p = "sql_corruption";
            string v = "SQL Server storage or corruption errors";
            string r = "Errors 823, 824 and 825 mean SQL Server could not read data reliably. Treat as urgent because the cause is often failing storage.";
            string[] t = new string[]{"Check the Windows System log for Disk/Ntfs errors at the same time.","Run DBCC CHECKDB on the affected database during a quiet period.","Take a full backup now if the database is still readable.","If corruption is confirmed, restore from the last good backup rather than repairing with data loss.","Check the storage health, cabling or SAN path."};
            string[] c = new string[]{"DBCC CHECKDB ('YourDatabase') WITH NO_INFOMSGS","Get-PhysicalDisk | Select FriendlyName,HealthStatus"};
            G(p, v, r, t, c);
            // These keys were added earlier in this method, so Fx finds them.
            Fx(p, "MSSQLSERVER:823","MSSQLSERVER:824","MSSQLSERVER:825");
            }
            {
            string p = "iis_apppool";
            string v = "IIS application pool failures";
            string r = "An application pool is the process that runs your website code. If it keeps crashing IIS disables it and the site goes down.";
            string[] t = new string[]{"Open IIS Manager and find the pool named in the event.","Start the pool again and watch whether it stops straight away.","Check the Application log for .NET Runtime or Application Error events at the same time; they name the real error.","Review recent code or configuration deployments and roll back if needed.","Check the pool's identity account (expired password or missing rights)."};
            string[] c = new string[]{"Start-WebAppPool -Name <PoolName>","Get-WebAppPoolState -Name <PoolName>","inetmgr"};
            G(p, v, r, t, c);
            // Both WAS keys were registered above in this method.
            Fx(p, "WAS:5009","WAS:5002");
            }
            {
            string p = "profile";
            string v = "Temporary user profile";
            string r = "Windows could not load the user's normal profile, so they get a blank temporary one. Their files are normally still safe.";
            string[] t = new string[]{"Do not delete the user's profile folder.","Check the profile folder and its registry key (ProfileList) for a '.bak' duplicate of the user's SID.","Make sure the disk has free space and the profile folder permissions are intact.","Fix the registry entry or restore from backup, then have the user sign out and back in."};
            // The regedit string includes its registry path in parentheses as display text. Each
            // "\\" becomes one backslash.
            string[] c = new string[]{"whoami /user","dir C:\\Users","regedit.exe  (HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList)"};
            G(p, v, r, t, c);
            Fx(p, "Microsoft-Windows-User Profiles Service:1511");
            }
            // These keys come from the A calls at the top of this method. The guide key comes from
            // LoadFixes, which has already run.
            Fx("disk", "Disk:157","Disk:52");
            // Adds the shadow copy storage entry to the existing "vss" guide.
            Fx("vss", "volsnap:36");
            // The NETLOGON and DNS server keys added above join the existing "domain" guide.
            Fx("domain", "NETLOGON:5722","Microsoft-Windows-DNS-Server-Service:4013","Microsoft-Windows-DNS-Server-Service:4015");
        }
    }
}
