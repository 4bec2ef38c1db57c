/*
 * Builds core records through the real summariser, formatter and analyzer, so expected values
 * follow those rules rather than copied strings. Audit analyzes a share's entries against an empty
 * NTFS ACL, and ReadCsv turns exported files back into rows for column checks.
 */
using System.Text;
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>Builders for the evidence the readers collect, and a small CSV reader for the exports.</summary>
internal static class TestData
{
    /// <summary>
    /// The defaults give a resolved Allow entry with Read rights on Ntfs, inheriting to subfolders
    /// and files with propagation 0.
    /// </summary>
    public static AccessEntry Entry(string identity, string? sid, uint mask = RightsSummarizer.Read,
        AceEffect effect = AceEffect.Allow, PermissionLayer layer = PermissionLayer.Ntfs, bool resolved = true)
        => new(identity, resolved, sid, RightsSummarizer.Summarize(mask, layer), effect, false,
            AppliesToFormatter.Describe(AppliesToFormatter.ContainerInherit | AppliesToFormatter.ObjectInherit, 0, layer), layer);

    public static ShareInfo Share(string name = "Data", string path = @"D:\Data", ShareKind kind = ShareKind.Disk,
        string server = "FS01")
        => new(server, name, path, kind, "Team data", 3);

    public static AclSnapshot Acl(params AccessEntry[] entries) => AclSnapshot.FromEntries(entries);

    public static ShareAudit Audit(string server, string name, params AccessEntry[] shareEntries)
        => RiskAnalyzer.Analyze(Share(name, @"D:\" + name, server: server), Acl(shareEntries), Acl());

    public static string TempFolder()
    {
        // The GUID gives each call its own folder, and the N format writes it as 32 hex digits
        // with no hyphens.
        var folder = Path.Combine(Path.GetTempPath(), "sharescope-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Splits RFC 4180 text into rows of fields.</summary>
    public static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field adds one literal quote and skips the
                // second character. Commas and newlines inside quotes stay in the field.
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (ch == '"') { quoted = false; }
                else { field.Append(ch); }
            }
            else if (ch == '"') { quoted = true; }
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch == '\n')
            {
                // TrimEnd removes the \r left by CRLF endings before the row is stored and a new
                // row begins.
                row.Add(field.ToString().TrimEnd('\r'));
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else { field.Append(ch); }
        }

        return rows;
    }
}
