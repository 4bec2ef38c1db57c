using ShareScope.Core;
using ShareScope.Windows;

namespace ShareScope;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        CliOptions cli = CliParser.Parse(args);

        // Plain `--demo` (nothing else) opens the GUI already on the demo tab.
        bool demoGui = cli.Demo && cli.Error == null && !cli.Help
            && cli.ScanFile == null && cli.CsvFile == null && cli.HtmlFile == null;

        // Any arguments except a lone --demo run the command-line scan, and its return value
        // becomes the process exit code.
        if (args.Length > 0 && !demoGui)
        {
            return CliRunner.Run(args, Console.Out, Console.Error,
                o => new ScanOrchestrator(o.Demo ? new DemoServerAuditor() : new WindowsServerAuditor()));
        }

        // These settings must come before the first window is created.
#if NETCOREAPP
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Blocks until the main window closes.
        Application.Run(new MainForm(demoGui,
            new ScanOrchestrator(demoGui ? new DemoServerAuditor() : new WindowsServerAuditor()),
            demoGui ? new DirectOnlyGroupResolver() : new WindowsGroupResolver(),
            demoGui ? new UnavailableComputerDirectory() : new WindowsComputerDirectory()));
        return 0;
    }
}
