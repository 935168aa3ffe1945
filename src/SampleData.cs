/*
 * Builds an in-memory list of sample Windows event rows from the System, Application and Security
 * logs, with every timestamp set relative to the current time. Generate is the entry point: it
 * resets the shared random generator and row list, then calls Ev directly or through Logon for
 * each event. Ev fills one row, renders its event XML from name/value pairs and appends it to the
 * shared list. Once every event is added, Generate sorts the rows newest first and numbers them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace EventLens
{
    // Realistic sample security-incident dataset so the app works (and looks full)
    // with no log folder. Built in memory.
    internal static class SampleData
    {
        /// <summary>
        /// Written into Computer on every row, and used as the target domain of the lockout event.
        /// </summary>
        private const string Host = "DEMO-PC01";
        /// <summary>
        /// Reseeded with 42 on each Generate call, so the random draws repeat from run to run.
        /// Timestamps still move because they are offsets from DateTime.Now.
        /// </summary>
        private static Random rnd;
        /// <summary>
        /// Set only by Generate. Ev and Logon append to it, so they rely on Generate having run
        /// first.
        /// </summary>
        private static List<EvRow> list;

        /// <summary>
        /// Summary is the first line of msg, trimmed. For the Logon messages, splitting "...logged
        /// on.\r\nLogon Type..." on '\n' leaves a trailing '\r', and Trim removes it. kv holds
        /// alternating element names and values.
        /// </summary>
        private static EvRow Ev(DateTime t, string level, string log, string src, int id, string msg, params string[] kv)
        {
            var e = new EvRow
            {
                Time = t, Level = level, Log = log, Source = src, Id = id, Computer = Host,
                Message = msg, Summary = msg.Split('\n')[0].Trim()
            };
            var x = new StringBuilder();
            // The provider name and the values are HTML-encoded, but the Data names in kv are
            // inserted as given.
            x.Append("<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"" + WebUtility.HtmlEncode(src) + "\"/><EventID>" + id + "</EventID></System><EventData>");
            // Reads kv in pairs. With 4 items, i takes 0 and 2. With 5 items, the last one has no
            // partner and is skipped.
            for (int i = 0; i + 1 < kv.Length; i += 2) x.Append("<Data Name=\"" + kv[i] + "\">" + WebUtility.HtmlEncode(kv[i + 1]) + "</Data>");
            x.Append("</EventData></Event>");
            e.Xml = x.ToString();
            // Every row ends up in the shared list, whether or not the caller uses the return
            // value.
            list.Add(e);
            return e;
        }

        /// <summary>
        /// Returns a random time between now and maxHoursAgo hours earlier. For example, a draw of
        /// 0.5 with 72 hours gives 2160 minutes, which is 36 hours before now.
        /// </summary>
        private static DateTime Rand(DateTime now, double maxHoursAgo)
        { return now.AddMinutes(-rnd.NextDouble() * maxHoursAgo * 60); }

        public static List<EvRow> Generate()
        {
            // Resetting here means a second call starts from an empty list instead of adding to
            // the old rows.
            rnd = new Random(42);
            list = new List<EvRow>();
            DateTime now = DateTime.Now;

            // ---------------- System log: crashes / reboots ----------------
            DateTime crashAt = now.AddHours(-5.5);
            // The unexpected reboot at 5.5 hours ago; the two follow-up events below are placed
            // relative to it.
            Ev(crashAt, "Critical", "System", "Microsoft-Windows-Kernel-Power", 41, "The system has rebooted without cleanly shutting down first. This error could be caused if the system stopped responding, crashed, or lost power unexpectedly.", "BugcheckCode", "159", "PowerButtonTimestamp", "0");
            // A couple of minutes later the machine is back and logs the
            // unexpected shutdown and the bugcheck.
            DateTime upAt = crashAt.AddMinutes(2);
            // The shutdown time is one minute before crashAt and is formatted with the current
            // culture.
            Ev(upAt, "Error", "System", "EventLog", 6008, "The previous system shutdown at " + crashAt.AddMinutes(-1).ToString("h:mm:ss tt") + " was unexpected.");
            // Logged 2.5 minutes after the crash, just after the 6008 event.
            Ev(crashAt.AddMinutes(2.5), "Information", "System", "Microsoft-Windows-WER-SystemErrorReporting", 1001, "The computer has rebooted from a bugcheck. The bugcheck was: 0x0000009f (0x0000000000000003). A dump was saved in: C:\\Windows\\MEMORY.DMP.", "param1", "0x0000009f");
            // Background from earlier in the week, all older than 5.5 hours.
            DateTime prior = now.AddDays(-3);
            // Lands 74 hours ago, well before the incident window.
            Ev(prior.AddHours(-2), "Critical", "System", "Microsoft-Windows-Kernel-Power", 41, "The system has rebooted without cleanly shutting down first.", "BugcheckCode", "0");
            Ev(now.AddHours(-30), "Information", "System", "User32", 1074, "The process C:\\Windows\\System32\\RuntimeBroker.exe has initiated the restart of computer DEMO-PC01 on behalf of user for the following reason: Operating System: Recovery (Planned)");
            for (int i = 0; i < 6; i++)
            {
                // The "time(s)" counts run 1 to 6 in creation order, but each time is random.
                // After the sort, the counts need not increase with time.
                Ev(Rand(now, 72), "Error", "System", "Service Control Manager", 7034, "The Print Spooler service terminated unexpectedly. It has done this " + (i + 1) + " time(s).", "param1", "Print Spooler", "param2", (i + 1).ToString());
            }
            for (int i = 0; i < 2; i++)
            {
                Ev(Rand(now, 48), "Error", "System", "Service Control Manager", 7000, "The Contoso Sync Agent service failed to start due to the following error: The service did not respond to the start or control request in a timely fashion.", "param1", "Contoso Sync Agent");
            }
            // The only service installed from a public user folder, 20 hours ago, shortly after
            // the brute-force burst.
            Ev(now.AddHours(-20), "Information", "System", "Service Control Manager", 7045, "A service was installed in the system. Service Name: UpdaterSvc. Service File Name: C:\\Users\\Public\\upd.exe", "ServiceName", "UpdaterSvc", "ImagePath", "C:\\Users\\Public\\upd.exe", "StartType", "auto start");
            for (int i = 0; i < 60; i++)
            {
                Ev(Rand(now, 168), "Information", "System", "Service Control Manager", 7036, "The Windows Update service entered the running state.", "param1", "Windows Update", "param2", "running");
            }
            for (int i = 0; i < 25; i++)
            {
                Ev(Rand(now, 168), "Error", "System", "Microsoft-Windows-DistributedCOM", 10016, "The application-specific permission settings do not grant Local Activation permission for the COM Server application.");
            }
            for (int i = 0; i < 3; i++)
            {
                Ev(Rand(now, 40), "Warning", "System", "Disk", 153, "The IO operation at logical block address 0x2bd8a20 for Disk 0 was retried.");
            }
            Ev(now.AddDays(-2), "Warning", "System", "Microsoft-Windows-WindowsUpdateClient", 20, "Installation Failure: Windows failed to install the following update with error 0x80070005: 2024-10 Cumulative Update.");
            for (int i = 0; i < 2; i++)
            {
                Ev(Rand(now, 120), "Information", "System", "Microsoft-Windows-WindowsUpdateClient", 19, "Installation Successful: Windows successfully installed the following update: Security Intelligence Update.");
            }

            // ---------------- Application log ----------------
            for (int i = 0; i < 5; i++)
            {
                Ev(Rand(now, 100), "Error", "Application", "Application Error", 1000, "Faulting application name: ContosoCRM.exe, version: 4.2.0.0. Faulting module name: msvcr120.dll. Exception code: 0xc0000005.", "FaultingApplicationName", "ContosoCRM.exe", "FaultingModuleName", "msvcr120.dll", "ExceptionCode", "0xc0000005");
            }
            for (int i = 0; i < 2; i++)
            {
                Ev(Rand(now, 100), "Error", "Application", "Application Hang", 1002, "The program ContosoCRM.exe stopped interacting with Windows and was closed.");
            }
            Ev(now.AddHours(-60), "Information", "Application", "MsiInstaller", 11707, "Product: Contoso Agent -- Installation completed successfully.");
            Ev(now.AddHours(-8), "Error", "Application", ".NET Runtime", 1026, "Application: ReportBuilder.exe Framework Version: v4.0.30319. Description: The process was terminated due to an unhandled exception.");

            // ---------------- Security log: the incident ----------------
            // A burst of failed logons (brute force) that ends in a lockout
            DateTime bruteStart = now.AddHours(-21);
            string[] bfUsers = { "administrator", "admin", "sqlsvc", "backup", "jsmith" };
            // 46 attempts spaced 38 seconds apart, each with 0–19 seconds of jitter (the upper
            // bound of Next is exclusive). The last attempt (i = 45) falls between 1710 and 1729
            // seconds, so it always comes before the lockout at 29 minutes (1740 s). Users cycle
            // every five attempts. i % 7 == 0 happens for 7 attempts (0, 7, …, 42), and those get
            // the "user does not exist" substatus.
            for (int i = 0; i < 46; i++)
            {
                Logon(false, bruteStart.AddSeconds(i * 38 + rnd.Next(0, 20)),
                    bfUsers[i % bfUsers.Length], "10", "203.0.113.45", "-", (i % 7 == 0) ? "0xc0000064" : "0xc000006a");
            }
            // Placed at 29 minutes so it follows the whole failed-logon burst.
            Ev(bruteStart.AddMinutes(29), "Audit Failure", "Security", "Microsoft-Windows-Security-Auditing", 4740, "A user account was locked out. Account Name: jsmith. Caller Computer Name: WKS-0042",
                "TargetUserName", "jsmith", "TargetDomainName", Host, "CallerComputerName", "WKS-0042");
            // Four network failures from an internal address, spread over the last 140 hours.
            for (int i = 0; i < 4; i++) Logon(false, Rand(now, 140), "mary.lee", "3", "10.0.4.17", "WKS-0042", "0xc000006a");

            // Background of successful logons and privilege use
            string[] users = { "alex.kim", "mary.lee", "svc_backup", "jsmith" };
            for (int i = 0; i < 70; i++)
            {
                string u = users[rnd.Next(users.Length)];
                // svc_backup always gets type 5. Other users get type 2 when Next(10) is below 6,
                // and otherwise type 3 or 10 with equal odds. Draws happen only on the branches
                // taken, so reordering these calls changes every later random value.
                string type = u == "svc_backup" ? "5" : (rnd.Next(10) < 6 ? "2" : (rnd.Next(2) == 0 ? "3" : "10"));
                string ip = type == "10" ? "198.51.100." + rnd.Next(2, 40) : (type == "3" ? "10.0.4." + rnd.Next(2, 60) : "-");
                // A type-3 workstation gets a suffix from 10 to 59, for example "WKS-0017". Other
                // types get "-". Status is null because successful logons don't use it.
                Logon(true, Rand(now, 168), u, type, ip, type == "3" ? "WKS-00" + rnd.Next(10, 60) : "-", null);
            }
            for (int i = 0; i < 20; i++)
            {
                Ev(Rand(now, 168), "Audit Success", "Security", "Microsoft-Windows-Security-Auditing", 4672, "Special privileges assigned to new logon. Account Name: alex.kim", "SubjectUserName", "alex.kim", "PrivilegeList", "SeDebugPrivilege");
            }
            // Persistence after the break-in: a new account and membership in admins
            Ev(now.AddHours(-19), "Audit Success", "Security", "Microsoft-Windows-Security-Auditing", 4720, "A user account was created. New Account: svc_tmp", "TargetUserName", "svc_tmp", "SubjectUserName", "alex.kim");
            // Added one minute after the svc_tmp account is created, both by alex.kim, two hours
            // after the brute force began.
            Ev(now.AddHours(-19).AddMinutes(1), "Audit Success", "Security", "Microsoft-Windows-Security-Auditing", 4732, "A member was added to a security-enabled local group. Group: Administrators. Member: svc_tmp", "MemberName", "svc_tmp", "SubjectUserName", "alex.kim");

            // sort newest first and assign Idx
            list.Sort((a, b) => b.Time.CompareTo(a.Time));
            // Idx matches the row's position after sorting. List.Sort is not stable, so rows with
            // equal times may land in either order.
            for (int i = 0; i < list.Count; i++) list[i].Idx = i;
            return list;
        }

        /// <summary>
        /// Writes a 4624 event for a success and a 4625 for a failure. ws becomes WorkstationName.
        /// status is used only on failure, as SubStatus.
        /// </summary>
        private static void Logon(bool success, DateTime t, string user, string type, string ip, string ws, string status)
        {
            // Substatus 0xc0000064 gets the "does not exist" wording. Any other value, including
            // null, gets the bad-password wording.
            string sub = status == "0xc0000064" ? "User name does not exist." : "Unknown user name or bad password.";
            string msg = success
                ? "An account was successfully logged on.\r\nLogon Type: " + type + "\r\nNew Logon:\r\n\tAccount Name: " + user + "\r\n\tAccount Domain: DEMO\r\nNetwork Information:\r\n\tSource Network Address: " + ip
                : "An account failed to log on.\r\nLogon Type: " + type + "\r\nAccount For Which Logon Failed:\r\n\tAccount Name: " + user + "\r\n\tAccount Domain: DEMO\r\nFailure Information:\r\n\tFailure Reason: " + sub + "\r\nNetwork Information:\r\n\tSource Network Address: " + ip;
            // Successful type-10 logons record Negotiate and all others NTLM. Failures always
            // record Status 0xc000006d, with the passed code as SubStatus.
            if (success)
                Ev(t, "Audit Success", "Security", "Microsoft-Windows-Security-Auditing", 4624, msg, "TargetUserName", user, "TargetDomainName", "DEMO", "LogonType", type, "IpAddress", ip, "WorkstationName", ws, "AuthenticationPackageName", (type == "10" ? "Negotiate" : "NTLM"));
            else
                Ev(t, "Audit Failure", "Security", "Microsoft-Windows-Security-Auditing", 4625, msg, "TargetUserName", user, "TargetDomainName", "DEMO", "LogonType", type, "IpAddress", ip, "WorkstationName", ws, "Status", "0xc000006d", "SubStatus", status, "AuthenticationPackageName", "NTLM");
        }
    }
}
