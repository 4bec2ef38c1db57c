namespace ShareScope.Core;

/// <summary>The kind of a share.</summary>
public enum ShareKind
{
    /// <summary>
    /// Classify returns Unknown for any base type outside 0 to 3.
    /// </summary>
    Disk,
    Printer,
    Ipc,
    Admin,
    Special,
    Unknown
}
