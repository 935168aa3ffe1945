using System.Collections.Generic;
using System.Linq;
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
            var rows = ServiceLogs.FromEvents(events, "").Rows;
            Assert.Equal(new[] { "DHCP", "DNS" }, rows.Select(r => r.Service).ToArray());
            Assert.Contains("did not get an address", rows[0].Meaning);
            Assert.Contains("corp.example", rows[1].Meaning);
            Assert.Equal("Microsoft-Windows-Dhcp-Client/Admin", rows[0].Origin);
        }
    }
}
