/*
 * Declares one asynchronous scan that turns a ScanRequest into a ScanOutcome, with optional
 * progress reporting and cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ShareScope.Core;

public interface IAuditSession
{
    Task<ScanOutcome> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress, CancellationToken cancellationToken);
}
