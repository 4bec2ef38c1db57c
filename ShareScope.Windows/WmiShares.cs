/*
 * Lists a server's shares and reads one share's share-level access list through WMI in the
 * root\cimv2 namespace. Each public call opens its own connection through Connect, so the class
 * keeps no state between calls. Enumerate queries Win32_Share and turns each row into a ShareInfo
 * with a classified type and no access list. ReadShareAcl binds the share's security-setting
 * object, invokes GetSecurityDescriptor, and converts each DACL entry into an AccessEntry on the
 * share layer.
 */
using System.Management;
using ShareScope.Core;

namespace ShareScope.Windows;

/// <summary>
/// Enumerates shares and their share-level ACLs over WMI.
///
/// The DACL is read through Win32_LogicalShareSecuritySetting.GetSecurityDescriptor.
/// Each DACL entry carries one trustee and its full access mask. Trustee names come
/// from the trustee's Domain and Name. When no name is given, the raw SID is shown.
/// </summary>
internal static class WmiShares
{
    /// <summary>
    /// Rows with no name are skipped, and a null Type becomes 0 through ToUInt.
    /// </summary>
    public static IReadOnlyList<ShareInfo> Enumerate(string server)
    {
        ManagementScope scope = Connect(server);
        ObjectQuery query = new("SELECT Name, Path, Description, Type FROM Win32_Share");

        using ManagementObjectSearcher searcher = new(scope, query);
        string display = ServerNames.Display(server);
        List<ShareInfo> shares = new();

        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject share in results)
        {
            // Disposes each row as the loop moves on, instead of waiting for the whole collection.
            using (share)
            {
                string name = share["Name"]?.ToString() ?? "";
                if (name.Length == 0)
                {
                    continue;
                }

                string path = share["Path"]?.ToString() ?? "";
                string remark = share["Description"]?.ToString() ?? "";
                uint type = ToUInt(share["Type"]);

                // The last argument stays null, so ReadShareAcl must be called separately to get
                // the access list.
                shares.Add(new ShareInfo(display, name, path, ShareClassifier.Classify(type, name), remark, null));
            }
        }

        return shares;
    }

    /// <summary>
    /// Returns a failed snapshot when the method yields nothing or a nonzero ReturnValue. A missing
    /// descriptor or DACL yields an empty entry list instead of a failure.
    /// </summary>
    public static AclSnapshot ReadShareAcl(string server, string share)
    {
        ManagementScope scope = Connect(server);

        // Backslashes and single quotes are escaped for the key value in the object path.
        string escaped = share.Replace("\\", "\\\\")
            .Replace("'", "\\'");
        // For example, the share name a'b becomes the key a\'b.
        ManagementPath path = new($"Win32_LogicalShareSecuritySetting.Name='{escaped}'");

        using ManagementObject security = new(scope, path, null);
        security.Get();

        using ManagementBaseObject? result = security.InvokeMethod("GetSecurityDescriptor", null, null);
        if (result is null)
        {
            return AclSnapshot.Failed("WMI did not return a share security descriptor.");
        }

        uint status = ToUInt(result["ReturnValue"]);
        if (status != 0)
        {
            return AclSnapshot.Failed($"WMI GetSecurityDescriptor returned {status}.");
        }

        if (result["Descriptor"] is not ManagementBaseObject descriptor)
        {
            return new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>());
        }

        // DACL entries: Trustee (SID/Name/Domain), AccessMask, AceType, AceFlags.
        if (descriptor["DACL"] is not ManagementBaseObject[] dacl)
        {
            return new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>());
        }

        List<AccessEntry> entries = new();

        foreach (ManagementBaseObject ace in dacl)
        {
            ManagementBaseObject? trustee = ace["Trustee"] as ManagementBaseObject;
            string? sidString = trustee?["SIDString"]?.ToString();
            string? name = trustee?["Name"]?.ToString();
            string? domain = trustee?["Domain"]?.ToString();

            // For example, domain BUILTIN with name Users gives BUILTIN\Users. A blank domain
            // leaves the name alone.
            string? friendly = !string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(name)
                ? domain + "\\" + name
                : name;

            // Only a trustee with a usable name counts as resolved. Otherwise the SID string is
            // shown, or Unknown when that is blank too.
            bool resolved = !string.IsNullOrWhiteSpace(friendly);
            if (!resolved)
            {
                friendly = string.IsNullOrWhiteSpace(sidString) ? "Unknown" : sidString!;
            }

            uint flags = ToUInt(ace["AceFlags"]);

            // ACE flags mapped onto InheritanceFlags / PropagationFlags values.
            int inheritFlags = 0;
            int propagationFlags = 0;
            // AceFlags 0x0B sets both inherit flags plus InheritOnly, and 0x10 is read separately
            // below as the inherited marker.
            if ((flags & 0x02) != 0) inheritFlags |= AppliesToFormatter.ContainerInherit;
            if ((flags & 0x01) != 0) inheritFlags |= AppliesToFormatter.ObjectInherit;
            if ((flags & 0x04) != 0) propagationFlags |= AppliesToFormatter.NoPropagateInherit;
            if ((flags & 0x08) != 0) propagationFlags |= AppliesToFormatter.InheritOnly;

            uint aceType = ToUInt(ace["AceType"]);
            // Every AceType other than 1 is reported as Allow.
            AceEffect effect = aceType == 1 ? AceEffect.Deny : AceEffect.Allow; // ACCESS_DENIED_ACE_TYPE

            entries.Add(new AccessEntry(
                friendly!,
                resolved,
                sidString,
                RightsSummarizer.Summarize(ToUInt(ace["AccessMask"]), PermissionLayer.Share),
                effect,
                (flags & 0x10) != 0, // INHERITED_ACCESS
                AppliesToFormatter.Describe(inheritFlags, propagationFlags, PermissionLayer.Share),
                PermissionLayer.Share));
        }

        return AclSnapshot.FromEntries(entries, null, false, true);
    }

    private static ManagementScope Connect(string server)
    {
        // A local server uses the dot path. Any other server is addressed by its display name.
        string target = ServerNames.IsLocal(server) ? @"\\.\root\cimv2" : @"\\" + ServerNames.Display(server) + @"\root\cimv2";

        // Packet privacy encrypts the WMI traffic.
        ConnectionOptions options = new()
        {
            Timeout                  = TimeSpan.FromSeconds(30),
            Authentication           = AuthenticationLevel.PacketPrivacy,
        };

        ManagementScope scope = new(target, options);
        // Connects right away, so an unreachable host or refused login throws here, before any
        // query or object binding.
        scope.Connect();
        return scope;
    }

    /// <summary>
    /// Gives null as 0. A negative int is reinterpreted rather than rejected, so -1 becomes
    /// 4294967295. Any other type goes through Convert.ToUInt32, which throws on non-numeric input.
    /// </summary>
    private static uint ToUInt(object? value) =>
        value switch
        {
            null => 0,
            uint u => u,
            int i => (uint)i,
            long l => (uint)l,
            _ => Convert.ToUInt32(value)
        };
}
