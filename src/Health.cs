/*
 * Turns a flat list of event rows into a ranked health report. Checks builds a fixed set of
 * HealthCheck objects, each with a predicate over source, log, event id or level and a warning and
 * critical count threshold. Evaluate runs every check over all events, records the matches, their
 * count and newest time, assigns OK, Warning or Critical, and sorts the results worst first. Score
 * folds the statuses into one number from 1 to 100, and Ago formats the relative time that
 * HealthResult.Headline shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EventLens
{
    // Plain-English health checks. Each one matches events case-insensitively
    // by source, log and event id.
    internal static class Health
    {
        /// <summary>
        /// Whole source match ignoring case: "eventlog" matches "EventLog" but "EventLog2" does
        /// not.
        /// </summary>
        private static bool Src(EvRow e, string s)
        {
            return e.Source.Equals(s, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring match ignoring case, so any source name containing the text counts, wherever
        /// it appears.
        /// </summary>
        private static bool Has(EvRow e, string s)
        {
            return e.Source.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the event id equals any of the listed ids; the params array lets each
        /// predicate list its ids inline.
        /// </summary>
        private static bool IdIn(EvRow e, params int[] ids)
        {
            return Array.IndexOf(ids, e.Id) >= 0;
        }

        /// <summary>
        /// Builds a new list, with new predicate delegates, on every call. The last two arguments
        /// of each check are warnAt and critAt: with 5 and 50 for failed logons, 4 matches stay OK,
        /// 5 to 49 are Warning and 50 or more are Critical; where both are 1 a single match is
        /// Critical; critAt int.MaxValue keeps a check at Warning at most.
        /// </summary>
        public static List<HealthCheck> Checks()
        {
            // Source tests go through Src or Has and ignore case, but Log and Level are compared
            // with == and must match exactly, case included. The disk regex is anchored with ^ and
            // $, so only those whole source names match, and only at Error, Critical or Warning
            // level; the domain check counts every GroupPolicy event whose level is anything other
            // than Information.
            return new List<HealthCheck>
            {
                new HealthCheck("Crashes & unexpected restarts",
                    "Did the PC shut down or restart without warning?",
                    "No unexpected shutdowns found.",
                    "The PC restarted without a clean shutdown. Power loss, overheating, or a crash.",
                    "unexpected_shutdown",
                    (EvRow e) => (Src(e,"Microsoft-Windows-Kernel-Power") && e.Id==41) || (Src(e,"EventLog") && e.Id==6008), 1, 3),
                new HealthCheck("Blue screens",
                    "Has Windows crashed with a stop error (BSOD)?",
                    "No blue screens recorded.",
                    "Windows crashed and rebooted. The stop code in the event shows why.",
                    "bsod",
                    (EvRow e) => Has(e,"SystemErrorReporting") && e.Id==1001, 1, 1),
                new HealthCheck("Disk & file system",
                    "Are there signs of a failing disk or corruption?",
                    "No disk or file system errors.",
                    "Windows had trouble reading or writing a disk. Back up data now.",
                    "disk",
                    (EvRow e) => Regex.IsMatch(e.Source,"^(Disk|Ntfs|Microsoft-Windows-Ntfs|volmgr|storahci|stornvme)$",RegexOptions.IgnoreCase) && (e.Level=="Error"||e.Level=="Critical"||e.Level=="Warning"), 1, 1),
                new HealthCheck("Hardware faults",
                    "Did the CPU, memory or motherboard report errors?",
                    "No hardware errors reported.",
                    "Hardware-level errors were logged (WHEA). Possible failing RAM/CPU or overheating.",
                    "hardware",
                    (EvRow e) => Has(e,"WHEA") || (Src(e,"Microsoft-Windows-Kernel-Processor-Power") && e.Id==37), 1, 1),
                new HealthCheck("Services",
                    "Did any Windows service fail or crash?",
                    "No service failures.",
                    "Services failed to start or crashed. Features that depend on them may be broken.",
                    "service_fail",
                    (EvRow e) => Src(e,"Service Control Manager") && IdIn(e,7000,7001,7009,7011,7022,7023,7024,7026,7031,7032,7034), 1, 20),
                new HealthCheck("Application crashes",
                    "Are programs crashing or freezing?",
                    "No application crashes.",
                    "Programs crashed or hung. Look at the faulting module to find the cause.",
                    "app_crash",
                    (EvRow e) => Src(e,"Application Error") || Src(e,"Application Hang") || (Src(e,".NET Runtime") && e.Id==1026), 1, 25),
                new HealthCheck("Memory",
                    "Did Windows run out of memory?",
                    "No low-memory warnings.",
                    "Windows ran short of memory. Slowness and crashes follow.",
                    "memory",
                    (EvRow e) => Has(e,"Resource-Exhaustion") && e.Id==2004, 1, 3),
                new HealthCheck("Drivers",
                    "Did any driver fail to load or get blocked?",
                    "No driver problems.",
                    "A driver failed to load or was blocked, which can cause instability.",
                    "driver",
                    (EvRow e) => (Src(e,"Microsoft-Windows-Kernel-PnP") && e.Id==219) || (Has(e,"CodeIntegrity") && (e.Id==3033 || e.Id==3077)), 1, 10),
                new HealthCheck("Failed logons",
                    "Is someone failing to sign in (typos or guessing)?",
                    "No notable failed logons.",
                    "Repeated failed sign-ins. Could be a stale password or a password-guessing attack.",
                    "failed_logon",
                    (EvRow e) => (e.Log=="Security" && e.Id==4625) || (Src(e,"Microsoft-Windows-Security-Auditing") && e.Id==4771) || (e.Source.StartsWith("MSSQL",StringComparison.OrdinalIgnoreCase) && e.Id==18456), 5, 50),
                new HealthCheck("Account lockouts",
                    "Were any accounts locked out?",
                    "No lockouts.",
                    "Accounts were locked by too many bad passwords.",
                    "lockout",
                    (EvRow e) => e.Log=="Security" && e.Id==4740, 1, 5),
                new HealthCheck("Log tampering",
                    "Was an event log cleared?",
                    "No logs were cleared.",
                    "An event log was cleared. Verify this was planned.",
                    "log_cleared",
                    (EvRow e) => (e.Log=="Security" && e.Id==1102) || (e.Log=="System" && e.Id==104), 1, 1),
                new HealthCheck("New services & tasks",
                    "Were new services or scheduled tasks installed?",
                    "No new services or tasks.",
                    "New services or tasks were created. Check each is expected.",
                    "new_service",
                    (EvRow e) => (e.Log=="System" && e.Id==7045) || (e.Log=="Security" && (e.Id==4697 || e.Id==4698)), 1, int.MaxValue),
                new HealthCheck("Account & group changes",
                    "Were accounts created, reset or added to groups?",
                    "No account changes.",
                    "Accounts or group memberships changed. Review who changed what.",
                    "account_change",
                    (EvRow e) => e.Log=="Security" && IdIn(e,4720,4724,4725,4726,4728,4732,4756), 1, int.MaxValue),
                new HealthCheck("Malware protection",
                    "Did antivirus detect a threat?",
                    "No threats detected.",
                    "Defender reported a threat or protection change.",
                    "malware",
                    (EvRow e) => Has(e,"Defender") && IdIn(e,1116,1006,1008,1118,1119,5001), 1, 1),
                new HealthCheck("Windows Update",
                    "Did updates fail to install?",
                    "No failed updates.",
                    "Windows updates failed. The PC may be missing security fixes.",
                    "update_fail",
                    (EvRow e) => Has(e,"WindowsUpdateClient") && e.Id==20, 1, 5),
                new HealthCheck("Domain, DNS & policy",
                    "Any problems reaching the domain, DNS or Group Policy?",
                    "No domain or policy problems.",
                    "The PC had trouble contacting the domain, DNS or applying policy.",
                    "domain",
                    (EvRow e) => (Has(e,"GroupPolicy") && e.Level!="Information") || (Src(e,"NETLOGON") && IdIn(e,5719,5805)) || (Src(e,"Microsoft-Windows-DNS-Client") && e.Id==1014) || (Src(e,"Microsoft-Windows-Time-Service") && e.Id==134), 1, 10),
                new HealthCheck("Backup & shadow copies",
                    "Did backups or shadow copies fail?",
                    "No backup problems.",
                    "A Volume Shadow Copy error was logged, which can break backups.",
                    "vss",
                    (EvRow e) => Src(e,"VSS") && e.Id==8193, 1, 5)
            };
        }

        public static List<HealthResult> Evaluate(List<EvRow> events)
        {
            var results = new List<HealthResult>();
            // Each check walks the whole event list, so work grows with checks times events, and
            // one event can be counted by several checks.
            foreach (HealthCheck c in Checks())
            {
                var r = new HealthResult { Check = c };
                foreach (EvRow e in events) { if (c.Match(e)) r.Events.Add(e); }
                r.Count = r.Events.Count;
                // Max only runs when there is a match, since Max over an empty sequence throws;
                // with no matches Last keeps its default value, which Headline never reads because
                // it returns OkText for a zero count.
                if (r.Count > 0) r.Last = r.Events.Max(x => x.Time);
                // Critical is tested first so it wins when WarnAt equals CritAt; e.g. a Blue
                // screens count of 1 meets CritAt 1 and is Critical, not Warning.
                if (r.Count >= c.CritAt) r.Status = "Critical";
                else if (r.Count >= c.WarnAt) r.Status = "Warning";
                else r.Status = "OK";
                results.Add(r);
            }
            // Ranks Critical, then Warning, then OK, and within each status puts the highest count
            // first.
            return results.OrderBy(r => r.Status == "Critical" ? 0 : r.Status == "Warning" ? 1 : 2)
                          .ThenByDescending(r => r.Count).ToList();
        }

        /// <summary>
        /// Starts at 100 and subtracts 20 per Critical and 6 per Warning result; e.g. 2 Critical
        /// and 3 Warning give 100 - 40 - 18 = 42. Five Critical results already reach 0, and the
        /// Math.Max floor turns that or any lower total into 1.
        /// </summary>
        public static int Score(List<HealthResult> results)
        {
            int s = 100;
            foreach (HealthResult r in results)
            {
                if (r.Status == "Critical") s -= 20;
                else if (r.Status == "Warning") s -= 6;
            }
            return Math.Max(1, s);
        }

        /// <summary>
        /// Elapsed time from t to the local now, truncated by the int casts: 90 minutes gives
        /// TotalHours 1.5 and "1 h ago"; hours switch to days at 48, so 47.9 h is "47 h ago" and 50
        /// h is "2 days ago". A t in the future makes d negative, which is under one minute and
        /// reads "just now".
        /// </summary>
        public static string Ago(DateTime t)
        {
            TimeSpan d = DateTime.Now - t;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + " min ago";
            if (d.TotalHours < 48) return ((int)d.TotalHours) + " h ago";
            return ((int)d.TotalDays) + " days ago";
        }
    }
}
