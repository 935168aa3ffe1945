/*
 * Turns a list of events into one standalone HTML report and drives that report from the command
 * line. BuildHtml runs the health checks over the full list, then writes a score panel, a card per
 * check, a table of the most frequent problem groups and a table of displayed events, adding
 * knowledge-base titles and bookmark notes. CliReport.Run parses the output path and options,
 * fills a LoadConfig, loads through Reader.Load, passes one list as both arguments to BuildHtml,
 * writes UTF-8, and maps the health results to an exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EventLens
{
    static class ReportBuilder
    {
        /// <summary>
        /// All dynamic text passes through here; null becomes "", and characters such as &lt; and
        /// &amp; become entities, so event text cannot break the markup.
        /// </summary>
        static string E(object o) { return WebUtility.HtmlEncode(Convert.ToString(o) ?? ""); }

        /// <summary>
        /// shown feeds only the events table; all drives the health checks, score, problem table
        /// and scanned count. filterNote must not be null; an empty string hides the filter remark.
        /// </summary>
        public static string BuildHtml(List<EvRow> shown, List<EvRow> all, string description, string filterNote)
        {
            var results = Health.Evaluate(all);
            int score = Health.Score(results);
            int crit = results.Count(r => r.Status == "Critical"), warn = results.Count(r => r.Status == "Warning");
            // Worst status wins: any Critical gives red and "Needs attention", otherwise any
            // Warning gives amber, otherwise green.
            string scoreColor = crit > 0 ? "#dc2626" : warn > 0 ? "#d97706" : "#16a34a";
            string verdictText = crit > 0 ? "Needs attention" : warn > 0 ? "A few things to review" : "Looks healthy";

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>EventLens report</title><style>");
            sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#1e293b;background:#f4f6fa}h1{font-size:24px;margin:0 0 4px}h2{font-size:16px;margin:26px 0 10px}.meta{color:#64748b;margin-bottom:16px;line-height:1.5}");
            sb.AppendLine(".hero{display:flex;align-items:center;gap:22px;background:#fff;border:1px solid #e0e4ec;border-radius:12px;padding:18px 24px}.score{width:88px;height:88px;border-radius:50%;display:flex;align-items:center;justify-content:center;font-size:30px;font-weight:700;color:#fff}");
            sb.AppendLine(".grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(340px,1fr));gap:10px}.card{background:#fff;border:1px solid #e0e4ec;border-radius:8px;padding:12px 16px}.ok{border-left:5px solid #16a34a}.warning{border-left:5px solid #d97706}.critical{border-left:5px solid #dc2626}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;font-size:12px;background:#fff}th{background:#f8fafc;color:#64748b;text-align:left;padding:8px}td{padding:6px 8px;border-top:1px solid #eef1f6;vertical-align:top}tr.critical td{background:#fff4f4}");
            sb.AppendLine(".pill{display:inline-block;padding:2px 8px;border-radius:10px;font-size:11px;font-weight:600}.p-critical,.p-error,.p-auditfailure{background:#fee2e2;color:#b91c1c}.p-warning{background:#fef3c7;color:#b45309}.p-information,.p-auditsuccess{background:#dbeafe;color:#1d4ed8}pre{white-space:pre-wrap;margin:0;font-family:inherit}.note{color:#7c3aed}");
            sb.AppendLine("@media print{body{background:#fff;margin:10mm}.card,.hero{break-inside:avoid}}</style></head><body>");

            sb.AppendLine("<h1>EventLens report</h1><div class='meta'>Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                + " on " + E(Environment.MachineName) + "<br>Scan: " + E(description) + "<br>"
                + all.Count.ToString("N0") + " events scanned"
                + (filterNote.Length > 0 ? "; table below is filtered: " + E(filterNote) : "") + "</div>");

            sb.AppendLine("<div class='hero'><div class='score' style='background:" + scoreColor + "'>" + score + "</div><div>"
                + "<div style='font-size:20px;font-weight:600;color:" + scoreColor + "'>" + verdictText + "</div>"
                + "<div class='meta' style='margin:4px 0 0'>" + crit + " critical and " + warn + " warning area(s) out of " + results.Count + " health checks.</div></div></div>");

            sb.AppendLine("<h2>Health checks</h2><div class='grid'>");
            foreach (var r in results)
            {
                string cls = r.Status == "Critical" ? "critical" : r.Status == "Warning" ? "warning" : "ok";
                // An OK check reuses the blue auditsuccess pill, and any status other than OK or
                // Critical gets the warning style; the problem text is added only when the check
                // counted something.
                sb.AppendLine("<div class='card " + cls + "'><b>" + E(r.Check.Name) + "</b> &nbsp;<span class='pill p-"
                    + (r.Status == "OK" ? "auditsuccess" : r.Status == "Critical" ? "critical" : "warning") + "'>"
                    + r.Status + "</span><br>" + E(r.Headline)
                    + (r.Count > 0 ? "<br><span style='color:#64748b'>" + E(r.Check.ProblemText) + "</span>" : "") + "</div>");
            }
            sb.AppendLine("</div>");

            // Only Critical, Error and Warning events count. Grouping is on log, ID and source
            // together, so one ID from two sources gives two rows. The 15 largest groups are kept.
            var topProblems = all.Where(e => e.Level == "Critical" || e.Level == "Error" || e.Level == "Warning")
                .GroupBy(e => new { e.Log, e.Id, e.Source }).OrderByDescending(g => g.Count()).Take(15).ToList();
            if (topProblems.Count > 0)
            {
                sb.AppendLine("<h2>Most frequent problems</h2><table><tr><th>Times</th><th>Log</th><th>ID</th><th>Source</th><th>What it means</th></tr>");
                foreach (var g in topProblems)
                {
                    // Log, source and ID are equal across the group, so its first event serves for
                    // the Kb lookup and the printed columns.
                    var e = g.First();
                    var entry = Kb.Lookup(e.Log, e.Source, e.Id);
                    sb.AppendLine("<tr><td>" + g.Count() + "</td><td>" + E(e.Log) + "</td><td>" + e.Id + "</td><td>" + E(e.Source) + "</td><td>"
                        + E(entry != null ? entry.Title : "") + "</td></tr>");
                }
                sb.AppendLine("</table>");
            }

            // The Notes column appears only when a displayed event is bookmarked, and then every
            // row gets a cell so columns stay aligned.
            bool anyMarked = shown.Any(e => Bookmarks.Has(e));
            sb.AppendLine("<h2>Events (" + shown.Count.ToString("N0") + ")</h2>"
                + "<table><tr><th>Time</th><th>Level</th><th>Log</th><th>ID</th><th>Source</th><th>What it means</th><th>Message</th>"
                + (anyMarked ? "<th>Notes</th>" : "") + "</tr>");
            // At most 5,000 rows are written; the note after the table says so when shown held
            // more.
            foreach (var e in shown.Take(5000))
            {
                var entry = Kb.Lookup(e.Log, e.Source, e.Id);
                // Whitespace is stripped from the level to form the pill class, e.g. "Audit
                // Failure" becomes "p-auditfailure", which the stylesheet colours red.
                string cls = Regex.Replace(e.Level, "\\s", "").ToLowerInvariant();
                string msg = e.Message ?? "";
                // Messages over 1,200 characters are cut to 1,200 plus "..." to keep the file size
                // bounded.
                if (msg.Length > 1200) msg = msg.Substring(0, 1200) + "...";
                string notes = "";
                if (anyMarked) notes = Bookmarks.Has(e)
                        ? "<td class='note'>★ " + E(Bookmarks.Note(e)) + "</td>" : "<td></td>";
                // Only Critical rows get the tinted row class; Error rows are marked by their pill
                // alone.
                sb.AppendLine("<tr class='" + (e.Level == "Critical" ? "critical" : "") + "'><td>" + e.Time.ToString("yyyy-MM-dd HH:mm:ss") + "</td><td><span class='pill p-"
                    + cls + "'>" + E(e.Level) + "</span></td><td>" + E(e.Log) + "</td><td>" + e.Id + "</td><td>" + E(e.Source) + "</td><td>"
                    + E(entry != null ? entry.Title : "") + "</td><td><pre>" + E(msg) + "</pre></td>" + notes + "</tr>");
            }
            sb.AppendLine("</table>");
            if (shown.Count > 5000) sb.AppendLine("<p class='meta'>Only the first 5,000 events are shown.</p>");
            sb.AppendLine("<p class='meta'>Tip: use your browser's Print command and choose 'Save as PDF' to create a PDF.</p></body></html>");
            return sb.ToString();
        }
    }

    // Console mode: writes an HTML report to a file.
    static class CliReport
    {
        // Exit codes: 0 ok, 1 failed, 3 ok but the report contains Critical findings.
        public static int Run(string[] args)
        {
            // args[1] is the output path; without it the method returns 1 before doing anything.
            string output = args.Length > 1 ? args[1] : null;
            if (output == null) return 1;
            try
            {
                double hours = 24;
                string logs = "System,Application,Security", computers = "";
                int max = 20000;
                // From index 2, arguments are read as key/value pairs with the key matched
                // case-insensitively. Unknown keys are ignored, and a trailing key without a value
                // is skipped by the i + 1 bound. For example, "/Hours 6 /max 500" sets 6 and 500.
                for (int i = 2; i + 1 < args.Length; i += 2)
                {
                    string key = args[i].ToLowerInvariant(), val = args[i + 1];
                    // Invariant culture, so "1.5" means an hour and a half on any locale; zero,
                    // negative or unparseable values keep the 24-hour default.
                    if (key == "/hours") { double h; if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out h) && h > 0) hours = h; }
                    else if (key == "/logs") logs = val;
                    else if (key == "/computer") computers = val;
                    else if (key == "/max") { int m; if (int.TryParse(val, out m) && m > 0) max = m; }
                }
                var cfg = new LoadConfig();
                // Items are trimmed and empty ones dropped, so "System, ,Application" gives two
                // logs.
                foreach (string l in logs.Split(',')) if (l.Trim().Length > 0) cfg.Logs.Add(l.Trim());
                foreach (string c in computers.Split(',')) if (c.Trim().Length > 0) cfg.Computers.Add(c.Trim());
                cfg.Start = DateTime.Now.AddHours(-hours);
                cfg.Max = max;
                // With the defaults this reads "This PC | System, Application, Security | last 24
                // h".
                cfg.Description = (cfg.Computers.Count == 0 ? "This PC" : string.Join(", ", cfg.Computers.ToArray()))
                    + " | " + string.Join(", ", cfg.Logs.ToArray()) + " | last " + hours + " h";

                LoadResult res = Reader.Load(cfg, null);
                // A null result counts as failure.
                if (res == null) return 1;
                // The same list is passed as shown and all with an empty filter note, so the
                // report carries no filter remark.
                string html = ReportBuilder.BuildHtml(res.Events, res.Events, cfg.Description, "");
                // The parent of the full path is created when missing, so a relative path resolves
                // against the current directory.
                string dir = Path.GetDirectoryName(Path.GetFullPath(output));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // UTF8Encoding(true) writes a byte-order mark before the HTML.
                File.WriteAllText(output, html, new UTF8Encoding(true));
                // Load errors go to a side file next to the report; the report is still written
                // and the exit code is unaffected.
                if (res.Errors.Count > 0)
                    File.WriteAllText(output + ".warnings.txt", string.Join("\r\n", res.Errors.ToArray()));
                // The health checks run again here only to choose between 0 and 3.
                return Health.Evaluate(res.Events).Any(r => r.Status == "Critical") ? 3 : 0;
            }
            catch (Exception ex)
            {
                // The exception goes to a side file; if that write also fails, the failure is
                // swallowed so the method still returns 1.
                try { File.WriteAllText(output + ".error.txt", ex.ToString()); } catch { }
                return 1;
            }
        }
    }
}
