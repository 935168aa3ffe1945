/*
 * Checks how ServiceLogs turns Windows service events into rows with a service name, a
 * plain-language meaning and an origin. It covers both already read events (FromEvents) and a live
 * load configured from a default ScanState. The Hyper-V test also writes a registry key and two
 * log channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EventLens.Tests
{
    public class ServiceLogsTests
    {
        [Fact]
        public void DhcpAndDnsClientEventsAreExplained()
        {
            var events = new List<EvRow> {
                new EvRow { Log = "Microsoft-Windows-Dhcp-Client/Admin", Source = "Microsoft-Windows-Dhcp-Client", Id = 1001, Level = "Error" },
                new EvRow { Log = "System", Source = "Microsoft-Windows-DNS-Client", Id = 1014, Level = "Warning", Xml = "<Event><EventData><Data Name=\"QueryName\">corp.example</Data></EventData></Event>" },
            };
            // Rows follow the input order here: the DHCP error first, then the DNS warning.
            var rows = ServiceLogs.FromEvents(events, "").Rows;
            Assert.Equal(new[] { "DHCP", "DNS" }, rows.Select(r => r.Service).ToArray());
            Assert.Contains("did not get an address", rows[0].Meaning);
            // The DNS meaning quotes the QueryName value from the event's XML data.
            Assert.Contains("corp.example", rows[1].Meaning);
            // Origin keeps the log the event came from.
            Assert.Equal("Microsoft-Windows-Dhcp-Client/Admin", rows[0].Origin);
        }

        // Hyper-V names its channels with "-Admin", not "/Admin"; its Analytic channel stays out.
        [Fact]
        public void HyperVAdminChannelEventsBecomeHyperVRowsAndAnalyticOnesDoNot()
        {
            const string admin = "Microsoft-Windows-Hyper-V-VMMS-Admin", analytic = "Microsoft-Windows-Hyper-V-VMMS-Analytic";
            const string vm = "<Data Name=\"VmName\">web01</Data>";
            // The three main logs exist but are empty, so the two channel files are the only
            // Hyper-V input.
            TestLogs.Root("System", "", "Application", "", "Security", "",
                admin, TestLogs.Ev(admin, 18500, 4, "Microsoft-Windows-Hyper-V-VMMS", DateTime.Now.AddHours(-1), "started", data: vm),
                analytic, TestLogs.Ev(analytic, 18502, 4, "Microsoft-Windows-Hyper-V-VMMS", DateTime.Now.AddHours(-1), "trace", data: vm));
            // The vmms service marks Hyper-V as installed, as on a Hyper-V host.
            const string key = @"SYSTEM\CurrentControlSet\Services\vmms";
            // Records whether the key was already there, so that finally deletes it only when this
            // test made it.
            bool had = Registry.LocalMachine.OpenSubKey(key) != null;
            Registry.LocalMachine.CreateSubKey(key).Close();
            try
            {
                // A live scan's Services page reads the installed role's channels.
                SvcResult live = ServiceLogs.Load(ServiceLogs.ConfigFrom(new ScanState(false)), null);
                // Single fails if the analytic event also produced a HyperV row, or if no row was
                // found.
                SvcRow row = live.Rows.Single(r => r.Service == "HyperV");
                // The meaning is built from the VmName data, web01.
                Assert.Equal("The virtual machine web01 started.", row.Meaning);
                // An event file's Services page matches each event to its role.
                var read = new List<EvRow> {
                    new EvRow { Log = admin, Source = "Microsoft-Windows-Hyper-V-VMMS", Id = 18500, Level = "Information", Xml = "<Event><EventData>" + vm + "</EventData></Event>" },
                    new EvRow { Log = analytic, Source = "Microsoft-Windows-Hyper-V-VMMS", Id = 18502, Level = "Information" },
                };
                // Only the Admin-channel event becomes a row. The analytic one is expected to be
                // dropped because of its channel.
                Assert.Equal(new[] { "HyperV 18500" }, ServiceLogs.FromEvents(read, "").Rows.Select(r => r.Service + " " + r.Id).ToArray());
            }
            finally { if (!had) Registry.LocalMachine.DeleteSubKeyTree(key); }
        }
    }
}
