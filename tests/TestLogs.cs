/*
 * Builds the XML log folders and the settings home that the other tests read. Ev renders one
 * event, Root creates a new folder of log files and points EVENTLOG_ROOT at it, and Write adds one
 * log file to any folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using Xunit;

// Tests share the process environment (EVENTLOG_ROOT, the settings folder) and WinForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLens.Tests
{
    // Writes stand-in log folders (wevtutil RenderedXml form) and keeps settings in a temporary HOME.
    static class TestLogs
    {
        /// <summary>
        /// Runs before the first use of TestLogs. A test that calls Root before Settings.Load
        /// therefore keeps its settings under this fixed temp folder, which is reused across runs.
        /// </summary>
        static TestLogs()
        {
            string home = Path.Combine(Path.GetTempPath(), "eventlens-test-home");
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        }

        public static string Ev(string log, int id, int level, string provider, DateTime time, string msg, string keywords = "0x8000000000000000", string data = "<Data Name=\"param1\">x</Data>")
        {
            // EventRecordID reuses the event ID. The time is written in UTC with seven fraction
            // digits, and the message is HTML-encoded so that text like "a & b" stays valid XML.
            // Each event ends in CRLF, so concatenated events sit one per line.
            return "<Event xmlns=\"http://schemas.microsoft.com/win/2004/08/events/event\"><System><Provider Name=\"" + provider + "\"/>"
                + "<EventID>" + id + "</EventID><Level>" + level + "</Level><Keywords>" + keywords + "</Keywords>"
                + "<TimeCreated SystemTime=\"" + time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture) + "\"/>"
                + "<EventRecordID>" + id + "</EventRecordID><Channel>" + log + "</Channel><Computer>PC1</Computer></System>"
                + "<EventData>" + data + "</EventData>"
                + "<RenderingInfo Culture=\"en-US\"><Message>" + WebUtility.HtmlEncode(msg) + "</Message></RenderingInfo></Event>\r\n";
        }

        // A fresh folder that EVENTLOG_ROOT points at; each log is (name, events oldest first).
        public static string Root(params string[] logAndEvents)
        {
            // The GUID name means no earlier test's files are ever seen.
            string root = Path.Combine(Path.GetTempPath(), "eventlens-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Arguments are taken in name/events pairs. A trailing unpaired name is ignored, and
            // no arguments leaves an empty folder.
            for (int i = 0; i + 1 < logAndEvents.Length; i += 2)
                Write(root, logAndEvents[i], logAndEvents[i + 1]);
            Environment.SetEnvironmentVariable("EVENTLOG_ROOT", root);
            return root;
        }

        public static void Write(string folder, string log, string events)
        {
            Directory.CreateDirectory(folder);
            // Slashes in channel names become %4, so Microsoft-Windows-Dhcp-Client/Admin is stored
            // as Microsoft-Windows-Dhcp-Client%4Admin.xml.
            File.WriteAllText(Path.Combine(folder, log.Replace("/", "%4") + ".xml"), events);
        }
    }
}
