/*
 * Grades one share by checking its share ACL, the NTFS ACL on its root and any inspected
 * subfolders, adding one RiskFinding per problem to a single list. Read failures, a missing DACL,
 * sensitive or system paths and broken inheritance are checked for the share as a whole.
 * AssessEntries applies the same per-entry rules to every ACL layer. The list is then deduplicated
 * and ordered before it is returned inside a ShareAudit, together with the evidence it was built
 * from.
 */
using System.Collections.Generic;
using System.Linq;

namespace ShareScope.Core;

/// <summary>Turns collected share evidence into plain language findings and a risk grade.</summary>
public static class RiskAnalyzer
{
    /// <summary>Builds the grade and findings for one share.</summary>
    public static ShareAudit Analyze(ShareInfo share, AclSnapshot shareAcl, AclSnapshot ntfsAcl, IReadOnlyList<SubfolderInspection>? subfolders = null)
    {
        // A null subfolder list behaves as an empty one, so the loop below and the copy into the
        // audit need no null check.
        var subs = subfolders ?? System.Array.Empty<SubfolderInspection>();
        var findings = new List<RiskFinding>();

        // The analysis does not stop on an unread share ACL; the failure reason, if any, is
        // appended and the whole message is trimmed.
        if (!shareAcl.ReadSucceeded)
        {
            findings.Add(Finding(RiskSeverity.Review, "SHARE_ACL_UNREAD", "Share permissions could not be read",
                ("Share permissions could not be read. " + shareAcl.FailureReason).Trim(),
                share.UncPath));
        }
        else if (shareAcl.DaclPresent == false)
        {
            // Only an explicit false reports a missing DACL, and only when the ACL was read; an
            // unread ACL is handled by the branch above.
            findings.Add(Finding(RiskSeverity.High, "NULL_DACL", "Share has no access list",
                "This share has no discretionary access list. Windows treats a missing share ACL as unrestricted, " +
                "so anyone who can reach the server can pass the share check.",
                share.UncPath));
        }

        var isDrive = share.Kind is ShareKind.Disk or ShareKind.Admin or ShareKind.Special;
        // An unreadable NTFS root is reported only for disk, admin and special shares; other kinds
        // get no finding for it.
        var driveNtfsUnread = isDrive && !ntfsAcl.ReadSucceeded;
        if (driveNtfsUnread)
        {
            findings.Add(Finding(RiskSeverity.Review, "NTFS_ACL_UNREAD", "NTFS permissions could not be read",
                ("NTFS permissions on the share root could not be read. " + ntfsAcl.FailureReason).Trim(),
                string.IsNullOrWhiteSpace(share.Path) ? share.UncPath : share.Path!));
        }

        AssessEntries(findings, shareAcl.Entries, "share", share.UncPath, false);
        AssessEntries(findings, ntfsAcl.Entries, "folder", share.Path, false);

        // On a sensitive share, each Allow entry for Everyone at the share level adds its own High
        // finding. This is separate from any BROAD_* finding AssessEntries raised for the same
        // entry; the codes differ, so Dedup keeps both.
        if (SensitivePathRules.IsSensitive(share.Name, share.Path))
        {
            foreach (var entry in shareAcl.Entries.Where(e => e.Effect == AceEffect.Allow && IdentityRules.IsEveryone(e)))
            {
                findings.Add(Finding(RiskSeverity.High, "EVERYONE_SENSITIVE_SHARE", "Everyone has " + entry.Rights.Text + " on a sensitive share",
                    $"Everyone has {entry.Rights.Text} at the share level on {share.Name}, which looks like a sensitive area. " +
                    "Anyone who can reach the server can pass the share check.",
                    share.UncPath));
            }
        }

        if (isDrive && ntfsAcl.InheritanceProtected == true)
        {
            findings.Add(Finding(RiskSeverity.Review, "BROKEN_INHERITANCE", "Inheritance is broken on the share root",
                "Inheritance is broken on the share root. Permissions here do not flow from the parent folder, " +
                "so access can drift away from the rest of the volume.",
                share.Path!));
        }

        if (SensitivePathRules.IsSystemFolder(share.Path))
        {
            findings.Add(Finding(RiskSeverity.Review, "SYSTEM_FOLDER", "Share points at a system folder",
                "This share exposes a system location (" + share.Path + "). Sharing a drive root, Windows, or Program Files opens a wide view of the server.",
                share.Path!));
        }

        // Subfolders get the broken-inheritance check plus the same entry rules. With subfolder
        // set, broad write is coded SUBFOLDER_BROAD_WRITE, while broad read keeps BROAD_READ.
        foreach (var sub in subs)
        {
            if (sub.InheritanceProtected)
            {
                findings.Add(Finding(RiskSeverity.Review, "SUBFOLDER_BROKEN_INHERITANCE", "Inheritance is broken on " + sub.RelativePath,
                    "Inheritance is broken on " + sub.RelativePath + ". This folder keeps its own permission list instead of inheriting from the share root.",
                    sub.FullPath));
            }

            AssessEntries(findings, sub.Entries, "subfolder " + sub.RelativePath, sub.FullPath, true);
        }

        var deduped = Dedup(findings);
        // The owner comes from the NTFS root when it is known, and otherwise from the share
        // descriptor.
        var owner = ntfsAcl.Owner ?? shareAcl.Owner;

        return new ShareAudit(share, owner, shareAcl, ntfsAcl, subs.ToList(), deduped);
    }

    private static void AssessEntries(List<RiskFinding> findings, IReadOnlyList<AccessEntry> entries, string layerName, string location, bool subfolder)
    {
        foreach (var entry in entries)
        {
            // The orphan check runs before the Deny and guest checks and does not continue, so an
            // orphaned Deny entry yields both ORPHAN_SID and DENY_ACE.
            if (IdentityRules.IsOrphan(entry))
            {
                findings.Add(Finding(RiskSeverity.Review, "ORPHAN_SID", "Unresolvable identity " + entry.Identity,
                    $"The entry for {entry.Identity} on the {layerName} could not be resolved to an account. " +
                    "Orphaned SIDs usually belong to a deleted user or group, or to a domain this computer cannot name, and they still grant or deny access.",
                    location));
            }

            if (entry.Effect == AceEffect.Deny)
            {
                findings.Add(Finding(RiskSeverity.Review, "DENY_ACE", "Deny for " + entry.Identity,
                    $"A Deny entry for {entry.Identity} blocks {entry.Rights.Text} on the {layerName}. Deny wins over Allow, so confirm the block is intentional.",
                    location));
                // The continue keeps a Deny entry from being graded as guest or broad access.
                continue;
            }

            if (IdentityRules.IsAnonymousOrGuest(entry))
            {
                var who = IdentityRules.IsAnonymous(entry) ? "Anonymous" : entry.Identity;
                findings.Add(Finding(RiskSeverity.High, "ANONYMOUS_OR_GUEST", entry.Identity + " is allowed " + entry.Rights.Text,
                    $"{who} is allowed {entry.Rights.Text} on the {layerName}. Guest and anonymous access lets people in without a normal user account.",
                    location));
                // Guest and anonymous entries stop here, so they are not reported a second time if
                // they also count as a broad principal.
                continue;
            }

            if (IdentityRules.IsBroadPrincipal(entry))
            {
                // Write capability is tested first, so a broad entry that both reads and writes
                // yields only the High write finding and not BROAD_READ as well. Broad entries
                // with neither flag add nothing.
                if (entry.Rights.IsWriteCapable)
                {
                    findings.Add(Finding(RiskSeverity.High, subfolder ? "SUBFOLDER_BROAD_WRITE" : "BROAD_WRITE",
                        entry.Identity + " has " + entry.Rights.Text,
                        $"{entry.Identity} has {entry.Rights.Text} on the {layerName}. That is a wide group, so a large set of people can add or change data here.",
                        location));
                }
                else if (entry.Rights.Read)
                {
                    findings.Add(Finding(RiskSeverity.Review, "BROAD_READ", entry.Identity + " has " + entry.Rights.Text,
                        $"{entry.Identity} has {entry.Rights.Text} on the {layerName}. Read access for a wide group is common on share permissions, " +
                        "and it still exposes every file the NTFS check allows.",
                        location));
                }
            }
        }
    }

    private static RiskFinding Finding(RiskSeverity severity, string code, string title, string explanation, string location)
    {
        return new RiskFinding(severity, code, title, explanation, location);
    }

    private static List<RiskFinding> Dedup(List<RiskFinding> findings)
    {
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var unique = new List<RiskFinding>();
        foreach (var finding in findings)
        {
            // Findings with the same code, title and location, compared case-insensitively,
            // collapse to the first one. For example, two Deny entries for one identity on the
            // same layer become one finding.
            var key = $"{finding.Code}|{finding.Title}|{finding.Location}";
            if (seen.Add(key))
            {
                unique.Add(finding);
            }
        }

        // Sorts by descending severity enum value, then by code. Findings with equal severity and
        // code stay in the order they were added, because LINQ ordering is stable.
        return unique.OrderByDescending(f => f.Severity).ThenBy(f => f.Code, System.StringComparer.Ordinal).ToList();
    }
}
