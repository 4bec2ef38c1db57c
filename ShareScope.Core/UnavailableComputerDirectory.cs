namespace ShareScope.Core;

/// <summary>Used when no Active Directory lookup is available. Always returns a clear message.</summary>
public sealed class UnavailableComputerDirectory : IComputerDirectory
{
    private readonly string _message;

    /// <summary>Builds a directory that explains why no computers could be listed.</summary>
    /// <param name="message">The reason to show. A null value becomes a short default note.</param>
    public UnavailableComputerDirectory(string? message = null)
    {
        // Only null is replaced. An empty or whitespace message is kept as given.
        _message = message ?? "Active Directory is not available. Add server names manually.";
    }

    /// <summary>Always reports a failure, with the stored reason, and no computers.</summary>
    public ComputerQueryResult Query(bool serversOrganizationalUnitOnly)
    {
        // The organizational-unit flag is ignored, since every query fails the same way.
        return new ComputerQueryResult(false, System.Array.Empty<string>(), _message);
    }
}
