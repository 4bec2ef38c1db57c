/*
 * Maps a 32-bit access mask to a RightsSummary. Known bundles are recognised by exact match, after
 * the generic bits are expanded and Synchronize is dropped. Any other mask is spelled out as a
 * comma-joined list of capabilities. Make packs the text and the full, change, write, read and
 * special flags, in that order.
 */
using System.Collections.Generic;
using System.Linq;

namespace ShareScope.Core;

/// <summary>
/// Numeric values of the file and generic access mask bits, with the summarizer that turns a
/// mask into a sentence a person can act on.
/// </summary>
public static class RightsSummarizer
{
    public const uint FileReadData = 0x0000_0001;
    public const uint FileWriteData = 0x0000_0002;
    public const uint FileAppendData = 0x0000_0004;
    public const uint FileReadEa = 0x0000_0008;
    public const uint FileWriteEa = 0x0000_0010;
    public const uint FileExecute = 0x0000_0020;
    public const uint FileDeleteChild = 0x0000_0040;
    public const uint FileReadAttributes = 0x0000_0080;
    public const uint FileWriteAttributes = 0x0000_0100;
    public const uint Delete = 0x0001_0000;
    public const uint ReadControl = 0x0002_0000;
    public const uint WriteDac = 0x0004_0000;
    public const uint WriteOwner = 0x0008_0000;
    public const uint Synchronize = 0x0010_0000;
    public const uint GenericAll = 0x1000_0000;
    public const uint GenericExecute = 0x2000_0000;
    public const uint GenericWrite = 0x4000_0000;
    public const uint GenericRead = 0x8000_0000;
    public const uint FullControl = 0x001F_01FF;
    public const uint Modify = 0x0013_01BF;
    public const uint ReadAndExecute = 0x0012_00A9;
    public const uint Read = 0x0012_0089;
    public const uint Write = 0x0000_0116;
    public const uint FileGenericWrite = 0x0012_0116;

    private const uint GenericBits = 0xF000_0000;
    private const uint WriteCapabilityBits = 0x000D_0156; // add/delete/attributes/ea/dac/owner/write data
    private const uint ReadCapabilityBits = 0x0000_0089; // data/ea/attributes

    /// <summary>Turns one access mask into a summary a person can act on.</summary>
    /// <param name="mask">The effective mask after generic bits were translated.</param>
    /// <param name="layer">Where the mask applies, used to choose between share and NTFS wording.</param>
    public static RightsSummary Summarize(uint mask, PermissionLayer layer)
    {
        // GenericAll returns before any expansion, so a mask carrying it reads as Full Control
        // whatever else is set.
        if ((mask & GenericAll) != 0)
        {
            return Make("Full Control", true, true, true, true, false);
        }

        var work = mask;
        // Generic bits would otherwise hide the named rights from every check below.
        if ((mask & GenericRead) != 0)
        {
            work |= Read;
        }

        if ((mask & GenericWrite) != 0)
        {
            work |= FileGenericWrite;
        }

        if ((mask & GenericExecute) != 0)
        {
            work |= ReadAndExecute;
        }

        // Clears the four generic bits and Synchronize (0x0010_0000), which nearly every named
        // bundle carries. For example, GenericRead alone becomes 0x8012_0089 in work and
        // 0x0002_0089 here, which then matches the Read case below.
        var relevant = work & 0x0FEF_FFFF;

        // This is FullControl without Synchronize, so a stored 0x001F_01FF arrives here as
        // 0x000F_01FF and matches. Any bit kept in the 0x0F00_0000 range breaks every exact match
        // and falls through to the list.
        var named = 0x000F_0000u | 0x0000_1FFu; // standard rights plus the file rights
        // Delete, WriteDac and WriteOwner count as write capability, so a mask with only Delete
        // still reports write as true.
        var hasWrite = (relevant & WriteCapabilityBits) != 0;
        var hasRead = (relevant & ReadCapabilityBits) != 0;

        if (relevant == named)
        {
            return Make("Full Control", true, true, true, true, false);
        }

        if (relevant == (ReadControl | Delete | 0x0000_01BF))
        {
            return Make(layer == PermissionLayer.Share ? "Change" : "Modify", false, true, true, true, false);
        }

        // Read & Execute without Synchronize; on the share layer the same bundle is worded as
        // plain Read.
        if (relevant == (ReadControl | 0x0000_00A9) && !hasWrite)
        {
            return Make(layer == PermissionLayer.Share ? "Read" : "Read & Execute", false, false, false, true, false);
        }

        if (relevant == (ReadControl | 0x0000_0089) && !hasWrite)
        {
            return Make("Read", false, false, false, true, false);
        }

        // && binds tighter than ||, so this accepts either bare Write (0x116) or FileGenericWrite
        // without Synchronize (0x0002_0116). 0x116 shares no bit with the read bits, so !hasRead
        // holds for both.
        if (relevant == Write && !hasRead || relevant == (ReadControl | Write) && !hasRead)
        {
            return Make("Write", false, false, true, false, false);
        }

        // Reached when nothing survives the masking above, for example a bare Synchronize mask of
        // 0x0010_0000.
        if (relevant == 0)
        {
            return Make("None", false, false, false, false, false);
        }

        // Tracing GenericRead|GenericWrite: relevant is 0x0002_019F, so Write is added, then Read
        // (bit 0x20 is clear). The result is "Write, Read" with the write, read and special flags
        // set.
        var parts = new List<string>();
        if ((relevant & (Write | FileAppendData | FileWriteEa | FileWriteAttributes | FileDeleteChild)) != 0)
        {
            parts.Add("Write");
        }

        if ((relevant & Delete) != 0)
        {
            parts.Add("Delete");
        }

        if ((relevant & WriteDac) != 0)
        {
            parts.Add("Change permissions");
        }

        if ((relevant & WriteOwner) != 0)
        {
            parts.Add("Take ownership");
        }

        if (hasRead && (relevant & FileExecute) != 0 && layer != PermissionLayer.Share)
        {
            parts.Add("Read & Execute");
        }
        else if (hasRead)
        {
            parts.Add("Read");
        }
        else if ((relevant & FileExecute) != 0)
        {
            parts.Add("Execute");
        }

        // Only bits outside every check remain here, such as ReadControl alone (0x0002_0000).
        if (parts.Count == 0)
        {
            parts.Add("Special");
        }

        return Make(string.Join(", ", parts), false, false, hasWrite, hasRead, true);
    }

    private static RightsSummary Make(string text, bool full, bool change, bool write, bool read, bool special)
    {
        return new RightsSummary(text, full, change, write, read, special);
    }
}
