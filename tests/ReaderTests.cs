/*
 * Checks how Reader turns an ID filter string into ranges and exclusions, and how Reader.Load
 * applies a LoadConfig to the XML logs that TestLogs writes under EVENTLOG_ROOT. Each test builds
 * a new log folder, fills a config and calls Load with a null second argument. It then checks the
 * returned Events (message, level, log and Idx order) and the Errors lines.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EventLens.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Taken once, so every event time and every Start/End window is measured from the same
        /// instant.
        /// </summary>
        static readonly DateTime Now = DateTime.Now;

        static LoadConfig Config(params string[] logs)
        {
            var cfg = new LoadConfig();
            cfg.Logs.AddRange(logs);
            return cfg;
        }

        [Fact]
        public void ParseIdsReadsListsRangesAndExclusionsAndRejectsTheRest()
        {
            var cfg = new LoadConfig();
            // Commas, semicolons and spaces all separate items. A single ID becomes a one-ID range
            // such as 4624-4624, a span stays a range, and a leading minus puts the ID in
            // IdExcludes.
            Reader.ParseIds("4624,4625; 1000-1010 -4634", cfg);
            Assert.Equal(new[] { "4624-4624", "4625-4625", "1000-1010" }, cfg.IdRanges.Select(r => r[0] + "-" + r[1]).ToArray());
            Assert.Equal(new[] { 4634 }, cfg.IdExcludes.ToArray());
            // A non-number, a reversed span and a span with two dashes must each throw, and each
            // message has to quote the example 4624,4625.
            foreach (string bad in new[] { "abc", "10-5", "1-2-3" })
                Assert.Contains("4624,4625", Assert.ThrowsAny<Exception>(() => Reader.ParseIds(bad, new LoadConfig())).Message);
        }

        [Fact]
        public void LoadKeepsTheLevelsTimeWindowAndIdsAskedFor()
        {
            TestLogs.Root("System",
                TestLogs.Ev("System", 1005, 2, "A", Now.AddHours(-50), "old error")
                + TestLogs.Ev("System", 1005, 4, "A", Now.AddHours(-3), "info in range")
                + TestLogs.Ev("System", 1005, 2, "A", Now.AddHours(-2), "error in range")
                + TestLogs.Ev("System", 4634, 2, "A", Now.AddHours(-2), "excluded id")
                + TestLogs.Ev("System", 2000, 3, "A", Now.AddHours(-1), "other id")
                + TestLogs.Ev("System", 1005, 1, "A", Now.AddMinutes(-1), "after the end"));
            var cfg = Config("System");
            // 4634 is both listed and excluded, and the test expects the exclusion to win.
            Reader.ParseIds("1000-1010,4634,2000,-4634", cfg);
            cfg.LevelCodes.AddRange(new[] { 1, 2, 3 }); cfg.AllLevels = false;
            // Trace: the -50h error is before Start and the -1min event is after End. The -3h
            // event is level 4, which is not in LevelCodes. That leaves the 2000 warning at -1h
            // and the 1005 error at -2h.
            cfg.Start = Now.AddHours(-24); cfg.End = Now.AddMinutes(-30);
            var res = Reader.Load(cfg, null);
            // Results come newest first, and Idx numbers them in that order from 0.
            Assert.Equal(new[] { "other id", "error in range" }, res.Events.Select(e => e.Message).ToArray());
            Assert.Equal(new[] { 0, 1 }, res.Events.Select(e => e.Idx).ToArray());
            // Level code 3 is shown as Warning.
            Assert.Equal("Warning", res.Events[0].Level);
            Assert.Empty(res.Errors);
        }

        [Fact]
        public void LoadTakesTheNewestMaxEventsOfEachLogAndNamesAuditLevels()
        {
            TestLogs.Root(
                "System", TestLogs.Ev("System", 1, 4, "A", Now.AddHours(-3), "s1") + TestLogs.Ev("System", 2, 4, "A", Now.AddHours(-2), "s2")
                    + TestLogs.Ev("System", 3, 4, "A", Now.AddHours(-1), "s3"),
                "Security", TestLogs.Ev("Security", 4624, 0, "S", Now.AddMinutes(-150), "ok", "0x8020000000000000")
                    + TestLogs.Ev("Security", 4625, 0, "S", Now.AddMinutes(-90), "bad", "0x8010000000000000"));
            var cfg = Config("System", "Security");
            // Max caps each log separately. System keeps s2 and s3 and drops its oldest, s1, while
            // Security keeps both of its two events.
            cfg.Max = 2;
            var res = Reader.Load(cfg, null);
            // The kept events of both logs are merged newest first: s3 at -1h, bad at -90min, s2
            // at -2h, ok at -150min.
            Assert.Equal(new[] { "s3", "bad", "s2", "ok" }, res.Events.Select(e => e.Message).ToArray());
            // Level 0 events are named from their Keywords: 0x8020... gives Audit Success and
            // 0x8010... gives Audit Failure.
            Assert.Equal(new[] { "Information", "Audit Failure", "Information", "Audit Success" }, res.Events.Select(e => e.Level).ToArray());
            Assert.Equal("Security", res.Events[1].Log);
        }

        [Fact]
        public void FileModeReadsOnlyTheFile()
        {
            TestLogs.Root("System", TestLogs.Ev("System", 1, 4, "A", Now.AddHours(-1), "live"));
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".evtx");
            // The file holds an Application event 400 days old, while the configured log and the
            // log folder only have System.
            File.WriteAllText(file, "<Events>" + TestLogs.Ev("Application", 7, 2, "B", Now.AddDays(-400), "from file") + "</Events>");
            var cfg = Config("System");
            cfg.File = file;
            var res = Reader.Load(cfg, null);
            // Only the file's event comes back, so File replaces the configured logs, and its
            // 400-day age does not exclude it.
            Assert.Equal("from file", res.Events.Single().Message);
            Assert.Equal("Application", res.Events[0].Log);
        }

        [Fact]
        public void UnreadableLogsGiveAnErrorLineButMissingTopicLogsDoNot()
        {
            TestLogs.Root("System", TestLogs.Ev("System", 1, 4, "A", Now.AddHours(-1), "here"));
            var cfg = Config("System", "NoSuchLog", Topics.ExtraLogs[0]);
            // A null computer reads the local folder and is reported as "this PC" in error lines.
            // GONE has no subfolder, so even System fails there.
            cfg.Computers.Add(null); cfg.Computers.Add("GONE");
            var res = Reader.Load(cfg, null);
            Assert.Equal("here", res.Events.Single().Message);
            Assert.Contains(res.Errors, e => e.StartsWith("this PC / NoSuchLog"));
            // A log from Topics.ExtraLogs that does not exist is skipped without an error on the
            // local PC, unlike the named NoSuchLog.
            Assert.DoesNotContain(res.Errors, e => e.Contains(Topics.ExtraLogs[0]) && e.StartsWith("this PC"));
            Assert.Contains(res.Errors, e => e.StartsWith("GONE / System"));
        }
    }
}
