/*
 * Sorts share names and raw type values into ShareKind values and display labels; Classify checks
 * the name before the type bits, so reserved names win over whatever type is reported.
 */
using System.Collections.Generic;

namespace ShareScope.Core;

/// <summary>Classifies shares and detects hidden or administrative ones.</summary>
public static class ShareClassifier
{
    /// <summary>
    /// Matched case-insensitively, so "admin$" also counts as administrative.
    /// </summary>
    private static readonly HashSet<string> ReservedAdmin = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "ADMIN$",
        "IPC$",
        "PRINT$"
    };

    /// <summary>
    /// Any trailing dollar counts as hidden, so C$ and ADMIN$ are hidden too.
    /// </summary>
    public static bool IsHidden(string? name) => !string.IsNullOrEmpty(name) && name.EndsWith("$", System.StringComparison.Ordinal);

    public static bool IsAdministrative(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        if (ReservedAdmin.Contains(name))
        {
            return true;
        }

        // Drive shares such as C$ or d$: exactly one letter followed by a dollar.
        return name.Length == 2 && name[1] == '$' && char.IsLetter(name[0]);
    }

    public static ShareKind Classify(uint shareType, string name)
    {
        if (name.Equals("IPC$", System.StringComparison.OrdinalIgnoreCase))
        {
            return ShareKind.Ipc;
        }

        if (IsAdministrative(name))
        {
            return ShareKind.Admin;
        }

        // Masks off the top four bits, so 0x80000000 alone gives base 0, a disk.
        var baseType = shareType & 0x0FFFFFFF;
        var kind = baseType switch
        {
            0 => ShareKind.Disk,
            1 => ShareKind.Printer,
            2 => ShareKind.Special,
            3 => ShareKind.Ipc,
            _ => ShareKind.Unknown
        };

        // A disk share whose name is hidden or whose high bit is set is reported as Special
        // instead.
        var deleteOnClose = (shareType & 0x80000000) != 0;
        if (kind == ShareKind.Disk && (IsHidden(name) || deleteOnClose))
        {
            return ShareKind.Special;
        }

        return kind;
    }

    public static string Display(ShareKind kind)
    {
        return kind switch
        {
            ShareKind.Disk => "Disk",
            ShareKind.Printer => "Printer",
            ShareKind.Ipc => "IPC",
            ShareKind.Admin => "Admin",
            ShareKind.Special => "Special",
            _ => "Unknown"
        };
    }
}
