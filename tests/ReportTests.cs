/*
 * Runs the /report command line end to end against logs written by TestLogs and checks both its
 * exit code and the HTML it writes. Each run writes to a new path and returns the code and the
 * file text joined by a bar, so one string carries both.
 */
using System;
using System.IO;
using Xunit;

namespace EventLens.Tests
{
    public class ReportTests
    {
        static readonly DateTime Now = DateTime.Now;

        static string Run(params string[] args)
        {
            // The GUID folder does not exist yet, so the report run has to create it for the file
            // to appear.
            string outFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "out.html");
            var all = new string[args.Length + 2];
            all[0] = "/report"; all[1] = outFile; args.CopyTo(all, 2);
            int code = CliReport.Run(all);
            // A missing output file gives empty text, so the content checks then fail instead of
            // throwing.
            return code + "|" + (File.Exists(outFile) ? File.ReadAllText(outFile) : "");
        }

        [Fact]
        public void ReportHoldsTheWindowsEventsAndExitsThreeWhenACheckIsCritical()
        {
            string crash = "";
            // Three Kernel-Power 41 events inside the window, one per hour going back.
            for (int i = 1; i <= 3; i++) crash += TestLogs.Ev("System", 41, 1, "Microsoft-Windows-Kernel-Power", Now.AddHours(-i), "Rebooted without clean shutdown " + i);
            TestLogs.Root(
                "System", TestLogs.Ev("System", 7036, 4, "Service Control Manager", Now.AddHours(-60), "Too old to show") + crash,
                "Application", TestLogs.Ev("Application", 1000, 2, "Application Error", Now.AddHours(-2), "Faulting application app.exe"),
                "Security", TestLogs.Ev("Security", 4625, 0, "Microsoft-Windows-Security-Auditing", Now.AddHours(-3), "An account failed to log on.", "0x8010000000000000"));

            string r = Run("/hours", "48");
            // Exit code 3 and "Needs attention" come with the three unclean reboots. The
            // 60-hour-old event falls outside /hours 48.
            Assert.StartsWith("3|", r);
            Assert.Contains("Needs attention", r);
            Assert.Contains("Rebooted without clean shutdown 2", r);
            Assert.Contains("Faulting application app.exe", r);
            Assert.Contains("Audit Failure", r);
            Assert.DoesNotContain("Too old to show", r);

            // One crash is no critical finding; /logs leaves the others out.
            TestLogs.Root("System", TestLogs.Ev("System", 41, 1, "Microsoft-Windows-Kernel-Power", Now.AddHours(-1), "One crash"),
                "Application", TestLogs.Ev("Application", 1000, 2, "Application Error", Now.AddHours(-2), "Faulting application app.exe"));
            // With one crash the exit code is 0, and /logs System keeps the Application fault out
            // of the report.
            r = Run("/hours", "48", "/logs", "System");
            Assert.StartsWith("0|", r);
            Assert.Contains("One crash", r);
            Assert.DoesNotContain("Faulting application", r);
        }

        [Fact]
        public void ComputerOptionReadsThatComputersLogs()
        {
            string root = TestLogs.Root("System", TestLogs.Ev("System", 1, 4, "Local", Now.AddHours(-1), "Local event"));
            // A named computer's logs sit in a subfolder of the root named after it, and /computer
            // SRV1 must read only those.
            TestLogs.Write(Path.Combine(root, "SRV1"), "System", TestLogs.Ev("System", 2, 4, "Remote", Now.AddHours(-1), "Remote event"));
            string r = Run("/computer", "SRV1", "/logs", "System");
            Assert.StartsWith("0|", r);
            Assert.Contains("Remote event", r);
            Assert.DoesNotContain("Local event", r);
        }
    }
}
