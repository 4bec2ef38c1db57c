/*
 * Renders audit data as text in two forms. The single-line forms join one access entry's fields
 * with single pipes and separate entries or findings with double pipes. FormatDetails builds a
 * multi-line report for one share from its facts, both permission layers, its subfolders and its
 * risk notes. It reuses FormatAce for each entry line and AppendAces for both top-level ACLs.
 */
using System.Text;

namespace ShareScope.Core;

/// <summary>
/// Readable prose for humans.
/// </summary>
public static class AuditText
{
    /// <summary>
    /// Every value other than Deny is shown as Allow.
    /// </summary>
    public static string Effect(AceEffect effect) => effect == AceEffect.Deny ? "Deny" : "Allow";

    public static string Inherited(bool inherited) => inherited ? "Inherited" : "Not inherited";

    public static string FormatAce(AccessEntry entry)
    {
        return $"{entry.Identity} | {entry.Rights.Text} | {Effect(entry.Effect)} | {Inherited(entry.Inherited)} | {entry.AppliesTo}";
    }

    public static string FormatAcl(IReadOnlyList<AccessEntry> entries)
    {
        // An empty list gives an empty string, not a placeholder word.
        return entries.Count == 0
            ? ""
            : string.Join(" || ", entries.Select(FormatAce));
    }

    public static string FormatFindings(IReadOnlyList<RiskFinding> findings)
    {
        return findings.Count == 0
            ? ""
            : string.Join(" || ", findings.Select(f => $"[{f.Severity}] {f.Title}: {f.Explanation}"));
    }

    public static string FormatSubfolders(IReadOnlyList<SubfolderInspection> folders)
    {
        if (folders.Count == 0)
        {
            return "";
        }

        return string.Join(" || ", folders.Select(folder =>
        {
            var parts = new List<string>();
            if (folder.InheritanceProtected)
            {
                parts.Add("broken inheritance");
            }

            if (folder.Entries.Count > 0)
            {
                parts.Add(FormatAcl(folder.Entries));
            }

            // A folder with intact inheritance and no entries still appears, as for example
            // Archive (checked). A protected folder with entries shows broken inheritance, a
            // semicolon, then its entries.
            var detail = parts.Count == 0 ? "checked" : string.Join("; ", parts);
            return $"{folder.RelativePath} ({detail})";
        }));
    }

    public static string FormatDetails(ShareAudit audit)
    {
        var builder = new StringBuilder();
        builder.AppendLine("ShareScope share details");
        builder.AppendLine($"Server: {audit.Share.Server}");
        builder.AppendLine($"Share: {audit.Share.Name}");
        builder.AppendLine($"UNC: {audit.Share.UncPath}");
        builder.AppendLine($"Path: {audit.Share.Path}");
        builder.AppendLine($"Type: {ShareClassifier.Display(audit.Share.Kind)}");
        builder.AppendLine($"Description: {audit.Share.Description}");
        // A missing connection count prints n/a and a missing owner prints Not available, so each
        // of these lines always appears.
        builder.AppendLine($"Connections: {audit.Share.CurrentConnections?.ToString() ?? "n/a"}");
        builder.AppendLine($"Owner: {audit.Owner ?? "Not available"}");
        builder.AppendLine($"Risk: {audit.OverallRisk}");
        builder.AppendLine();
        builder.AppendLine("Share permissions:");
        AppendAces(builder, audit.ShareAcl);
        builder.AppendLine();
        builder.AppendLine("NTFS permissions:");
        AppendAces(builder, audit.NtfsAcl);

        // The Subfolders section is written only when there are subfolders. The risk notes section
        // always prints, and shows None when there are no findings.
        if (audit.Subfolders.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Subfolders:");
            foreach (var folder in audit.Subfolders)
            {
                builder.AppendLine($"- {folder.RelativePath} (inheritance {(folder.InheritanceProtected ? "broken" : "intact")})");
                foreach (var entry in folder.Entries)
                {
                    builder.AppendLine($"  {FormatAce(entry)}");
                }
            }
        }

        builder.AppendLine();
        builder.AppendLine("Risk notes:");
        if (audit.Findings.Count == 0)
        {
            builder.AppendLine("- None");
        }
        else
        {
            foreach (var finding in audit.Findings)
            {
                builder.AppendLine($"- [{finding.Severity}] {finding.Title}. {finding.Explanation}");
            }
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    private static void AppendAces(StringBuilder builder, AclSnapshot acl)
    {
        // Checks run in order: a failed read reports its reason, then a missing list is reported,
        // then an empty one. Entries are listed only after all three checks pass.
        if (!acl.ReadSucceeded)
        {
            builder.AppendLine($"- Not read: {acl.FailureReason}");
            return;
        }

        // Only a value equal to false takes this branch. Any other value goes on to the entry
        // count.
        if (acl.DaclPresent == false)
        {
            builder.AppendLine("- No discretionary access list.");
            return;
        }

        if (acl.Entries.Count == 0)
        {
            builder.AppendLine("- No entries.");
            return;
        }

        foreach (var entry in acl.Entries)
        {
            builder.AppendLine($"- {FormatAce(entry)}");
        }
    }
}
