/*
 * Runs CliRunner.Run over the demo network with captured writers. The tests check exit codes 0, 1
 * and 2, which writer receives text, and what the CSV and HTML files hold. Each test instance gets
 * its own temporary folder for server lists and reports.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>The command line as Program.Main joins it, over the demo network.</summary>
public class CliRunnerTests
{
    private readonly string _folder = TestData.TempFolder();

    /// <summary>
    /// The factory ignores the parsed options and always builds an orchestrator around the demo
    /// auditor.
    /// </summary>
    private static (int Code, string Out, string Err) Run(params string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        // The factory Program.Main passes, with the demo auditor in place of the Windows one.
        var code = CliRunner.Run(args, stdout, stderr, options => new ScanOrchestrator(new DemoServerAuditor()));
        return (code, stdout.ToString(), stderr.ToString());
    }

    private string Servers(params string[] names)
    {
        var path = Path.Combine(_folder, "servers.txt");
        // The list has one server per line. A test below uses a list whose only line starts with #
        // as one that holds no names.
        File.WriteAllText(path, string.Join("\n", names));
        return path;
    }

    [Fact]
    public void Help_PrintsUsageAndExitsZero()
    {
        var (code, output, error) = Run("--help");

        Assert.Equal(0, code);
        Assert.Contains("--scan <file>", output);
        Assert.Equal("", error);
    }

    [Fact]
    public void BadFlag_PrintsTheErrorAndHelpToStderrAndExitsTwo()
    {
        // servers.txt does not exist, yet the unknown option is what gets reported, with the help
        // text on stderr and nothing on stdout.
        var (code, output, error) = Run("--scan", "servers.txt", "--bogus");

        Assert.Equal(2, code);
        Assert.StartsWith("Unknown option: --bogus", error);
        Assert.Contains("Exit codes:", error);
        Assert.Equal("", output);
    }

    [Fact]
    public void Demo_WritesBothReportsWithEveryDemoShareAndExitsOne()
    {
        var csv = Path.Combine(_folder, "out", "demo.csv");
        var html = Path.Combine(_folder, "out", "demo.html");

        // The out folder does not exist beforehand, and CsvExporter creates it before writing.
        var (code, output, _) = Run("--demo", "--csv", csv, "--html", html);

        Assert.Equal(1, code);
        Assert.Contains("High-risk shares were found.", output);
        var rows = TestData.ReadCsv(File.ReadAllText(csv));
        // There are fourteen data rows after the header: seven FS01 shares, four FS02 shares and
        // three PRN01 shares, none hidden. Every row has the 14 header columns.
        Assert.Equal(14, rows.Count - 1);
        Assert.All(rows, row => Assert.Equal(14, row.Count));
        var report = File.ReadAllText(html);
        Assert.All(DemoCatalog.ServerNames, server => Assert.Contains(server, report));
        Assert.Contains(@"\\CONTOSO-FS01\Finance", report);
    }

    [Fact]
    public void HideAdminAndDepth_ReachTheAuditor()
    {
        var servers = Servers("CONTOSO-FS01");
        var plain = Path.Combine(_folder, "plain.csv");
        var filtered = Path.Combine(_folder, "filtered.csv");

        Run("--scan", servers, "--csv", plain);
        Run("--scan", servers, "--csv", filtered, "--hide-admin", "--depth", "2");

        var plainRows = TestData.ReadCsv(File.ReadAllText(plain)).Skip(1).ToList();
        var filteredRows = TestData.ReadCsv(File.ReadAllText(filtered)).Skip(1).ToList();
        // Column 1 is the share name and column 12 the subfolders. Without --depth, no subfolder
        // text appears in any row.
        Assert.Contains(plainRows, row => row[1] == "C$");
        Assert.All(plainRows, row => Assert.Equal("", row[12]));
        // Hiding leaves three of the seven FS01 shares, and depth 2 reaches the Archive folder,
        // the deepest one in the catalog.
        Assert.Equal(new[] { "Finance", "Public", "Engineering" }, filteredRows.Select(row => row[1]));
        Assert.Contains(@"Payroll\Archive (", filteredRows[0][12]);
    }

    [Fact]
    public void Scan_ExitsTwoWhenNothingCouldBeRead()
    {
        var missing = Run("--scan", Path.Combine(_folder, "missing.txt"));
        var empty = Run("--scan", Servers("# nothing here"));
        var unreadable = Run("--scan", Servers("nowhere"));
        var noList = Run("--csv", "out.csv");

        // Splitting on ':' keeps only the message that comes before its detail.
        Assert.Equal((2, "Server list not found"), (missing.Code, missing.Err.Split(':')[0]));
        Assert.Equal(2, empty.Code);
        Assert.StartsWith("No server names found", empty.Err);
        Assert.Equal(2, unreadable.Code);
        Assert.Contains("The scan did not read any shares.", unreadable.Err);
        Assert.Equal(2, noList.Code);
        Assert.StartsWith("Provide --scan", noList.Err);
    }
}
