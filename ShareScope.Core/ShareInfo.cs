/*
 * Describes one share; the hidden and administrative flags and the UNC path are recomputed from
 * Name and Server on every read.
 */
namespace ShareScope.Core;

public sealed record ShareInfo(
    string? Server,
    string Name,
    string Path,
    ShareKind Kind,
    string? Description,
    int? CurrentConnections)
{
    public bool IsHidden => ShareClassifier.IsHidden(Name);
    public bool IsAdmin => ShareClassifier.IsAdministrative(Name);
    public string UncPath => UncPaths.Build(Server, Name, null);
}
