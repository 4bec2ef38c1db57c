namespace ShareScope.Core;

/// <summary>Product identity shown in the UI and reports.</summary>
public static class AppInfo
{
    /// <summary>
    /// These are constants, so their values are compiled into every assembly that reads them.
    /// </summary>
    public const string Name = "ShareScope";
    public const string Version = "1.0.0";
    public const string Tagline = "Audit SMB shares and spot risky access";

    /// <summary>Statement that the tool is read-only.</summary>
    public const string ReadOnlyStatement = "ShareScope is read-only. It never changes share permissions, NTFS permissions, ownership, or files.";
}
