/*
 * Declares the Netapi32 calls that list a server's shares or fetch one share's record, the call
 * that frees the buffers they return, and an advapi32 call that measures a security descriptor. It
 * also declares two sequential structs that mirror the level 2 and level 502 records in those
 * buffers. Their string fields are raw pointers, so they must be read before NetApiBufferFree
 * releases the buffer.
 */
using System.Runtime.InteropServices;

namespace ShareScope.Windows;

/// <summary>
/// P/Invoke for the Server service calls: SHARE_INFO_2 (no ACL) and SHARE_INFO_502,
/// whose SecurityDescriptor carries the share-level DACL for an administrator.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Returns a Win32 status code; on success, buffer points to entriesRead consecutive records of
    /// the requested level, and resumeHandle lets a caller continue a partial listing.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetShareEnum(
        string? serverName,
        int level,
        out nint buffer,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        ref int resumeHandle);

    /// <summary>
    /// Fills buffer with a single record of the given level for the named share.
    /// </summary>
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    public static extern int NetShareGetInfo(
        string? serverName,
        string netName,
        int level,
        out nint buffer);

    [DllImport("Netapi32.dll")]
    public static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// Reports the byte size of a self-relative descriptor, such as the one that SecurityDescriptor
    /// points to.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern uint GetSecurityDescriptorLength(nint securityDescriptor);
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ShareInfo2
{
    public nint NetName;
    public uint Type;
    public nint Remark;
    public uint Permissions;
    public uint MaxUses;
    public uint CurrentUses;
    public nint Path;
    public nint Password;
}

/// <summary>
/// Matches ShareInfo2 field for field, then adds Reserved and the descriptor pointer at the end.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct ShareInfo502
{
    public nint NetName;
    public uint Type;
    public nint Remark;
    public uint Permissions;
    public uint MaxUses;
    public uint CurrentUses;
    public nint Path;
    public nint Password;
    public uint Reserved;
    public nint SecurityDescriptor;
}
