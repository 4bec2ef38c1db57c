using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ShareScope.Core;

/// <summary>
/// Word-aware detection of sensitive and system paths. Matching is on whole keyword tokens and on
/// adjacent-token pairs in the raw name, so a keyword is never found inside an unrelated word.
/// </summary>
public static class SensitivePathRules
{
    /// <summary>
    /// Compound keywords such as "humanresources" can only match through the adjacent-token pair
    /// below, e.g. "Human Resources" or "Human_Resources".
    /// </summary>
    private static readonly HashSet<string> Keywords = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "finance", "payroll", "salary", "salaries", "hr", "humanresources", "confidential", "secret",
        "executive", "executives", "legal", "contract", "contracts", "personal", "personnel", "medical",
        "hipaa", "ssn", "tax", "taxes", "board", "merger", "acquisition", "benefits", "compensation"
    };

    /// <summary>True when the share name or any folder in the path looks sensitive.</summary>
    public static bool IsSensitive(string shareName, string path)
    {
        return ContainsKeyword(shareName) || ContainsKeyword(path);
    }

    /// <summary>
    /// True when a share path points at a protected system location: a drive root, Windows,
    /// Program Files or Program Files (x86).
    /// </summary>
    public static bool IsSystemFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // Forward slashes become backslashes so every pattern below only has to handle one
        // separator.
        var value = path.Replace('/', '\\').Trim().TrimEnd();
        // Drops the extended-length prefix so "\\?\C:\Windows" is judged like "C:\Windows".
        if (value.StartsWith(@"\\?\", System.StringComparison.Ordinal))
        {
            value = value[4..];
        }

        value = value.TrimEnd();

        // A bare drive root such as "C:" or "C:\".
        if (Regex.IsMatch(value, @"^[A-Za-z]:\\?$"))
        {
            return true;
        }

        // The folder must end or be followed by a backslash, so "C:\Windows2" does not match.
        // "Program Files (x86)" needs its own pattern for the same reason.
        return Regex.IsMatch(value, @"^[A-Za-z]:\\Windows(\\.*)?$", RegexOptions.IgnoreCase)
               || Regex.IsMatch(value, @"^[A-Za-z]:\\Program Files(\\.*)?$", RegexOptions.IgnoreCase)
               || Regex.IsMatch(value, @"^[A-Za-z]:\\Program Files \(x86\)(\\.*)?$", RegexOptions.IgnoreCase);
    }

    private static bool ContainsKeyword(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Split the raw name into alphanumeric tokens, lowercasing each token.
        var tokens = Regex.Split(value, "[^A-Za-z0-9]+")
            .Where(part => part.Length > 0)
            .Select(part => part.ToLowerInvariant())
            .ToList();

        // Only whole tokens match: "Q3-Finance" splits into "q3" and "finance" and matches, but
        // "FinanceBackup" stays one token and does not.
        for (var i = 0; i < tokens.Count; i++)
        {
            if (Keywords.Contains(tokens[i]))
            {
                return true;
            }

            // Adjacent tokens only ("Pay roll"), never across a whole path.
            if (i + 1 < tokens.Count && Keywords.Contains(tokens[i] + tokens[i + 1]))
            {
                return true;
            }
        }

        return false;
    }
}
