using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("EventLens.Tests")]

namespace EventLens
{
    // The entry point: "/report <file.html> ..." writes a report without a window (CliReport);
    // anything else opens the window, with the .evtx or .elsnap file named first, if any.
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].Equals("/report", StringComparison.OrdinalIgnoreCase))
                return CliReport.Run(args);
            // Theme reads "dark" and "scale" on first use, so the settings come first.
            Settings.Load();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
            return 0;
        }
    }
}
