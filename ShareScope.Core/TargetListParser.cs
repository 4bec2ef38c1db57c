using System.Collections.Generic;
using System.Text;

namespace ShareScope.Core;

/// <summary>
/// Reads a CSV or line-based file of servers/devices to audit. It recognises common IT export
/// shapes: a plain one-per-line list, a list with a header row, and a CSV inventory whose server
/// name sits in a spreadsheet column.
/// </summary>
public static class TargetListParser
{
    private static readonly HashSet<string> HeaderNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "server", "servers", "computer", "computername", "name", "host", "hostname", "ip", "ipaddress", "fqdn"
    };

    /// <summary>
    /// Extracts unique target tokens from <paramref name="text"/> in the order they first appear.
    /// When a header row names a server column, only that column is read; otherwise each field that
    /// looks like a hostname or IP address is captured.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return System.Array.Empty<string>();
        }

        var rows = new List<List<string>>();
        // Turns CRLF and lone CR into LF, so exports from any platform split the same way.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Blank lines and lines starting with "#" or "//" are treated as comments and never
            // become rows.
            if (line.Length == 0 || line.StartsWith("#", System.StringComparison.Ordinal) || line.StartsWith("//", System.StringComparison.Ordinal))
            {
                continue;
            }

            var fields = SplitFields(line);
            if (fields.Count > 0)
            {
                rows.Add(fields);
            }
        }

        if (rows.Count == 0)
        {
            return System.Array.Empty<string>();
        }

        // Only the first kept row is tested as a header. If any field in it equals a header word,
        // that column is used and the row itself is skipped.
        var column = 0;
        var startRow = 0;
        if (TryFindHeaderColumn(rows[0], out column))
        {
            startRow = 1;
        }

        var tokens = new List<string>();
        for (var r = startRow; r < rows.Count; r++)
        {
            var fields = rows[r];
            // With a header, rows too short to reach the column give nothing. Without one, every
            // field is a candidate, and LooksLikeTarget filters them later.
            if (startRow == 1)
            {
                if (column < fields.Count)
                {
                    tokens.Add(fields[column]);
                }
            }
            else
            {
                tokens.AddRange(fields);
            }
        }

        // Duplicates are compared case-insensitively; the first spelling and the first-seen order
        // are kept.
        return Dedup(tokens);
    }

    /// <summary>Joins server names back into newline-separated text.</summary>
    public static string Format(IEnumerable<string> servers)
    {
        var builder = new StringBuilder();
        foreach (var server in servers)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                continue;
            }

            // Entries are separated by Environment.NewLine, with no trailing newline. Blank
            // entries are dropped.
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.Append(server.Trim());
        }

        return builder.ToString();
    }

    /// <summary>True when a single token looks like a computer name or IP address.</summary>
    public static bool LooksLikeTarget(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var token = value.Trim();
        // 253 characters is the longest DNS name.
        if (token.Length > 253)
        {
            return false;
        }

        if (token == ".")
        {
            return true;
        }

        foreach (var ch in token)
        {
            // Letters, digits, '-', '.', '_' and ':' (for IPv6) are allowed, so a name with a
            // space, such as "Server 01", is rejected.
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != ':' && ch != '_')
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryFindHeaderColumn(IReadOnlyList<string> fields, out int column)
    {
        for (var i = 0; i < fields.Count; i++)
        {
            if (HeaderNames.Contains(fields[i].Trim()))
            {
                column = i;
                return true;
            }
        }

        column = 0;
        return false;
    }

    private static List<string> SplitFields(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in line)
        {
            // A quote only switches quoting and is never kept, so a doubled quote adds nothing.
            // Inside quotes, commas, semicolons and tabs stay part of the field.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (!inQuotes && ch is ',' or ';' or '\t')
            {
                Add(fields, current);
                continue;
            }

            current.Append(ch);
        }

        Add(fields, current);
        return fields;
    }

    private static void Add(List<string> fields, StringBuilder current)
    {
        // Fields are trimmed and empty ones are dropped, so ",,srv" yields just "srv".
        var value = current.ToString().Trim();
        current.Clear();
        if (value.Length > 0)
        {
            fields.Add(value);
        }
    }

    private static System.Collections.Generic.IReadOnlyList<string> Dedup(IEnumerable<string> tokens)
    {
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var unique = new List<string>();
        foreach (var raw in tokens)
        {
            var token = raw.Trim().Trim('"');
            if (!LooksLikeTarget(token))
            {
                continue;
            }

            if (seen.Add(token))
            {
                unique.Add(token);
            }
        }

        return unique;
    }
}
