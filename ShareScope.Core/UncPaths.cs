namespace ShareScope.Core;

/// <summary>UNC path construction.</summary>
public static class UncPaths
{
    /// <summary>
    /// Builds <c>\\server\share</c>. A blank or local server (".", "localhost") resolves to the
    /// supplied local computer name, so the result is a true UNC path rather than a drive-relative
    /// <c>\\share</c>.
    /// </summary>
    public static string Build(string server, string share, string? localComputerName = null)
    {
        // Stray backslashes are removed, so "\\srv\" and "srv" both give "\\srv\data" for share
        // "data". The share is appended unchanged.
        var target = (server ?? string.Empty).Trim().Trim('\\');
        if (target.Length == 0 || target == "." || target == "localhost")
        {
            target = string.IsNullOrWhiteSpace(localComputerName) ? "localhost" : localComputerName.Trim();
        }

        return @"\\" + target + @"\" + share;
    }
}
