using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ShareScope.Core;

/// <summary>Walks the supplied server list and collects every share it could read.</summary>
public sealed class ScanOrchestrator : IAuditSession
{
    private readonly IServerAuditor _auditor;

    /// <summary>Builds a session that audits the supplied servers through the given implementation.</summary>
    public ScanOrchestrator(IServerAuditor auditor)
    {
        _auditor = auditor;
    }

    /// <summary>Runs the scan, capped at the supplied limit of servers at once.</summary>
    public async Task<ScanOutcome> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        var shares = new ConcurrentBag<ShareAudit>();
        var issues = new ConcurrentBag<ScanIssue>();

        // A scan that listed the same server twice would only waste time, but a duplicate share
        // in the grid would be confusing. Distinct keeps the scan predictable.
        var servers = request.Servers
            .Where(server => !string.IsNullOrWhiteSpace(server))
            .Select(server => server.Trim())
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        var total = servers.Count;
        var completed = 0;
        var canceled = 0;
        // A limit of zero or less would leave the semaphore with no slots, so it is raised to 1.
        var limit = Math.Max(1, request.MaxParallelServers);
        using var gate = new SemaphoreSlim(limit);

        // Per-server failures land in the issues bag instead of faulting the whole scan, so one
        // unreachable host never throws away the shares that were read from the rest.
        var tasks = servers.Select(async server =>
        {
            try
            {
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Record the cancellation here instead of letting it rethrow from WhenAll. This
                // task never acquired the gate, so it must not count as finished or release it.
                Interlocked.Exchange(ref canceled, 1);
                return;
            }
            try
            {
                // This catches a cancellation that arrives after the gate was taken. The catch
                // below records it, and finally still releases the slot.
                cancellationToken.ThrowIfCancellationRequested();
                // Reports from concurrent servers can interleave, so the counts are not guaranteed
                // to arrive in increasing order.
                progress?.Report(new ScanProgress("Reading shares on " + server, Volatile.Read(ref completed), total));
                // A synchronous throw from the auditor, as on unsupported platforms, is caught
                // below and becomes one issue per server.
                foreach (var share in await _auditor.AuditServerAsync(server, request.HideAdminAndHidden, request.SubfolderDepth, progress, cancellationToken).ConfigureAwait(false))
                {
                    shares.Add(share);
                }
            }
            catch (OperationCanceledException)
            {
                // Shares from a canceled server are never added, because the list is only iterated
                // after the await returns. Other servers' shares are kept.
                Interlocked.Exchange(ref canceled, 1);
            }
            catch (System.Exception ex)
            {
                issues.Add(new ScanIssue(server, null, ex.Message));
            }
            finally
            {
                // Failed and canceled servers count as finished. Only servers canceled while
                // waiting at the gate keep done below total.
                var done = Interlocked.Increment(ref completed);
                progress?.Report(new ScanProgress("Finished " + server, done, total));
                gate.Release();
            }
        });

        await Task.WhenAll(tasks).ConfigureAwait(false);

        // ConcurrentBag has no defined order, so this sort sets the display order. Exact ties keep
        // bag order.
        var ordered = shares
            .OrderByDescending(share => share.OverallRisk)
            .ThenBy(share => share.Share.Server, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(share => share.Share.Name, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        var issueList = issues.OrderBy(issue => issue.Server, System.StringComparer.OrdinalIgnoreCase).ToList();
        return new ScanOutcome(ordered, issueList, canceled == 1);
    }
}

/// <summary>Used when group expansion is off. The typed identity is the only thing matched.</summary>
public sealed class DirectOnlyGroupResolver : IGroupMembershipResolver
{
    /// <summary>Returns the identity itself with a notice that nothing was expanded.</summary>
    public GroupExpansion Expand(string identity)
    {
        // A blank identity gives an empty list rather than a single whitespace entry.
        var safeIdentity = string.IsNullOrWhiteSpace(identity) ? Array.Empty<string>() : new[] { identity.Trim() };
        return new GroupExpansion(safeIdentity, false, "Group membership was not expanded. Showing direct ACE matches only.");
    }
}

/// <summary>Stand-in used off Windows, where the share and ACL APIs the audit needs do not exist.</summary>
public sealed class UnsupportedPlatformAuditor : IServerAuditor
{
    /// <summary>Always throws, because there is nothing to enumerate on this platform.</summary>
    public Task<IReadOnlyList<ShareAudit>> AuditServerAsync(string server, bool hideAdminAndHidden, int subfolderDepth, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        throw new InvalidOperationException("Share enumeration uses Windows networking APIs and is available in the Windows build of ShareScope.");
    }
}
