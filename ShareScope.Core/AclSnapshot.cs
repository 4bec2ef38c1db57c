/*
 * Captures one ACL read: either a failure with its reason, or the owner, inheritance and DACL
 * flags with access entries.
 */
namespace ShareScope.Core;

public sealed record AclSnapshot(
    bool ReadSucceeded,
    string? FailureReason,
    string? Owner,
    bool? InheritanceProtected,
    bool? DaclPresent,
    IReadOnlyList<AccessEntry> Entries)
{
    public static AclSnapshot Failed(string reason)
        => new(false, reason, null, null, null, Array.Empty<AccessEntry>());

    /// <summary>
    /// A successful read with a present but empty DACL; owner and inheritance stay null.
    /// </summary>
    public static AclSnapshot NotApplicable()
        => new(true, null, null, null, true, Array.Empty<AccessEntry>());

    /// <summary>
    /// ToList enumerates the entries once, here, so a lazy source is not rerun later.
    /// </summary>
    public static AclSnapshot FromEntries(
        IEnumerable<AccessEntry> entries,
        string? owner = null,
        bool inheritanceProtected = false,
        bool daclPresent = true)
        => new(true, null, owner, inheritanceProtected, daclPresent, entries.ToList());
}
