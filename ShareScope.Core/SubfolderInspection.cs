namespace ShareScope.Core;

/// <summary>A subfolder reached during recursion, with its relative path and own ACL.</summary>
public sealed record SubfolderInspection(
    string FullPath,
    string RelativePath,
    int Depth,
    bool InheritanceProtected,
    IReadOnlyList<AccessEntry> Entries);
