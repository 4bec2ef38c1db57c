using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ShareScope.Core;

/// <summary>Audits every share on one server.</summary>
public interface IServerAuditor
{
    /// <param name="server">Host name or IP address.</param>
    /// <param name="hideAdminAndHidden">Omit administrative and hidden shares.</param>
    /// <param name="subfolderDepth">Subfolder depth sampled for permissions.</param>
    Task<IReadOnlyList<ShareAudit>> AuditServerAsync(string server, bool hideAdminAndHidden, int subfolderDepth, System.IProgress<ScanProgress>? progress, CancellationToken cancellationToken);
}
