using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ShareScope.Core;

/// <summary>
/// Audits the fictional servers of <see cref="DemoCatalog"/>. It contacts nothing and completes
/// synchronously, so a caller may block on it from the UI thread.
/// </summary>
public sealed class DemoServerAuditor : IServerAuditor
{
    /// <summary>Grades each catalog share of the server; throws for a name outside the catalog.</summary>
    public Task<IReadOnlyList<ShareAudit>> AuditServerAsync(string server, bool hideAdminAndHidden, int subfolderDepth,
        System.IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        if (!DemoCatalog.TryGetShares(server, out var shares))
        {
            throw new System.InvalidOperationException(server + " is not part of the demo network.");
        }

        var audits = new List<ShareAudit>();
        foreach (var demo in shares)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Filtered as WindowsServerAuditor does: after listing, admin and hidden alike.
            if (hideAdminAndHidden && (demo.Share.IsAdmin || demo.Share.IsHidden))
            {
                continue;
            }

            progress?.Report(new ScanProgress($"Reading {demo.Share.Server}\\{demo.Share.Name}", 0, 0));

            // Only the levels the walk would have reached; depth 0 reads no subfolders.
            var subfolders = demo.Subfolders.Where(folder => folder.Depth <= subfolderDepth).ToList();
            audits.Add(RiskAnalyzer.Analyze(demo.Share, demo.ShareAcl, demo.NtfsAcl, subfolders));
        }

        return Task.FromResult<IReadOnlyList<ShareAudit>>(audits);
    }
}
