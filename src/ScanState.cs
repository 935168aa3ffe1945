/*
 * Holds the scan choices made in the UI and turns them into a LoadConfig. Targets splits the
 * Computer text into a deduplicated host list, with null standing for this machine. ToConfig
 * copies ids, targets, credentials, logs, levels and time window into the config. It throws an
 * Exception with a user-facing message when a required choice is missing, and builds a one-line
 * description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EventLens
{
    internal class ScanState
    {
        public CredInfo Cred;
        public string FilePath;
        public bool IsAdmin;

        // remote machines to read from
        public string Computer = "";

        // sources
        public bool Live = true;
        public List<string> Logs = new List<string>();

        // filters
        public int TimeIndex = 4;
        /// <summary>
        /// From and To are captured when the object is built and are used only by the custom-range
        /// option, index 7.
        /// </summary>
        public DateTime From = DateTime.Now.AddDays(-1), To = DateTime.Now;
        public bool Crit = true, Err = true, Warn = true, Info = true;
        public string Ids = "";
        public int Max = 5000;
        public bool Extras = true;

        public ScanState(bool isAdmin)
        {
            // System and Application are always preselected; Security only when isAdmin is true.
            IsAdmin = isAdmin;
            Logs.Add("System");
            Logs.Add("Application");
            if (isAdmin) Logs.Add("Security");
        }

        // The machines in "Computer" - any mix of local aliases and remote names
        public List<string> Targets()
        {
            var ts = new List<string>();
            // Splits on runs of commas, semicolons, spaces and line breaks, so "., SRV1; srv1
            // localhost" yields [null, "SRV1"]; an empty or null Computer yields an empty list.
            foreach (var raw in Regex.Split(Computer ?? "", @"[,; \r\n]+"))
            {
                string host = raw.Trim();
                if (host.Length == 0) continue;
                bool local = host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                             host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                // Local names map to null, so ".", "localhost" and this machine's name collapse
                // into one entry. Remote names are deduplicated ignoring case, as host names are.
                string key = local ? null : host;
                if (!ts.Exists(t => string.Equals(t, key, StringComparison.OrdinalIgnoreCase))) ts.Add(key);
            }
            return ts;
        }

        public LoadConfig ToConfig()
        {
            var cfg = new LoadConfig();
            Reader.ParseIds(Ids, cfg);
            // Computers are taken only in live mode; an empty list here produces the "This PC"
            // description below.
            if (Live) cfg.Computers.AddRange(Targets());
            cfg.Cred = Cred;
            cfg.Max = Max;

            if (!Live)
            {
                if (FilePath == null || !File.Exists(FilePath)) throw new Exception("Choose an .evtx file first.");
                cfg.File = FilePath;
            }
            else
            {
                cfg.Logs.AddRange(Logs);
                // This check runs before topic logs are appended, so at least one ticked log is
                // needed even with Extras on.
                if (cfg.Logs.Count == 0) throw new Exception("Tick at least one log.");
            }

            // Codes follow the Windows event levels: 1 critical, 2 error, 3 warning, and Info
            // covers 0, 4 and 5.
            if (Crit) cfg.LevelCodes.Add(1);
            if (Err) cfg.LevelCodes.Add(2);
            if (Warn) cfg.LevelCodes.Add(3);
            if (Info) { cfg.LevelCodes.Add(0); cfg.LevelCodes.Add(4); cfg.LevelCodes.Add(5); }
            if (cfg.LevelCodes.Count == 0) throw new Exception("Tick at least one level.");
            cfg.AllLevels = Crit && Err && Warn && Info;

            DateTime now = DateTime.Now;
            // Index 6, All time, sets neither Start nor End; index 7 copies the custom range.
            switch (TimeIndex)
            {
                case 0: cfg.Start = now.AddHours(-1); break;
                case 1: cfg.Start = now.AddHours(-4); break;
                case 2: cfg.Start = now.AddHours(-24); break;
                case 3: cfg.Start = now.AddDays(-3); break;
                case 4: cfg.Start = now.AddDays(-7); break;
                case 5: cfg.Start = now.AddDays(-30); break;
                case 7: cfg.Start = From; cfg.End = To; break;
            }

            string who = Live
                ? (cfg.Computers.Count == 0 ? "This PC" : (cfg.Computers.Count == 1 ? cfg.Computers[0] ?? "This PC" : cfg.Computers.Count + " computers"))
                : Path.GetFileName(FilePath);
            string what = Live
                ? (cfg.Logs.Count <= 3 ? string.Join(", ", cfg.Logs.ToArray()) : cfg.Logs.Count + " logs")
                : "event file";
            // TimeIndex must lie in 0 to 7 or this lookup throws. Example: live, no computers,
            // System and Application, Extras on and TimeIndex 4 gives "This PC  |  System,
            // Application + topic logs  |  Last 7 days".
            cfg.Description = who + "  |  " + what + (Live && Extras ? " + topic logs" : "") + "  |  " + TimeNames[TimeIndex];

            // Pull the topic logs into the scan too, skipping duplicates.
            if (Live && Extras)
                foreach (string l in Topics.ExtraLogs)
                    if (!cfg.Logs.Contains(l)) cfg.Logs.Add(l);
            return cfg;
        }

        public static readonly string[] TimeNames = new string[] {
            "Last hour", "Last 4 hours", "Last 24 hours", "Last 3 days",
            "Last 7 days", "Last 30 days", "All time", "Custom range..." };
    }
}
