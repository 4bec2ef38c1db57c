using System.IO;
using System.Linq;
using System.Text;

namespace ShareScope.Core;

/// <summary>
/// Writes a completed scan as CSV, one row per share, for spreadsheets and scheduled audits.
/// </summary>
public static class CsvExporter
{
    private static readonly string[] Header =
    {
        "Server", "Share", "UNC", "Path", "Type", "Description", "Connections", "Owner", "Risk", "Notes",
        "Share permissions", "NTFS permissions", "Subfolders", "Findings"
    };

    /// <summary>Writes UTF-8 without BOM, with rows in the outcome's order.</summary>
    public static void Write(string path, ScanOutcome outcome)
    {
        // A bare file name yields an empty directory, which skips creation and writes relative to
        // the working directory.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var builder = new StringBuilder();
        AppendRow(builder, Header);
        foreach (var share in outcome.Shares)
        {
            // Notes is the top finding's title, as in the main grid, and an unknown connection
            // count stays blank.
            AppendRow(builder, new[]
            {
                share.Share.Server,
                share.Share.Name,
                share.Share.UncPath,
                share.Share.Path,
                ShareClassifier.Display(share.Share.Kind),
                share.Share.Description,
                share.Share.CurrentConnections?.ToString() ?? "",
                share.Owner,
                share.OverallRisk.ToString(),
                share.TopTitle,
                AuditText.FormatAcl(share.ShareAcl.Entries),
                AuditText.FormatAcl(share.NtfsAcl.Entries),
                AuditText.FormatSubfolders(share.Subfolders),
                AuditText.FormatFindings(share.Findings)
            });
        }

        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    private static void AppendRow(StringBuilder builder, string?[] fields)
    {
        builder.Append(string.Join(",", fields.Select(Quote)));
        builder.Append("\r\n");
    }

    /// <summary>
    /// A field holding a comma, a quote, CR or LF is wrapped in quotes with inner quotes doubled;
    /// null becomes an empty field.
    /// </summary>
    private static string Quote(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
