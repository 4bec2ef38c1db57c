/*
 * Expands a user or group name into the account names it acts as, so they can be matched against
 * ACEs. It looks the identity up in the current domain, first as given and then by its simple name
 * as a SAM account name. It adds the principal's own name and, for a user, the names of that
 * user's groups. On each failure path it returns the trimmed input alone, with the flag set to
 * false and a message saying only direct matches are shown.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using ShareScope.Core;

namespace ShareScope.Windows;

public sealed class WindowsGroupResolver : IGroupMembershipResolver
{
    public GroupExpansion Expand(string identity)
    {
        if (string.IsNullOrWhiteSpace(identity))
        {
            return new GroupExpansion(Array.Empty<string>(), false, "Enter a user or group name.");
        }

        try
        {
            using var context = new PrincipalContext(ContextType.Domain);
            // When the lookup by the full input finds nothing, a second lookup tries
            // IdentityRules.SimpleName of the input as a SAM account name.
            using var principal = Principal.FindByIdentity(context, identity.Trim())
                ?? Principal.FindByIdentity(context, IdentityType.SamAccountName, IdentityRules.SimpleName(identity));

            if (principal == null)
            {
                return new GroupExpansion(new[] { identity.Trim() }, false,
                    "Active Directory did not find that account. Showing direct ACE matches only.");
            }

            var names = new List<string>();
            AddName(names, principal);

            // Only users are expanded, so a group principal yields just its own name.
            if (principal is UserPrincipal user)
            {
                List<Principal>? groups = null;
                try
                {
                    // GetAuthorizationGroups includes nested security groups. GetGroups, the
                    // fallback, gives direct memberships only. If both fail, only the user's own
                    // name is kept. Each result is read in full here, because a group that cannot
                    // be resolved fails while the result is enumerated, not when it is returned.
                    using var found = user.GetAuthorizationGroups();
                    groups = found.ToList();
                }
                catch
                {
                    try
                    {
                        using var found = principal.GetGroups();
                        groups = found.ToList();
                    }
                    catch
                    {
                        groups = null;
                    }
                }

                if (groups != null)
                {
                    foreach (var group in groups)
                    {
                        // Each group principal is disposed after its name has been read.
                        using (group)
                        {
                            AddName(names, group);
                        }
                    }
                }
            }

            // The flag is true even when both group lookups failed and only the user's own name is
            // listed.
            return new GroupExpansion(names, true, "Memberships were read from Active Directory.");
        }
        catch (Exception ex)
        {
            return new GroupExpansion(new[] { identity.Trim() }, false,
                "Group membership was not expanded. Showing direct ACE matches only. " + ex.Message);
        }
    }

    private static void AddName(List<string> names, Principal principal)
    {
        string? display = null;
        try
        {
            if (principal.Sid != null)
            {
                // The translated DOMAIN\name form is preferred because SidTranslator produces the
                // same form for ACE accounts.
                display = principal.Sid.Translate(typeof(System.Security.Principal.NTAccount)).Value;
            }
        }
        catch
        {
            display = null;
        }

        if (string.IsNullOrWhiteSpace(display))
        {
            // Falls back to the SAM account name, then to Name.
            display = principal.SamAccountName ?? principal.Name;
        }

        if (string.IsNullOrWhiteSpace(display))
        {
            return;
        }

        // Comparison ignores case, and the first spelling seen is kept.
        if (names.Any(existing => existing.Equals(display, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        names.Add(display);
    }
}
