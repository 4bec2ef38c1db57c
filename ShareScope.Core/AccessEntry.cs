namespace ShareScope.Core;

/// <summary>
/// One access-control entry (ACE) on a share or folder, with the identity already resolved.
/// </summary>
/// <param name="Identity">The resolved account name, or the raw SID when resolution failed.</param>
/// <param name="IdentityResolved">False when the SID could not be mapped to a name.</param>
/// <param name="Sid">The SID string, exactly as the server reported it, when available.</param>
/// <param name="Rights">What the ACE permits or denies.</param>
/// <param name="Effect">Allow or Deny.</param>
/// <param name="Inherited">True when the ACE was inherited from a parent container.</param>
/// <param name="AppliesTo">
/// For NTFS entries, where the ACE applies ("This folder only", "Files only", ...).
/// </param>
/// <param name="Layer">Whether this ACE is on the share or on the NTFS folder.</param>
public sealed record AccessEntry(
    string Identity,
    bool IdentityResolved,
    string? Sid,
    RightsSummary Rights,
    AceEffect Effect,
    bool Inherited,
    string? AppliesTo,
    PermissionLayer Layer);
