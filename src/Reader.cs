using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Linq;

namespace EventLens
{
    // Reads event logs into EvRows: the logs of each computer, or one event file.
    internal static class Reader
    {
        // Keyword bits that mark Security log events.
        const long AuditFailure = 0x10000000000000, AuditSuccess = 0x20000000000000;

        // Runs on the scan's background thread (w is null for the command-line report). Returns
        // null when cancelled.
        public static LoadResult Load(LoadConfig cfg, BackgroundWorker w)
        {
            var res = new LoadResult();
            string xpath = Query(cfg);
            if (cfg.File != null)
            {
                if (!ReadLog(cfg.File, PathType.FilePath, xpath, null, null, cfg.Max, w, res)) return null;
            }
            else
            {
                // No computer named means this PC, which is null.
                var comps = cfg.Computers.Count == 0 ? new List<string> { null } : cfg.Computers;
                foreach (string comp in comps)
                {
                    EventLogSession session = null;
                    try
                    {
                        if (comp != null) session = MakeSession(comp, cfg.Cred);
                        foreach (string log in cfg.Logs)
                            if (!ReadLog(log, PathType.LogName, xpath, session, comp, cfg.Max, w, res)) return null;
                    }
                    finally { if (session != null) session.Dispose(); }
                }
            }
            ServiceLogs.Rep(w, res.Events.Count, "Sorting ...");
            // One list, newest first, numbered 0 to n-1 as SnapshotIO.Open does.
            res.Events.Sort((a, b) => b.Time.CompareTo(a.Time));
            for (int i = 0; i < res.Events.Count; i++) res.Events[i].Idx = i;
            return res;
        }

        // Reads at most max events of one log, newest first. False when cancelled.
        static bool ReadLog(string log, PathType type, string xpath, EventLogSession session, string comp, int max, BackgroundWorker w, LoadResult res)
        {
            string where = comp ?? "this PC";
            if (w != null && w.CancellationPending) return false;
            ServiceLogs.Rep(w, res.Events.Count, "Reading " + log + " on " + where + " ...");
            try
            {
                var q = new EventLogQuery(log, type, xpath) { ReverseDirection = true };
                if (session != null) q.Session = session;
                using (var reader = new EventLogReader(q))
                {
                    int n = 0;
                    EventRecord er;
                    while (n < max && (er = reader.ReadEvent()) != null)
                    {
                        using (er)
                        {
                            if (w != null && w.CancellationPending) return false;
                            res.Events.Add(MakeRow(er, log, comp));
                            // Progress every 500 events, to spare the UI thread.
                            if (++n % 500 == 0) ServiceLogs.Rep(w, res.Events.Count, "Reading " + log + " on " + where + " ...");
                        }
                    }
                }
            }
            // The topic logs exist only where their feature is installed, so a missing one is
            // skipped without a line.
            catch (EventLogNotFoundException) when (Topics.ExtraLogs.Contains(log)) { }
            catch (Exception ex) { res.Errors.Add(where + " / " + log + ": " + ex.Message); }
            return true;
        }

        // The structured XPath for the levels, the time window and the Event IDs; "*" reads all.
        static string Query(LoadConfig cfg)
        {
            var parts = new List<string>();
            if (!cfg.AllLevels && cfg.LevelCodes.Count > 0)
                parts.Add("(" + string.Join(" or ", cfg.LevelCodes.Select(c => "Level=" + c).ToArray()) + ")");
            // The time window in UTC, written as the Services page writes it.
            string time = ServiceLogs.TimeCond(new SvcConfig { Start = cfg.Start, End = cfg.End });
            if (time != null) parts.Add(time);
            if (cfg.IdRanges.Count > 0)
                parts.Add("(" + string.Join(" or ", cfg.IdRanges.Select(r => r[0] == r[1] ? "EventID=" + r[0] : "(EventID>=" + r[0] + " and EventID<=" + r[1] + ")").ToArray()) + ")");
            foreach (int id in cfg.IdExcludes) parts.Add("EventID!=" + id);
            return parts.Count == 0 ? "*" : "*[System[" + string.Join(" and ", parts.ToArray()) + "]]";
        }

        // "4624,4625", "1000-1010" and "-4634" (leave out), separated by commas, semicolons or
        // spaces. Throws with a message for the user on anything else.
        public static void ParseIds(string text, LoadConfig cfg)
        {
            foreach (string raw in (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = raw.Trim();
                int a, b, dash = t.IndexOf('-', 1);
                if (t.StartsWith("-") && int.TryParse(t.Substring(1), out a) && a >= 0) cfg.IdExcludes.Add(a);
                else if (dash < 0 && int.TryParse(t, out a) && a >= 0) cfg.IdRanges.Add(new[] { a, a });
                else if (dash > 0 && int.TryParse(t.Substring(0, dash), out a) && int.TryParse(t.Substring(dash + 1), out b) && a >= 0 && a <= b)
                    cfg.IdRanges.Add(new[] { a, b });
                else throw new Exception("'" + t + "' is not an Event ID. Examples: 4624,4625  |  1000-1010  |  -4634 (exclude)");
            }
        }

        public static List<string> ListLogs(string computer, CredInfo cred)
        {
            using (EventLogSession s = computer == null ? new EventLogSession() : MakeSession(computer, cred))
            {
                var logs = s.GetLogNames().ToList();
                logs.Sort(StringComparer.OrdinalIgnoreCase);
                return logs;
            }
        }

        // A session on a remote computer, with the scan's credentials when there are any.
        public static EventLogSession MakeSession(string computer, CredInfo cred)
        {
            if (cred == null) return new EventLogSession(computer);
            return new EventLogSession(computer, cred.Domain, cred.User, cred.Password, SessionAuthentication.Default);
        }

        public static EvRow MakeRow(EventRecord er, string log, string computer)
        {
            string msg = null;
            // Providers whose message files are missing throw or give null.
            try { msg = er.FormatDescription(); } catch { }
            msg = (msg ?? "").Trim();
            return new EvRow
            {
                Time = er.TimeCreated ?? DateTime.MinValue,
                Id = er.Id,
                Level = LevelName(er.Level ?? 0, er.Keywords ?? 0),
                Log = er.LogName ?? log,
                Source = er.ProviderName ?? "",
                Computer = computer ?? er.MachineName ?? Environment.MachineName,
                Message = msg,
                Summary = msg.Split('\n')[0].Trim(),
                Xml = er.ToXml()
            };
        }

        static string LevelName(int level, long keywords)
        {
            switch (level)
            {
                case 1: return "Critical";
                case 2: return "Error";
                case 3: return "Warning";
            }
            // Security log events are level 0; their keywords say whether access was allowed.
            if (level == 0 && (keywords & AuditFailure) != 0) return "Audit Failure";
            if (level == 0 && (keywords & AuditSuccess) != 0) return "Audit Success";
            return "Information";
        }
    }
}
