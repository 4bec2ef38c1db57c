namespace ShareScope.Core;

/// <summary>Where a permission entry comes from.</summary>
public enum PermissionLayer
{
    /// <summary>
    /// Share is 0, so it is the default layer.
    /// </summary>
    Share,
    Ntfs,
    Subfolder
}
