using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("EventLens.Tests")]

namespace EventLens
{
    // The entry point: "/report <file.html> ..." writes a report without a window (CliReport).
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("/report", StringComparison.OrdinalIgnoreCase))
                return CliReport.Run(args);
            return 0;
        }
    }
}
