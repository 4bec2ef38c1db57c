/*
 * Immutable records carry a share scan's request, progress, problems and results. A ShareAudit
 * rates itself from its findings: the highest severity sets the overall risk. Findings of equal
 * severity are ranked by a fixed code order, so the worst one is reported first. ScanOutcome
 * counts audits per risk level using that same rating.
 */
namespace ShareScope.Core;

public sealed record ShareAudit(
    ShareInfo Share,
    string Owner,
    AclSnapshot ShareAcl,
    AclSnapshot NtfsAcl,
    IReadOnlyList<SubfolderInspection> Subfolders,
    IReadOnlyList<RiskFinding> Findings)
{
    public ShareRisk OverallRisk
    {
        get
        {
            var highest = RiskSeverity.Info;
            foreach (var finding in Findings)
            {
                if (finding.Severity > highest)
                    highest = finding.Severity;
            }

            // Any severity other than Review or High maps to Ok, including Info when Findings is
            // empty.
            return highest switch
            {
                RiskSeverity.Review => ShareRisk.Review,
                RiskSeverity.High => ShareRisk.High,
                _ => ShareRisk.Ok
            };
        }
    }

    public RiskFinding? TopFinding => Findings
        .OrderByDescending(f => f.Severity)
        .ThenBy(f => FindingOrder(f.Code))
        .FirstOrDefault();

    /// <summary>
    /// Empty when Findings is empty.
    /// </summary>
    public string TopTitle => TopFinding?.Title ?? "";

    /// <summary>
    /// Lower numbers win ties at equal severity, and any unlisted code gets 20, so it ranks after
    /// every listed code.
    /// </summary>
    private static int FindingOrder(string code) => code switch
    {
        "NULL_DACL" => 0,
        "ANONYMOUS_OR_GUEST" => 1,
        "EVERYONE_SENSITIVE_SHARE" => 2,
        "BROAD_WRITE" => 3,
        "SUBFOLDER_BROAD_WRITE" => 4,
        "BROAD_READ" => 5,
        "SYSTEM_FOLDER" => 6,
        "BROKEN_INHERITANCE" => 7,
        "SUBFOLDER_BROKEN_INHERITANCE" => 8,
        "ORPHAN_SID" => 9,
        "DENY_ACE" => 10,
        _ => 20
    };
}

public sealed record ScanIssue(string Server, string Share, string Message);

public sealed record ScanProgress(string Message, int CompletedServers, int TotalServers);

public sealed record ScanRequest(
    IReadOnlyList<string> Servers,
    bool HideAdminAndHidden,
    int SubfolderDepth,
    int MaxParallelServers = 4);

public sealed record ScanOutcome(
    IReadOnlyList<ShareAudit> Shares,
    IReadOnlyList<ScanIssue> Issues,
    bool Canceled)
{
    public int Count(ShareRisk risk) => Shares.Count(s => s.OverallRisk == risk);
}

public sealed record GroupExpansion(IReadOnlyList<string> Identities, bool ExpandedFromDirectory, string Note);
