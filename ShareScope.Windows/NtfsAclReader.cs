/*
 * Reads the NTFS permissions of a folder and walks its subfolders to find the ones whose
 * permissions need a separate look. Read loads the owner, group and access sections and converts
 * each rule whose identity is a SID into an AccessEntry on the Ntfs layer. Walk recurses
 * depth-first down to a given depth. It skips reparse points and folders it cannot open, calls
 * Read on each child, and keeps only the folders IsInteresting accepts, with their entries
 * relabelled to the Subfolder layer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using ShareScope.Core;

namespace ShareScope.Windows;

internal static class NtfsAclReader
{
    public static AclSnapshot Read(string path)
    {
        var directory = new DirectoryInfo(path);
        var security = directory.GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group);

        string? owner = null;
        // The owner is requested as a SID so that name translation can fall back to the SID
        // string.
        if (security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier ownerSid)
        {
            owner = SidTranslator.ToName(ownerSid, out _);
        }

        var entries = new List<AccessEntry>();
        // Includes both explicit and inherited rules, with identities given as SIDs rather than
        // account names.
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            // Rules whose identity is not a SID are left out.
            if (rule.IdentityReference is not SecurityIdentifier sid)
            {
                continue;
            }

            var account = SidTranslator.ToName(sid, out bool resolved);
            var effect = rule.AccessControlType == AccessControlType.Deny ? AceEffect.Deny : AceEffect.Allow;

            entries.Add(new AccessEntry(
                account,
                resolved,
                sid.Value,
                RightsSummarizer.Summarize((uint)rule.FileSystemRights, PermissionLayer.Ntfs),
                effect,
                rule.IsInherited,
                AppliesToFormatter.Describe((int)rule.InheritanceFlags, (int)rule.PropagationFlags, PermissionLayer.Ntfs),
                PermissionLayer.Ntfs));
        }

        // AreAccessRulesProtected is true when the folder blocks inheritance from its parent.
        return AclSnapshot.FromEntries(entries, owner, security.AreAccessRulesProtected, true);
    }

    public static IReadOnlyList<SubfolderInspection> Walk(string root, int depth, CancellationToken cancellationToken,
        Action<string>? progress)
    {
        var results = new List<SubfolderInspection>();
        // A non-positive depth, a blank root or a missing folder gives an empty list.
        if (depth <= 0 || string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return results;
        }

        // Direct children are level 1 and recursion continues while level < depth, so a depth of 2
        // inspects the children and grandchildren of root.
        WalkLevel(root, root, 1, depth, results, cancellationToken, progress);
        return results;
    }

    private static void WalkLevel(string root, string current, int level, int maxDepth,
        List<SubfolderInspection> results, CancellationToken cancellationToken, Action<string>? progress)
    {
        IEnumerable<string> children;
        try
        {
            // If a folder's children cannot be listed, that folder's whole subtree is left out
            // without any report.
            children = Directory.EnumerateDirectories(current);
        }
        catch
        {
            return;
        }

        foreach (var child in children)
        {
            // Checked before each child, so cancellation reaches the caller as
            // OperationCanceledException partway through the tree.
            cancellationToken.ThrowIfCancellationRequested();

            DirectoryInfo info;
            try
            {
                info = new DirectoryInfo(child);
            }
            catch
            {
                continue;
            }

            // Do not chase junctions, symlinks, or reparse points: they are a well-known trick for
            // walking outside the share and for making this loop forever.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }

            // Reported before the ACL read so the caller sees which folder is being worked on.
            progress?.Invoke(child);

            AclSnapshot acl;
            try
            {
                acl = NtfsAclReader.Read(child);
            }
            catch
            {
                // An unreadable folder gets a failed snapshot instead of stopping the walk, and
                // its children are still visited below.
                acl = AclSnapshot.Failed("The folder permissions could not be read.");
            }

            if (IsInteresting(acl))
            {
                string relative = Relative(root, child);
                // Each entry is copied with its Layer set to Subfolder so it can be told apart
                // from the share root's own entries.
                var layered = acl.Entries.Select(entry => entry with { Layer = PermissionLayer.Subfolder }).ToList();
                results.Add(new SubfolderInspection(child, relative, level,
                    acl.InheritanceProtected ?? false, layered));
            }

            // Recursion happens whether or not this child was kept, so an ordinary folder can
            // still lead to an interesting grandchild.
            if (level < maxDepth)
            {
                WalkLevel(root, child, level + 1, maxDepth, results, cancellationToken, progress);
            }
        }
    }

    /// <summary>
    /// A subfolder is only worth showing when it breaks inheritance or carries a finding on its
    /// own. Otherwise the list just restates the share.
    /// </summary>
    private static bool IsInteresting(AclSnapshot acl)
    {
        if (!acl.ReadSucceeded)
        {
            return false;
        }

        if (acl.InheritanceProtected == true)
        {
            return true;
        }

        // One matching entry is enough: an orphaned SID, an allow for an anonymous or guest
        // identity, or an allow that gives a broad principal write-capable rights.
        return acl.Entries.Any(entry =>
            IdentityRules.IsOrphan(entry) ||
            (entry.Effect == AceEffect.Allow && IdentityRules.IsAnonymousOrGuest(entry)) ||
            (entry.Effect == AceEffect.Allow && IdentityRules.IsBroadPrincipal(entry) && entry.Rights.IsWriteCapable));
    }

    private static string Relative(string root, string full)
    {
        try
        {
            // Example: root \\srv\data and full \\srv\data\a\b give a\b. If full equals root, the
            // empty result falls back to the full path, and the catch covers a full path shorter
            // than root.
            string relative = full.Substring(root.Length).TrimStart('\\', '/');
            return string.IsNullOrWhiteSpace(relative) ? full : relative;
        }
        catch
        {
            return full;
        }
    }
}
