/*
 * Drives ScanOrchestrator through a recording auditor to check server de-duplication, risk
 * ordering, per-server failures and cancellation, then runs the demo auditor and the whole demo
 * catalog through the same path. The recording auditor notes each name it is given and throws for
 * "down". For any other server it returns a quiet share and one that grants Everyone Full Control
 * on the share layer. Scan blocks on the task, so each fact runs synchronously.
 */
using System.Collections.Concurrent;
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>ScanOrchestrator behind "Scan shares", and the demo auditor it runs over in demo mode.</summary>
public class ScanTests
{
    private sealed class RecordingAuditor : IServerAuditor
    {
        /// <summary>
        /// The bag takes adds from parallel calls but hands them back in no fixed order, so
        /// assertions sort it first.
        /// </summary>
        public ConcurrentBag<string> Servers { get; } = new();

        public Task<IReadOnlyList<ShareAudit>> AuditServerAsync(string server, bool hideAdminAndHidden, int subfolderDepth,
            IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
        {
            Servers.Add(server);
            if (server == "down")
            {
                throw new InvalidOperationException("The network path was not found.");
            }

            IReadOnlyList<ShareAudit> audits = new[]
            {
                TestData.Audit(server, "Quiet", TestData.Entry("CONTOSO\\jsmith", null, layer: PermissionLayer.Share)),
                TestData.Audit(server, "Open", TestData.Entry("Everyone", "S-1-1-0", RightsSummarizer.FullControl, layer: PermissionLayer.Share))
            };
            return Task.FromResult(audits);
        }
    }

    private static ScanOutcome Scan(IServerAuditor auditor, CancellationToken token, params string[] servers)
        => new ScanOrchestrator(auditor).ScanAsync(new ScanRequest(servers, false, 2), null, token).GetAwaiter().GetResult();

    [Fact]
    public void Scan_ReadsEachServerOnceAndOrdersSharesByRiskThenServerThenName()
    {
        var auditor = new RecordingAuditor();

        // Names are trimmed, compared without case, and blanks are dropped. So FS02 and " fs02 "
        // reach the auditor once under the first spelling, and "" reaches it not at all.
        var outcome = Scan(auditor, CancellationToken.None, "FS02", " fs02 ", "", "FS01");

        Assert.Equal(new[] { "FS01", "FS02" }, auditor.Servers.OrderBy(s => s));
        // Everyone Full Control lifts both Open shares above the Quiet ones; within one risk
        // level, server and then name decide.
        Assert.Equal(new[] { @"FS01\Open", @"FS02\Open", @"FS01\Quiet", @"FS02\Quiet" },
            outcome.Shares.Select(s => s.Share.Server + "\\" + s.Share.Name));
        Assert.False(outcome.Canceled);
    }

    [Fact]
    public void Scan_TurnsAFailingServerIntoAnIssueAndKeepsTheOthers()
    {
        // The exception message becomes the issue under the server name, and FS01's shares still
        // arrive.
        var outcome = Scan(new RecordingAuditor(), CancellationToken.None, "down", "FS01");

        Assert.Equal(2, outcome.Shares.Count);
        var issue = Assert.Single(outcome.Issues);
        Assert.Equal(("down", "The network path was not found."), (issue.Server, issue.Message));
    }

    [Fact]
    public void Scan_MarksTheOutcomeCanceled()
    {
        var auditor = new RecordingAuditor();

        // A token canceled beforehand stops the scan before any server is read. The outcome is
        // still returned, flagged Canceled, and nothing is thrown.
        var outcome = Scan(auditor, new CancellationToken(true), "FS01", "FS02");

        Assert.True(outcome.Canceled);
        Assert.Empty(outcome.Shares);
        Assert.Empty(auditor.Servers);
    }

    [Fact]
    public async Task DemoAuditor_HidesAdminAndHiddenSharesAndKeepsSubfoldersWithinDepth()
    {
        var auditor = new DemoServerAuditor();

        // Catalog names match without case. Depth 1 keeps Finance's Payroll subfolder, while
        // hiding drops C$ and Backup$.
        var all = await auditor.AuditServerAsync("contoso-fs01", false, 1, null, CancellationToken.None);
        var visible = await auditor.AuditServerAsync("CONTOSO-FS01", true, 0, null, CancellationToken.None);

        Assert.Contains(all, a => a.Share.Name == "C$");
        Assert.Contains(all, a => a.Share.Name == "Backup$");
        Assert.Equal(new[] { "Finance", "Public", "Engineering" }, visible.Select(a => a.Share.Name));
        Assert.Equal(new[] { "Payroll" }, all.Single(a => a.Share.Name == "Finance").Subfolders.Select(f => f.RelativePath));
        Assert.All(visible, a => Assert.Empty(a.Subfolders));
    }

    [Fact]
    public async Task DemoAuditor_RefusesANameOutsideTheCatalogAndHonoursCancellation()
    {
        var auditor = new DemoServerAuditor();

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auditor.AuditServerAsync("FS99", false, 0, null, CancellationToken.None));
        Assert.Equal("FS99 is not part of the demo network.", unknown.Message);
        await Assert.ThrowsAsync<OperationCanceledException>(
            () => auditor.AuditServerAsync("CONTOSO-FS01", false, 0, null, new CancellationToken(true)));
    }

    [Fact]
    public void DemoNetwork_ShowsEveryFindingTheAnalyzerRaises()
    {
        // Each finding code must appear somewhere in the demo network, so a new analyzer code with
        // no demo data to raise it breaks this test.
        var outcome = Scan(new DemoServerAuditor(), CancellationToken.None, DemoCatalog.ServerNames.ToArray());

        var codes = outcome.Shares.SelectMany(s => s.Findings).Select(f => f.Code).Distinct().OrderBy(c => c);
        Assert.Equal(new[]
        {
            "ANONYMOUS_OR_GUEST", "BROAD_READ", "BROAD_WRITE", "BROKEN_INHERITANCE", "DENY_ACE", "EVERYONE_SENSITIVE_SHARE",
            "NULL_DACL", "ORPHAN_SID", "SHARE_ACL_UNREAD", "SUBFOLDER_BROAD_WRITE", "SUBFOLDER_BROKEN_INHERITANCE", "SYSTEM_FOLDER"
        }, codes);
        Assert.Equal(ShareRisk.High, outcome.Shares.Single(s => s.Share.Name == "Finance").OverallRisk);
        Assert.Contains(outcome.Shares, s => s.OverallRisk == ShareRisk.Ok);
        Assert.Empty(outcome.Issues);
    }
}
