using System.Text.RegularExpressions;

namespace ShareScope.Core;

/// <summary>
/// Pure classification helpers for access-control entries. All work off already-resolved data
/// and never touch the operating system, so they are cheap to call and easy to test thoroughly.
///
/// SID matching is suffix-based on purpose: domain SIDs are S-1-5-21-{a}-{b}-{c}-{rid}, so Domain
/// Users is recognised as ...-513 and Domain Guest as ...-501 regardless of the local domain.
/// </summary>
public static class IdentityRules
{
    /// <summary>
    /// The pattern is a revision digit, an authority, then at least one sub-authority. "S-1-1-0"
    /// and "S-1-5-21-1-2-3-1001" match, but bare "S-1-5" does not.
    /// </summary>
    private static readonly Regex SidPattern = new(
        @"^S-\d-\d+(-\d+)+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Any number of sub-authorities, at least one, may sit between 21 and the final RID.
    /// "S-1-5-21-1-2-3-513" matches, but "S-1-5-21-513" does not.
    /// </summary>
    private static readonly Regex DomainUsersSid = new(
        @"^S-1-5-21(-\d+)+-513$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex DomainGuestSid = new(
        @"^S-1-5-21(-\d+)+-501$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True for the well-known Everyone group.</summary>
    public static bool IsEveryone(AccessEntry entry)
        => SidIs(entry, "S-1-1-0") || NameIs(entry, "Everyone");

    /// <summary>True for the well-known Authenticated Users group.</summary>
    public static bool IsAuthenticatedUsers(AccessEntry entry)
        => SidIs(entry, "S-1-5-11") || NameIs(entry, "Authenticated Users");

    /// <summary>True for domain Users, identified by its SID ending in -513 or its resolved name.</summary>
    public static bool IsDomainUsers(AccessEntry entry)
    {
        // Identity is tested as well because an unresolved entry carries the raw SID there.
        if (SidMatches(entry.Sid, DomainUsersSid) || SidMatches(entry.Identity, DomainUsersSid))
        {
            return true;
        }

        return SimpleName(entry.Identity).Equals("Domain Users", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for the <c>BUILTIN\Users</c> group, by SID or by its simple name.</summary>
    public static bool IsBuiltinUsers(AccessEntry entry)
    {
        if (SidIs(entry, "S-1-5-32-545"))
        {
            return true;
        }

        // The name fallback accepts any prefix, so both "BUILTIN\Users" and "DOMAIN\Users" count.
        return SimpleName(entry.Identity).Equals("Users", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for any of the broad "everybody who can log in" principals.</summary>
    public static bool IsBroadPrincipal(AccessEntry entry)
        => IsEveryone(entry) || IsAuthenticatedUsers(entry) || IsDomainUsers(entry) || IsBuiltinUsers(entry);

    /// <summary>True for the anonymous logon account.</summary>
    public static bool IsAnonymous(AccessEntry entry)
        => SidIs(entry, "S-1-5-7") || NameIs(entry, "ANONYMOUS LOGON");

    /// <summary>
    /// True for Guest, identified by the built-in Guests SID, a domain Guest SID (-501), or the
    /// resolved name. A guest detector must not rely on a name alone because deployments
    /// rename this account, but name-only data still needs to be caught.
    /// </summary>
    public static bool IsGuest(AccessEntry entry)
    {
        if (SidIs(entry, "S-1-5-32-546"))
        {
            return true;
        }

        if (SidMatches(entry.Sid, DomainGuestSid) || SidMatches(entry.Identity, DomainGuestSid))
        {
            return true;
        }

        return SimpleName(entry.Identity).Equals("Guest", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Anonymous logon or Guest.</summary>
    public static bool IsAnonymousOrGuest(AccessEntry entry)
        => IsAnonymous(entry) || IsGuest(entry);

    /// <summary>
    /// True for an entry whose SID could not be resolved to a name, which usually means the account
    /// has been deleted. The identity then contains the raw SID string.
    /// </summary>
    public static bool IsOrphan(AccessEntry entry)
    {
        // The flag alone is enough. The SID test also catches entries marked resolved whose name
        // is still a raw SID.
        if (!entry.IdentityResolved)
        {
            return true;
        }

        return LooksLikeSid(entry.Identity);
    }

    /// <summary>
    /// True for a string that is a raw SID rather than an account name. Used to recognise orphans
    /// independently of the resolution flag.
    /// </summary>
    public static bool LooksLikeSid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return SidPattern.IsMatch(value.Trim());
    }

    /// <summary>The name part of a <c>DOMAIN\Name</c> or <c>DOMAIN/Name</c> identity.</summary>
    public static string SimpleName(string identity)
    {
        // The last backslash wins over any forward slash: "A/B\C" gives "C", and "A\B/C" gives
        // "B/C". A trailing separator leaves the value whole, so "DOMAIN\" stays "DOMAIN\".
        var value = identity.Trim();
        var slash = value.LastIndexOf('\\');
        if (slash >= 0 && slash < value.Length - 1)
        {
            return value[(slash + 1)..].Trim();
        }

        var forward = value.LastIndexOf('/');
        if (forward >= 0 && forward < value.Length - 1)
        {
            return value[(forward + 1)..].Trim();
        }

        return value;
    }

    /// <summary>
    /// True when a candidate string (from the user's "Account to check") refers to the given entry,
    /// matching on resolved name, simple name, or raw SID case-insensitively.
    /// </summary>
    public static bool SameIdentity(string candidate, AccessEntry entry)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var value = candidate.Trim();

        // A SID-shaped candidate is compared only with SIDs, never with names.
        if (LooksLikeSid(value))
        {
            return SidEquals(value, entry.Sid) || SidEquals(value, entry.Identity);
        }

        // A string that misses the SID pattern, such as "S-1-5", may still equal the reported SID
        // exactly.
        if (!string.IsNullOrWhiteSpace(entry.Sid) && SidEquals(value, entry.Sid))
        {
            return true;
        }

        if (value.Equals(entry.Identity.Trim(), System.StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return SimpleName(value).Equals(SimpleName(entry.Identity), System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool SidIs(AccessEntry entry, string sid)
        => SidEquals(entry.Sid, sid) || SidEquals(entry.Identity, sid);

    /// <summary>
    /// Comparing simple names lets both "NT AUTHORITY\ANONYMOUS LOGON" and a bare "ANONYMOUS LOGON"
    /// match.
    /// </summary>
    private static bool NameIs(AccessEntry entry, string simple)
        => SimpleName(entry.Identity).Equals(simple, System.StringComparison.OrdinalIgnoreCase);

    private static bool SidMatches(string? value, Regex pattern)
        => !string.IsNullOrWhiteSpace(value) && pattern.IsMatch(value.Trim());

    /// <summary>
    /// A blank value on either side never matches. Otherwise both sides are trimmed and case is
    /// ignored, so " s-1-1-0" equals "S-1-1-0".
    /// </summary>
    private static bool SidEquals(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
           && !string.IsNullOrWhiteSpace(right)
           && left.Trim().Equals(right.Trim(), System.StringComparison.OrdinalIgnoreCase);
}
