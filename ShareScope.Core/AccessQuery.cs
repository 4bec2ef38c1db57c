/*
 * Finds every access entry in a set of share audits that names a queried identity or an identity
 * reached through its group expansion. Find builds the principal list, then passes each audit's
 * share ACL, top-level NTFS ACL and subfolder ACLs through Collect. It returns the hits sorted by
 * server, share, path and layer. Collect adds at most one hit per entry, labelled by how the entry
 * matched.
 */
namespace ShareScope.Core;

/// <summary>Finds where an identity is allowed or denied across a set of audited shares.</summary>
public static class AccessQuery
{
    public static IReadOnlyList<AccessHit> Find(
        IReadOnlyList<ShareAudit> shares,
        string identity,
        GroupExpansion expansion)
    {
        // A blank or whitespace identity returns an empty result without looking at the shares or
        // the expansion.
        if (string.IsNullOrWhiteSpace(identity))
        {
            return Array.Empty<AccessHit>();
        }

        // Match the direct user first, then anything reached through visible group membership.
        var principals = new List<string> { identity.Trim() };
        // Expansion identities are trimmed and added in their given order. Blanks and
        // case-insensitive duplicates are skipped, and so is an extra whose simple name matches an
        // existing principal that also has the queried identity's simple name.
        foreach (var extra in expansion.Identities)
        {
            if (!string.IsNullOrWhiteSpace(extra)
                && !principals.Any(existing => existing.Equals(extra.Trim(), StringComparison.OrdinalIgnoreCase))
                && !principals.Any(existing => IdentityRules.SimpleName(existing)
                    .Equals(IdentityRules.SimpleName(extra), StringComparison.OrdinalIgnoreCase)
                    && IdentityRules.SimpleName(existing).Equals(IdentityRules.SimpleName(identity), StringComparison.OrdinalIgnoreCase)))
            {
                principals.Add(extra.Trim());
            }
        }

        var hits = new List<AccessHit>();
        foreach (var audit in shares)
        {
            // Share-level entries are reported at the UNC path. NTFS entries use the local path,
            // or the UNC path when the share has no local path.
            Collect(hits, audit.Share, audit.Share.UncPath, audit.ShareAcl.Entries, identity, principals);
            var ntfsPath = string.IsNullOrWhiteSpace(audit.Share.Path) ? audit.Share.UncPath : audit.Share.Path;
            Collect(hits, audit.Share, ntfsPath, audit.NtfsAcl.Entries, identity, principals);
            foreach (var folder in audit.Subfolders)
            {
                Collect(hits, audit.Share, folder.FullPath, folder.Entries, identity, principals);
            }
        }

        return hits
            .OrderBy(h => h.Server, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Share, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(h => h.Layer)
            .ToList();
    }

    private static void Collect(
        List<AccessHit> hits,
        ShareInfo share,
        string path,
        IReadOnlyList<AccessEntry> entries,
        string queried,
        IReadOnlyList<string> principals)
    {
        foreach (var entry in entries)
        {
            string? viaLabel = null;
            // The untrimmed queried identity is tested first, and a match there gives Direct.
            // Otherwise the first principal in list order that matches gives the Via label.
            // Entries that match nothing are dropped.
            if (IdentityRules.SameIdentity(queried, entry))
            {
                viaLabel = "Direct";
            }
            else
            {
                foreach (var principal in principals)
                {
                    if (IdentityRules.SameIdentity(principal, entry))
                    {
                        viaLabel = "Via " + principal;
                        break;
                    }
                }
            }

            if (viaLabel is not null)
            {
                hits.Add(new AccessHit(
                    share.Server,
                    share.Name,
                    path,
                    entry.Layer,
                    entry.Identity,
                    viaLabel,
                    entry.Rights.Text,
                    entry.Effect,
                    entry.Inherited,
                    entry.AppliesTo));
            }
        }
    }
}
