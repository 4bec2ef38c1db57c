/*
 * Holds a fixed, in-memory network of three servers so a scan can run without contacting any
 * machine. Each server's builder method returns an array of DemoShare records. Each record pairs a
 * ShareInfo with a share-level snapshot, an NTFS snapshot and any subfolder inspections, and the
 * static Servers dictionary indexes those arrays by server name. The helpers at the bottom turn
 * raw share types, access masks and inheritance flags into records by calling ShareClassifier,
 * RightsSummarizer and AppliesToFormatter, so classification, rights text and applies-to text are
 * computed rather than written by hand. TryGetShares is the lookup DemoServerAuditor uses.
 */
namespace ShareScope.Core;

/// <summary>
/// The fictional Contoso network behind demo mode: each server's shares as the Windows readers
/// would have found them. Between them the shares show every kind of finding RiskAnalyzer raises.
/// </summary>
public static class DemoCatalog
{
    /// <summary>
    /// These names serve both as dictionary keys and as the Server field of each ShareInfo, so a
    /// lookup and the rows it returns agree. The CLI test expects \\CONTOSO-FS01\Finance to appear
    /// in the HTML report.
    /// </summary>
    private const string Fs01 = "CONTOSO-FS01";
    private const string Fs02 = "CONTOSO-FS02";
    private const string Prn01 = "CONTOSO-PRN01";

    /// <summary>
    /// Identities are paired with these SIDs by name. Ace counts an entry as resolved when its
    /// identity differs from its SID, so every entry built here with a display name is resolved.
    /// Only entries that pass a SID as their own identity are not.
    /// </summary>
    private const string Everyone = "S-1-1-0";
    private const string AuthenticatedUsers = "S-1-5-11";
    private const string Anonymous = "S-1-5-7";
    private const string LocalSystem = "S-1-5-18";
    private const string CreatorOwner = "S-1-3-0";
    private const string Administrators = "S-1-5-32-544";
    private const string Users = "S-1-5-32-545";
    private const string BackupOperators = "S-1-5-32-551";
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Domain accounts and groups append a relative ID to this prefix: DomainUsers is the prefix
    /// plus -513, and the user account is the prefix plus -1107. The deleted account's SID is built
    /// the same way and is then used as its own identity.
    /// </summary>
    private const string Domain = "S-1-5-21-1004336348-1177238915-682003330";
    private const string DomainGuest = Domain + "-501";
    private const string DomainUsers = Domain + "-513";
    private const string Jsmith = Domain + "-1107";
    private const string FinanceGroup = Domain + "-1120";
    private const string EngineeringGroup = Domain + "-1121";
    private const string HrGroup = Domain + "-1122";
    private const string ItStaff = Domain + "-1123";
    private const string Contractors = Domain + "-1125";
    // A deleted account: no name resolves for it, so the readers report the raw SID.
    private const string Deleted = Domain + "-1190";

    // NET_API share types: disk, printer and IPC, with the flag Windows sets on its own shares.
    private const uint Disk = 0;
    /// <summary>
    /// These values are passed exactly as given. IPC$ combines Ipc with SpecialFlag, while the
    /// printer share passes Printer alone.
    /// </summary>
    private const uint Printer = 1;
    private const uint Ipc = 3;
    /// <summary>
    /// The high bit is OR-ed into the type only for C$, ADMIN$ and IPC$. Backup$ and print$ keep
    /// plain Disk, yet the CLI test expects Backup$ to disappear under --hide-admin. Classify
    /// receives the share name as well as the type.
    /// </summary>
    private const uint SpecialFlag = 0x8000_0000;

    // Inheritance flags for "This folder, subfolders and files", and inherit-only propagation.
    private const int ContainersAndFiles = AppliesToFormatter.ContainerInherit | AppliesToFormatter.ObjectInherit;
    /// <summary>
    /// NtfsAce defaults to ContainersAndFiles with propagation 0. The CREATOR OWNER entry on Users$
    /// passes InheritOnly, so it applies to children and not to the folder itself. One
    /// Authenticated Users entry there passes inheritance 0, which under Windows ACE rules reaches
    /// only that folder.
    /// </summary>
    private const int InheritOnly = AppliesToFormatter.InheritOnly;

    /// <summary>
    /// Filled once by the static initializer, so every demo scan receives the same record
    /// instances. The OrdinalIgnoreCase comparer lets a target typed in any case match. ServerNames
    /// is a separate list, so a server added here must also be added there to be offered as a
    /// target.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<DemoShare>> Servers =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            [Fs01] = FileServer01(),
            [Fs02] = FileServer02(),
            [Prn01] = PrintServer01()
        };

    /// <summary>The demo servers, in the order they are listed as targets.</summary>
    public static IReadOnlyList<string> ServerNames { get; } = new[] { Fs01, Fs02, Prn01 };

    /// <summary>Finds a demo server's shares, ignoring case; false for a name outside the catalog.</summary>
    internal static bool TryGetShares(string server, out IReadOnlyList<DemoShare> shares)
    {
        // Only surrounding whitespace is trimmed. " contoso-fs02 " finds FS02, but a name with a
        // UNC prefix or a domain suffix misses and returns false.
        if (Servers.TryGetValue(server.Trim(), out var found))
        {
            shares = found;
            return true;
        }

        // A miss returns an empty array rather than null, so the out value can be enumerated
        // either way. DemoServerAuditor throws on false instead.
        shares = Array.Empty<DemoShare>();
        return false;
    }

    /// <summary>
    /// Seven shares for the first file server. Finance grants Everyone Full Control at the share
    /// layer, protects its NTFS root, and has subfolders at depths 1 and 2, which gives the depth
    /// filter in DemoServerAuditor something to cut. The Archive entry uses the deleted SID as its
    /// identity. Public inherits its root list and has an Everyone Write drop folder. C$, ADMIN$
    /// and IPC$ carry the special flag, and IPC$ has no NTFS list. Backup$ opens its NTFS list with
    /// a Deny Full Control entry for contractors.
    /// </summary>
    private static IReadOnlyList<DemoShare> FileServer01() => new[]
    {
        new DemoShare(
            Info(Fs01, "Finance", Disk, @"D:\Shares\Finance", "Finance department", 14),
            Acl(ShareAce("Everyone", Everyone, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", true,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                NtfsAce("NT AUTHORITY\\SYSTEM", LocalSystem, RightsSummarizer.FullControl),
                NtfsAce("CONTOSO\\Finance", FinanceGroup, RightsSummarizer.Modify),
                NtfsAce("CONTOSO\\jsmith", Jsmith, RightsSummarizer.Modify)),
            new[]
            {
                Folder(@"D:\Shares\Finance", "Payroll", 1, true,
                    NtfsAce("CONTOSO\\Finance", FinanceGroup, RightsSummarizer.Modify),
                    NtfsAce("NT AUTHORITY\\Authenticated Users", AuthenticatedUsers, RightsSummarizer.Modify)),
                Folder(@"D:\Shares\Finance", @"Payroll\Archive", 2, false,
                    NtfsAce(Deleted, Deleted, RightsSummarizer.ReadAndExecute),
                    NtfsAce("CONTOSO\\Finance", FinanceGroup, RightsSummarizer.Modify, inherited: true))
            }),
        new DemoShare(
            Info(Fs01, "Public", Disk, @"D:\Shares\Public", "Company-wide drop folder", 32),
            Acl(ShareAce("Everyone", Everyone, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("NT AUTHORITY\\Authenticated Users", AuthenticatedUsers, RightsSummarizer.Modify, inherited: true)),
            new[]
            {
                Folder(@"D:\Shares\Public", "Drop", 1, false,
                    NtfsAce("Everyone", Everyone, RightsSummarizer.Write))
            }),
        new DemoShare(
            Info(Fs01, "Engineering", Disk, @"D:\Shares\Engineering", "Engineering projects", 6),
            Acl(ShareAce("CONTOSO\\Engineering", EngineeringGroup, RightsSummarizer.Modify),
                ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("CONTOSO\\Engineering", EngineeringGroup, RightsSummarizer.Modify),
                NtfsAce("CONTOSO\\jsmith", Jsmith, RightsSummarizer.ReadAndExecute)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs01, "C$", Disk | SpecialFlag, @"C:\", "Default share", 0),
            Acl(ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Acl("NT SERVICE\\TrustedInstaller", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                NtfsAce("NT AUTHORITY\\SYSTEM", LocalSystem, RightsSummarizer.FullControl),
                NtfsAce("BUILTIN\\Users", Users, RightsSummarizer.ReadAndExecute)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs01, "ADMIN$", Disk | SpecialFlag, @"C:\Windows", "Remote Admin", 0),
            Acl(ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Acl("NT SERVICE\\TrustedInstaller", false,
                NtfsAce("NT SERVICE\\TrustedInstaller", TrustedInstaller, RightsSummarizer.FullControl),
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.Modify),
                NtfsAce("BUILTIN\\Users", Users, RightsSummarizer.ReadAndExecute)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs01, "IPC$", Ipc | SpecialFlag, "", "Remote IPC", 3),
            Acl(ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                ShareAce("Everyone", Everyone, RightsSummarizer.ReadAndExecute)),
            AclSnapshot.NotApplicable(),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs01, "Backup$", Disk, @"D:\Backup", "Nightly backups", 1),
            Acl(ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                ShareAce("BUILTIN\\Backup Operators", BackupOperators, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", false,
                NtfsAce("CONTOSO\\Contractors", Contractors, RightsSummarizer.FullControl, AceEffect.Deny),
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                NtfsAce("BUILTIN\\Backup Operators", BackupOperators, RightsSummarizer.FullControl)),
            Array.Empty<SubfolderInspection>())
    };

    /// <summary>
    /// Four shares. HR's share list fails with an access-denied message, and its NTFS list leads
    /// with a Deny. Scans grants the domain guest and anonymous logon at the share layer. Legacy's
    /// share snapshot has no entries and a null owner, which the analyzer tests map to NULL_DACL.
    /// Legacy's connection count is unknown, and the deleted SID owns its NTFS root. Users$ gives
    /// Authenticated Users Full Control at the share and holds one protected home folder at depth
    /// 1.
    /// </summary>
    private static IReadOnlyList<DemoShare> FileServer02() => new[]
    {
        new DemoShare(
            Info(Fs02, "HR", Disk, @"E:\Departments\HR", "Human Resources", 5),
            AclSnapshot.Failed("Access is denied."),
            Acl("CONTOSO\\HR", false,
                NtfsAce("CONTOSO\\Contractors", Contractors, RightsSummarizer.Modify, AceEffect.Deny),
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("CONTOSO\\HR", HrGroup, RightsSummarizer.Modify),
                NtfsAce("CONTOSO\\Domain Users", DomainUsers, RightsSummarizer.ReadAndExecute)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs02, "Scans", Disk, @"E:\Scans", "Scanner drop folder", 2),
            Acl(ShareAce("CONTOSO\\Guest", DomainGuest, RightsSummarizer.Modify),
                ShareAce("NT AUTHORITY\\ANONYMOUS LOGON", Anonymous, RightsSummarizer.Read),
                ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("CONTOSO\\Guest", DomainGuest, RightsSummarizer.Modify)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs02, "Legacy", Disk, @"E:\Legacy", "Old file server migration", null),
            new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>()),
            Acl(Deleted, true,
                NtfsAce(Deleted, Deleted, RightsSummarizer.FullControl),
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Fs02, "Users$", Disk, @"E:\Users", "Home folders", 41),
            Acl(ShareAce("NT AUTHORITY\\Authenticated Users", AuthenticatedUsers, RightsSummarizer.FullControl)),
            Acl("BUILTIN\\Administrators", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl),
                NtfsAce("CREATOR OWNER", CreatorOwner, RightsSummarizer.FullControl, propagation: InheritOnly),
                NtfsAce("NT AUTHORITY\\Authenticated Users", AuthenticatedUsers,
                    RightsSummarizer.Read | RightsSummarizer.FileAppendData, inheritance: 0)),
            new[]
            {
                Folder(@"E:\Users", "jsmith", 1, true,
                    NtfsAce("CONTOSO\\jsmith", Jsmith, RightsSummarizer.FullControl),
                    NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl))
            })
    };

    /// <summary>
    /// Three shares on the print server. The printer share's path holds a printer name and a port
    /// separated by a comma, which CsvExporter wraps in quotes, and its NTFS snapshot is
    /// NotApplicable. print$ is a plain disk share with only inherited entries. Software is limited
    /// to the IT group and one user at both layers.
    /// </summary>
    private static IReadOnlyList<DemoShare> PrintServer01() => new[]
    {
        new DemoShare(
            Info(Prn01, "HP-4th-Floor", Printer, "HP LaserJet 4th Floor,LocalsplOnly", "Fourth floor printer", 2),
            Acl(ShareAce("Everyone", Everyone, RightsSummarizer.Read),
                ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            AclSnapshot.NotApplicable(),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Prn01, "print$", Disk, @"C:\Windows\system32\spool\drivers", "Printer Drivers", 0),
            Acl(ShareAce("Everyone", Everyone, RightsSummarizer.Read),
                ShareAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl)),
            Acl("NT SERVICE\\TrustedInstaller", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("BUILTIN\\Users", Users, RightsSummarizer.ReadAndExecute, inherited: true)),
            Array.Empty<SubfolderInspection>()),
        new DemoShare(
            Info(Prn01, "Software", Disk, @"F:\Software", "Installers", 3),
            Acl(ShareAce("CONTOSO\\IT Staff", ItStaff, RightsSummarizer.FullControl),
                ShareAce("CONTOSO\\jsmith", Jsmith, RightsSummarizer.Read)),
            Acl("CONTOSO\\IT Staff", false,
                NtfsAce("BUILTIN\\Administrators", Administrators, RightsSummarizer.FullControl, inherited: true),
                NtfsAce("CONTOSO\\IT Staff", ItStaff, RightsSummarizer.Modify),
                NtfsAce("CONTOSO\\jsmith", Jsmith, RightsSummarizer.ReadAndExecute)),
            Array.Empty<SubfolderInspection>())
    };

    /// <summary>
    /// Kind comes from ShareClassifier.Classify(type, name) rather than being written in, so
    /// changing a share's type or name here changes how it is classified and whether it is hidden.
    /// A null connection count, as on Legacy, stays null, and CsvExporter writes it as an empty
    /// field.
    /// </summary>
    private static ShareInfo Info(string server, string name, uint type, string path, string description, int? connections)
        => new(server, name, path, ShareClassifier.Classify(type, name), description, connections);

    /// <summary>A share-level list, as NetShareGetInfo returns it: no owner, inheritance unset.</summary>
    private static AclSnapshot Acl(params AccessEntry[] entries) => AclSnapshot.FromEntries(entries);

    /// <summary>An NTFS list with its owner and whether it blocks inheritance.</summary>
    private static AclSnapshot Acl(string owner, bool inheritanceProtected, params AccessEntry[] entries)
        => AclSnapshot.FromEntries(entries, owner, inheritanceProtected);

    /// <summary>
    /// Joins root and relative with one backslash: D:\Shares\Finance plus Payroll\Archive gives
    /// D:\Shares\Finance\Payroll\Archive. Each entry is copied with its Layer set to Subfolder, so
    /// callers can build the entries with NtfsAce. The rights and applies-to text were already
    /// computed for the Ntfs layer and are kept as they are.
    /// </summary>
    private static SubfolderInspection Folder(string root, string relative, int depth, bool inheritanceProtected,
        params AccessEntry[] entries)
        => new(root + "\\" + relative, relative, depth, inheritanceProtected,
            entries.Select(entry => entry with { Layer = PermissionLayer.Subfolder }).ToList());

    /// <summary>
    /// Share-level entries here are always Allow and explicit, with inheritance and propagation 0,
    /// and are summarized for the Share layer.
    /// </summary>
    private static AccessEntry ShareAce(string identity, string sid, uint mask)
        => Ace(identity, sid, mask, PermissionLayer.Share, AceEffect.Allow, false, 0, 0);

    /// <summary>
    /// The defaults give an explicit Allow that applies to the folder, its subfolders and its
    /// files. The Backup$ and HR deny entries pass AceEffect.Deny positionally. Inherited entries
    /// and the Users$ special cases use named arguments.
    /// </summary>
    private static AccessEntry NtfsAce(string identity, string sid, uint mask, AceEffect effect = AceEffect.Allow,
        bool inherited = false, int inheritance = ContainersAndFiles, int propagation = 0)
        => Ace(identity, sid, mask, PermissionLayer.Ntfs, effect, inherited, inheritance, propagation);

    /// <summary>
    /// Builds an entry the way the readers do. An identity equal to its SID is one no name
    /// resolved for.
    /// </summary>
    private static AccessEntry Ace(string identity, string sid, uint mask, PermissionLayer layer, AceEffect effect,
        bool inherited, int inheritance, int propagation)
        => new(identity, identity != sid, sid, RightsSummarizer.Summarize(mask, layer), effect, inherited,
            AppliesToFormatter.Describe(inheritance, propagation, layer), layer);
}

/// <summary>One demo share with the evidence a scan of it would have collected.</summary>
internal sealed record DemoShare(
    ShareInfo Share,
    AclSnapshot ShareAcl,
    AclSnapshot NtfsAcl,
    IReadOnlyList<SubfolderInspection> Subfolders);
