/*
 * Audits each share on one server and returns a risk analysis for each one. AuditServerAsync lists
 * the shares on a worker thread and can skip admin and hidden shares. It then audits the shares
 * one after another, each on a worker thread, and reports progress before each one. For each share
 * it reads the share ACL (NetApi first, WMI as fallback) and, for disk, printer and special
 * shares, the NTFS ACL through the UNC path. It walks subfolders when a depth is set, and
 * RiskAnalyzer combines the results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ShareScope.Core;

namespace ShareScope.Windows;

public sealed class WindowsServerAuditor : IServerAuditor
{
    public async Task<IReadOnlyList<ShareAudit>> AuditServerAsync(string server, bool hideAdminAndHidden,
        int subfolderDepth, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        // If both listing methods fail, the error surfaces here as InvalidOperationException.
        var shares = await Task.Run(() => ListShares(server), cancellationToken).ConfigureAwait(false);

        var audits = new List<ShareAudit>();
        foreach (var share in shares)
        {
            // Checked between shares, so a cancelled scan returns no partial list.
            cancellationToken.ThrowIfCancellationRequested();

            if (hideAdminAndHidden && (share.IsAdmin || share.IsHidden))
            {
                continue;
            }

            progress?.Report(new ScanProgress($"Reading {share.Server}\\{share.Name}", 0, 0));

            var audit = await Task.Run(
                () => AuditOne(share, subfolderDepth, progress, cancellationToken),
                cancellationToken).ConfigureAwait(false);

            audits.Add(audit);
        }

        return audits;
    }

    /// <summary>
    /// WMI is tried only when the NetApi enumeration throws, and the final error carries both
    /// messages.
    /// </summary>
    private static IReadOnlyList<ShareInfo> ListShares(string server)
    {
        try
        {
            return NativeShares.Enumerate(server);
        }
        catch (Exception nativeFailure)
        {
            try
            {
                return WmiShares.Enumerate(server);
            }
            catch (Exception wmiFailure)
            {
                throw new InvalidOperationException(
                    $"Could not list shares on {server}. NetShareEnum: {nativeFailure.Message} WMI: {wmiFailure.Message}");
            }
        }
    }

    private static ShareAudit AuditOne(ShareInfo share, int subfolderDepth, IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var shareAcl = ReadShareAcl(share);

        var ntfsAcl = AclSnapshot.NotApplicable();
        IReadOnlyList<SubfolderInspection> subfolders = Array.Empty<SubfolderInspection>();

        // Other kinds get no NTFS read and keep the not-applicable snapshot.
        bool reachable = share.Kind == ShareKind.Disk ||
                         share.Kind == ShareKind.Printer ||
                         share.Kind == ShareKind.Special;

        if (reachable)
        {
            string unc = UncPaths.Build(share.Server, share.Name, null);
            try
            {
                ntfsAcl = NtfsAclReader.Read(unc);
            }
            catch (Exception ex)
            {
                ntfsAcl = AclSnapshot.Failed(ex.Message);
            }

            // The walk is skipped when the NTFS read at the share root failed.
            if (subfolderDepth > 0 && ntfsAcl.ReadSucceeded)
            {
                try
                {
                    subfolders = NtfsAclReader.Walk(unc, subfolderDepth, cancellationToken,
                        path => progress?.Report(new ScanProgress($"Walking {path}", 0, 0)));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so that it is not turned into a finding.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed walk is not fatal, but a silent miss would let a bad folder look
                    // checked, so it is reported.
                    var partial = RiskAnalyzer.Analyze(share, shareAcl, ntfsAcl, null);
                    // The findings from the analysis without subfolders are copied, the walk
                    // failure is added as a Review finding pointing at the UNC path, and the
                    // record is returned with its Findings replaced.
                    var findings = new List<RiskFinding>(partial.Findings)
                    {
                        new(RiskSeverity.Review, "SUBFOLDER_WALK_FAILED",
                            "Subfolder walk did not finish",
                            "The subfolder walk stopped early. " + ex.Message, unc)
                    };
                    return partial with { Findings = findings };
                }
            }
        }

        return RiskAnalyzer.Analyze(share, shareAcl, ntfsAcl, subfolders);
    }

    private static AclSnapshot ReadShareAcl(ShareInfo share)
    {
        try
        {
            return NativeShares.ReadShareAcl(share.Server, share.Name);
        }
        catch (Exception first)
        {
            try
            {
                return WmiShares.ReadShareAcl(share.Server, share.Name);
            }
            catch (Exception second)
            {
                // Both messages are kept, and the audit continues with a failed share snapshot
                // instead of throwing.
                return AclSnapshot.Failed($"{first.Message} {second.Message}".Trim());
            }
        }
    }
}
