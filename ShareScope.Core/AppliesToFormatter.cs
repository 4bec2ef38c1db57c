/*
 * Converts an access entry's inheritance and propagation flag values into a phrase saying what the
 * entry covers. Share-layer entries are always described as the share itself.
 */
namespace ShareScope.Core;

/// <summary>Turns NTFS inheritance flags into words a support person can read aloud.</summary>
public static class AppliesToFormatter
{
    public const int ContainerInherit = 0x1;
    public const int ObjectInherit = 0x2;
    /// <summary>
    /// These two test propagationFlags, not inheritanceFlags, so sharing values with the pair above
    /// causes no clash.
    /// </summary>
    public const int NoPropagateInherit = 0x1;
    public const int InheritOnly = 0x2;

    public static string Describe(int inheritanceFlags, int propagationFlags, PermissionLayer layer)
    {
        if (layer == PermissionLayer.Share)
        {
            return "This share";
        }

        var containers = (inheritanceFlags & ContainerInherit) != 0;
        var files = (inheritanceFlags & ObjectInherit) != 0;
        var skipThisLevel = (propagationFlags & InheritOnly) != 0;
        var oneLevel = (propagationFlags & NoPropagateInherit) != 0;

        // Example: inheritance 3 with propagation 2 gives Subfolders and files only. Inheritance 1
        // with propagation 1 gives This folder and subfolders (one level). With no inheritance
        // bits set, the base phrase is This folder only whatever the propagation bits are.
        string shape;
        if (!containers && !files)
        {
            shape = "This folder only";
        }
        else if (skipThisLevel && containers && files)
        {
            shape = "Subfolders and files only";
        }
        else if (skipThisLevel && containers)
        {
            shape = "Subfolders only";
        }
        else if (skipThisLevel && files)
        {
            shape = "Files only";
        }
        else if (containers && files)
        {
            shape = "This folder, subfolders and files";
        }
        else if (containers)
        {
            shape = "This folder and subfolders";
        }
        else
        {
            shape = "This folder and files";
        }

        // The one-level note is left off whenever InheritOnly is set.
        if (oneLevel && !skipThisLevel)
        {
            shape += " (one level)";
        }

        return shape;
    }
}
