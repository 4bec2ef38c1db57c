/*
 * Runs the --scan job end to end through CliRunner with the Windows auditor, reading server names
 * from a file and writing a CSV. It checks the exit code, the summary line on stdout, chosen CSV
 * columns for each share, and that an unreachable name comes out as an issue line on stderr.
 */
using ShareScope.Core;
using ShareScope.Tests;

namespace ShareScope.Windows.Tests;

/// <summary>The --scan job as Program.Main joins it, through the Windows readers.</summary>
public class CliScanTests
{
    [Fact]
    public void Scan_ReportsTheListedServersSharesAndAnUnknownNameAsAnIssue()
    {
        StubHost.Ready();
        var folder = TestData.TempFolder();
        var servers = Path.Combine(folder, "servers.txt");
        var csv = Path.Combine(folder, "scan.csv");
        File.WriteAllText(servers, "# servers\nfs01\nfs02\nnosuchhost\n");
        var stdout = new StringWriter();
        var stderr = new StringWriter();

        var code = CliRunner.Run(new[] { "--scan", servers, "--csv", csv }, stdout, stderr,
            o => new ScanOrchestrator(o.Demo ? new DemoServerAuditor() : new WindowsServerAuditor()));

        Assert.Equal(1, code);
        Assert.Contains("Shares: 4  High: 2", stdout.ToString());
        // Skip(1) drops the header, and each row is keyed by its first two columns. Column 8 holds
        // the risk, and column 10 joins the share entries as identity | rights | effect; Legacy
        // lists none, so its column 10 is empty.
        var rows = TestData.ReadCsv(File.ReadAllText(csv)).Skip(1).ToDictionary(row => row[0] + "\\" + row[1]);
        Assert.Equal(new[] { @"fs01\Finance", @"fs01\Legacy", @"fs01\Open", @"fs02\Team" }, rows.Keys.OrderBy(k => k));
        Assert.Equal("High", rows[@"fs01\Legacy"][8]);
        Assert.Equal("", rows[@"fs01\Legacy"][10]);
        Assert.StartsWith(StubHost.DomainSid + " | Full Control | Deny", rows[@"fs01\Finance"][10]);
        Assert.StartsWith(@"NT AUTHORITY\Authenticated Users | Change | Allow", rows[@"fs02\Team"][10]);
        Assert.Contains("nosuchhost: Could not list shares on nosuchhost. NetShareEnum: The network path was not found.",
            stderr.ToString());
    }
}
