/*
 * Turns a native self-relative security descriptor into an AclSnapshot and translates SIDs into
 * account names. FromPointer copies the descriptor bytes into managed memory, parses them with
 * RawSecurityDescriptor, and maps each allow or deny ACE in the DACL to an AccessEntry tagged with
 * the caller's layer. SidTranslator returns the account name when the lookup works, and otherwise
 * returns the SID string with resolved set to false.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using ShareScope.Core;

namespace ShareScope.Windows;

internal static class SecurityDescriptorReader
{
    public static AclSnapshot FromPointer(IntPtr securityDescriptor, PermissionLayer layer)
    {
        // A null pointer, a zero length or an absent DACL each gives a successful snapshot with no
        // entries rather than an error.
        if (securityDescriptor == IntPtr.Zero)
        {
            return new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>());
        }

        // The length comes from the descriptor itself, so the copy covers exactly its bytes.
        int length = (int)NativeMethods.GetSecurityDescriptorLength(securityDescriptor);
        if (length <= 0)
        {
            return new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>());
        }

        var bytes = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy(securityDescriptor, bytes, 0, length);

        var descriptor = new RawSecurityDescriptor(bytes, 0);
        string? owner = descriptor.Owner != null ? SidTranslator.ToName(descriptor.Owner, out _) : null;

        // The DACL-present control flag must be set, and the parsed DACL must also be non-null.
        if (descriptor.DiscretionaryAcl == null ||
            (descriptor.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0)
        {
            return new AclSnapshot(true, null, owner, false, false, Array.Empty<AccessEntry>());
        }

        var entries = new List<AccessEntry>();
        var aces = descriptor.DiscretionaryAcl.GetEnumerator();
        while (aces.MoveNext())
        {
            // Non-qualified ACEs are skipped, and the type check below keeps only the four allow
            // and deny types, which drops audit and alarm ACEs.
            if (aces.Current is not QualifiedAce ace)
            {
                continue;
            }

            if (ace.AceType != AceType.AccessAllowed &&
                ace.AceType != AceType.AccessDenied &&
                ace.AceType != AceType.AccessAllowedObject &&
                ace.AceType != AceType.AccessDeniedObject)
            {
                continue;
            }

            var sid = ace.SecurityIdentifier;
            var account = SidTranslator.ToName(sid, out bool resolved);

            var effect = ace.AceType == AceType.AccessDenied || ace.AceType == AceType.AccessDeniedObject
                ? AceEffect.Deny
                : AceEffect.Allow;

            string appliesTo = AppliesToFormatter.Describe(
                (int)ace.InheritanceFlags,
                (int)ace.PropagationFlags,
                layer);

            // Any layer other than Share, including Subfolder, is summarized with NTFS rights
            // meanings.
            var rights = RightsSummarizer.Summarize((uint)ace.AccessMask,
                layer == PermissionLayer.Share ? PermissionLayer.Share : PermissionLayer.Ntfs);

            entries.Add(new AccessEntry(account, resolved, sid.Value, rights, effect,
                ace.IsInherited, appliesTo, layer));
        }

        // Inheritance protection is passed as false here, because the descriptor's control flags
        // are not checked for it.
        return AclSnapshot.FromEntries(entries, owner, false, true);
    }
}

internal static class SidTranslator
{
    public static string ToName(SecurityIdentifier sid, out bool resolved)
    {
        try
        {
            // Translate throws when the SID maps to no account, for example a deleted user, and
            // the catch then returns the SID text.
            var account = (NTAccount)sid.Translate(typeof(NTAccount));
            resolved = true;
            return account.Value;
        }
        catch
        {
            resolved = false;
            return sid.Value;
        }
    }
}
