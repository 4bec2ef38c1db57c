/*
 * Lists a server's shares and reads the permission descriptor of a single share through the
 * Windows NetApi functions. Enumerate calls NetShareEnum at info level 2 in a loop, turns each
 * returned record into a ShareInfo, and frees each native buffer before the next call.
 * ReadShareAcl calls NetShareGetInfo at level 502 and passes the embedded security descriptor to
 * SecurityDescriptorReader. Both methods turn failures into Win32Exception, with a short message
 * from Describe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ShareScope.Core;

namespace ShareScope.Windows;

internal static class NativeShares
{
    /// <summary>
    /// -1 asks NetApi to allocate a buffer as large as the whole result needs.
    /// </summary>
    private const int MaxPreferredLength = -1;
    /// <summary>
    /// Returned when more entries remain, so the loop calls again with the updated resume handle.
    /// </summary>
    private const int ErrorMoreData = 234;

    public static IReadOnlyList<ShareInfo> Enumerate(string server)
    {
        var all = new List<ShareInfo>();
        // Resume handle carried across calls so that each NetShareEnum call continues where the
        // previous one stopped.
        int resume = 0;
        int status;
        do
        {
            status = NativeMethods.NetShareEnum(ServerNames.NetApi(server), 2, out var buffer, MaxPreferredLength,
                out var read, out _, ref resume);

            try
            {
                // ERROR_MORE_DATA still delivers a valid batch, so only other nonzero codes abort
                // the enumeration.
                if (status != 0 && status != ErrorMoreData)
                {
                    throw new Win32Exception(status, Describe(status));
                }

                int size = Marshal.SizeOf<ShareInfo2>();
                for (int i = 0; i < read; i++)
                {
                    var info = Marshal.PtrToStructure<ShareInfo2>(IntPtr.Add(buffer, i * size));
                    // Records with a null or empty name are skipped.
                    string name = Marshal.PtrToStringUni(info.NetName) ?? "";
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    string path = Marshal.PtrToStringUni(info.Path) ?? "";
                    string remark = Marshal.PtrToStringUni(info.Remark) ?? "";
                    var kind = ShareClassifier.Classify(info.Type, name);
                    // Counts above int.MaxValue become null instead of being forced through the
                    // int cast.
                    int? uses = info.CurrentUses > int.MaxValue ? null : (int)info.CurrentUses;

                    all.Add(new ShareInfo(ServerNames.Display(server), name, path, kind, remark, uses));
                }
            }
            finally
            {
                // Freed in finally so each batch's buffer is released even when a record fails to
                // convert or an error is thrown.
                if (buffer != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(buffer);
                }
            }
        } while (status == ErrorMoreData);

        return all;
    }

    public static AclSnapshot ReadShareAcl(string server, string share)
    {
        int status = NativeMethods.NetShareGetInfo(ServerNames.NetApi(server), share, 502, out var buffer);
        // A success code that comes with a null buffer is also treated as failure, and a buffer
        // returned with an error is freed before throwing.
        if (status != 0 || buffer == IntPtr.Zero)
        {
            if (buffer != IntPtr.Zero)
            {
                NativeMethods.NetApiBufferFree(buffer);
            }

            throw new Win32Exception(status, Describe(status));
        }

        try
        {
            var shareInfo = Marshal.PtrToStructure<ShareInfo502>(buffer);
            // The descriptor pointer points into buffer, so it has to be parsed before the finally
            // block frees that buffer.
            return SecurityDescriptorReader.FromPointer(shareInfo.SecurityDescriptor, PermissionLayer.Share);
        }
        finally
        {
            NativeMethods.NetApiBufferFree(buffer);
        }
    }

    private static string Describe(int code)
    {
        return code switch
        {
            5 => "Access denied.",
            53 => "The network path was not found.",
            65 => "Network access is denied.",
            2250 => "The server or share name was not found.",
            _ => $"Windows networking error {code}."
        };
    }
}
