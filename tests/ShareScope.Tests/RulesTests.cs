/*
 * Pins the static rule helpers in ShareScope.Core to exact outputs: rights masks worded per
 * permission layer, inheritance flags worded as an applies-to phrase, identity matching, sensitive
 * and system path checks, share kinds and command-line parsing. Each case feeds literal input
 * straight to one helper, so the data rows read as a table of what that helper returns.
 * TestData.Entry runs RightsSummarizer and AppliesToFormatter itself, so a change in either also
 * shows up in the identity tests.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>The rules the analyzer and the readers rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// The layer changes the wording: Modify reads Change on Share but Modify on Ntfs, and
    /// ReadAndExecute reads Read on Share. Named levels win, so GenericAll gives Full Control. A
    /// mask with no named level lists its parts, as Delete | Read gives "Delete, Read", and on
    /// Share the execute bit folds into Read. Synchronize alone is None and ReadControl alone is
    /// Special, neither write-capable.
    /// </summary>
    [Theory]
    [InlineData(RightsSummarizer.FullControl, PermissionLayer.Ntfs, "Full Control", true)]
    [InlineData(RightsSummarizer.GenericAll, PermissionLayer.Ntfs, "Full Control", true)]
    [InlineData(RightsSummarizer.Modify, PermissionLayer.Share, "Change", true)]
    [InlineData(RightsSummarizer.Modify, PermissionLayer.Ntfs, "Modify", true)]
    [InlineData(RightsSummarizer.ReadAndExecute, PermissionLayer.Share, "Read", false)]
    [InlineData(RightsSummarizer.ReadAndExecute, PermissionLayer.Ntfs, "Read & Execute", false)]
    [InlineData(RightsSummarizer.GenericRead, PermissionLayer.Ntfs, "Read", false)]
    [InlineData(RightsSummarizer.GenericWrite, PermissionLayer.Ntfs, "Write", true)]
    [InlineData(RightsSummarizer.GenericExecute, PermissionLayer.Ntfs, "Read & Execute", false)]
    [InlineData(RightsSummarizer.Synchronize, PermissionLayer.Ntfs, "None", false)]
    [InlineData(RightsSummarizer.Delete | RightsSummarizer.Read, PermissionLayer.Ntfs, "Delete, Read", true)]
    [InlineData(RightsSummarizer.WriteDac | RightsSummarizer.WriteOwner, PermissionLayer.Ntfs, "Change permissions, Take ownership", true)]
    [InlineData(RightsSummarizer.FileAppendData | RightsSummarizer.FileExecute | RightsSummarizer.FileReadData, PermissionLayer.Share, "Write, Read", true)]
    [InlineData(RightsSummarizer.FileExecute, PermissionLayer.Ntfs, "Execute", false)]
    [InlineData(RightsSummarizer.ReadControl, PermissionLayer.Ntfs, "Special", false)]
    public void Summarize_NamesTheLevelForTheLayer(uint mask, PermissionLayer layer, string text, bool writeCapable)
    {
        var summary = RightsSummarizer.Summarize(mask, layer);

        Assert.Equal((text, writeCapable), (summary.Text, summary.IsWriteCapable));
    }

    /// <summary>
    /// The Share row reads This share with the same flags that give This folder, subfolders and
    /// files on Ntfs. Inheritance 3 with propagation 2 or 3 gives the same words, and propagation 1
    /// adds "(one level)".
    /// </summary>
    [Theory]
    [InlineData(3, 0, PermissionLayer.Share, "This share")]
    [InlineData(0, 0, PermissionLayer.Ntfs, "This folder only")]
    [InlineData(3, 2, PermissionLayer.Ntfs, "Subfolders and files only")]
    [InlineData(1, 2, PermissionLayer.Ntfs, "Subfolders only")]
    [InlineData(2, 2, PermissionLayer.Subfolder, "Files only")]
    [InlineData(3, 0, PermissionLayer.Ntfs, "This folder, subfolders and files")]
    [InlineData(1, 0, PermissionLayer.Ntfs, "This folder and subfolders")]
    [InlineData(2, 1, PermissionLayer.Ntfs, "This folder and files (one level)")]
    [InlineData(3, 3, PermissionLayer.Ntfs, "Subfolders and files only")]
    public void Describe_WordsTheInheritanceFlags(int inheritance, int propagation, PermissionLayer layer, string text)
    {
        Assert.Equal(text, AppliesToFormatter.Describe(inheritance, propagation, layer));
    }

    /// <summary>
    /// The Jeder entry is recognised by its SID despite the leading space and lowercase. A bare
    /// domain SID ending in 513 counts as Domain Users only with a full domain part, so
    /// S-1-5-21-513 fails. A SID ending in 501 marks Guest whatever the name, and UsersGroup is not
    /// broad.
    /// </summary>
    [Fact]
    public void IdentityRules_RecogniseWellKnownAndDomainPrincipals()
    {
        Assert.True(IdentityRules.IsEveryone(TestData.Entry("Jeder", " s-1-1-0")));
        Assert.True(IdentityRules.IsAuthenticatedUsers(TestData.Entry("NT AUTHORITY\\Authenticated Users", null)));
        Assert.True(IdentityRules.IsDomainUsers(TestData.Entry("S-1-5-21-10-20-30-513", null, resolved: false)));
        Assert.False(IdentityRules.IsDomainUsers(TestData.Entry("S-1-5-21-513", null, resolved: false)));
        Assert.True(IdentityRules.IsBuiltinUsers(TestData.Entry("CONTOSO\\Users", null)));
        Assert.True(IdentityRules.IsAnonymous(TestData.Entry("ANONYMOUS LOGON", null)));
        Assert.True(IdentityRules.IsGuest(TestData.Entry("CONTOSO\\Visitor", "S-1-5-21-10-20-30-501")));
        Assert.False(IdentityRules.IsBroadPrincipal(TestData.Entry("CONTOSO\\UsersGroup", "S-1-5-21-10-20-30-1500")));
    }

    /// <summary>
    /// SimpleName splits only on the last backslash, so A/B\C gives C, A\B/C gives B/C, and DOMAIN\
    /// stays whole instead of becoming empty.
    /// </summary>
    [Fact]
    public void IdentityRules_FindOrphansAndMatchNamesAndSids()
    {
        Assert.True(IdentityRules.IsOrphan(TestData.Entry("CONTOSO\\gone", null, resolved: false)));
        Assert.True(IdentityRules.IsOrphan(TestData.Entry("S-1-5-21-1-2-3-1190", null)));
        Assert.False(IdentityRules.LooksLikeSid("S-1-5"));
        Assert.Equal(("C", "B/C", "DOMAIN\\"), (IdentityRules.SimpleName("A/B\\C"), IdentityRules.SimpleName("A\\B/C"), IdentityRules.SimpleName("DOMAIN\\")));

        // Matching works by simple name across domains and case, or by SID after trimming and case
        // folding. A SID one RID off fails, and a blank string does not match. S-1-5 still matches
        // an entry holding that exact SID, even though LooksLikeSid rejects it.
        var jsmith = TestData.Entry("CONTOSO\\jsmith", "S-1-5-21-1-2-3-1107");
        Assert.True(IdentityRules.SameIdentity("OTHER\\JSMITH", jsmith));
        Assert.True(IdentityRules.SameIdentity(" s-1-5-21-1-2-3-1107 ", jsmith));
        Assert.False(IdentityRules.SameIdentity("S-1-5-21-1-2-3-1108", jsmith));
        Assert.True(IdentityRules.SameIdentity("S-1-5", TestData.Entry("odd", "S-1-5")));
        Assert.False(IdentityRules.SameIdentity(" ", jsmith));
    }

    /// <summary>
    /// Keywords must be whole words in either the share name or the path, so Q3-Finance matches and
    /// FinanceBackup does not. System checks accept a bare drive, the \\?\ prefix and forward
    /// slashes, but reject Windows2.
    /// </summary>
    [Fact]
    public void SensitivePathRules_MatchWholeKeywordsAndSystemFolders()
    {
        Assert.True(SensitivePathRules.IsSensitive("Q3-Finance", ""));
        Assert.True(SensitivePathRules.IsSensitive("Team", @"D:\Human Resources\Team"));
        Assert.False(SensitivePathRules.IsSensitive("FinanceBackup", @"D:\Shares\Legalese"));

        Assert.True(SensitivePathRules.IsSystemFolder("c:"));
        Assert.True(SensitivePathRules.IsSystemFolder(@"\\?\C:\Windows\System32"));
        Assert.True(SensitivePathRules.IsSystemFolder("C:/Program Files (x86)/App"));
        Assert.False(SensitivePathRules.IsSystemFolder(@"C:\Windows2"));
        Assert.False(SensitivePathRules.IsSystemFolder(@"D:\Data"));
    }

    /// <summary>
    /// ADMIN$ at 0x8000_0000 and d$ at type 0 are Admin, while Data$ at 0 and Data at 0x8000_0000
    /// are Special. Type 1 stays Printer despite the $.
    /// </summary>
    [Theory]
    [InlineData(0u, "IPC$", ShareKind.Ipc)]
    [InlineData(0x8000_0000u, "ADMIN$", ShareKind.Admin)]
    [InlineData(0u, "d$", ShareKind.Admin)]
    [InlineData(0u, "Data$", ShareKind.Special)]
    [InlineData(0x8000_0000u, "Data", ShareKind.Special)]
    [InlineData(1u, "HP$", ShareKind.Printer)]
    [InlineData(2u, "COM1", ShareKind.Special)]
    [InlineData(7u, "Odd", ShareKind.Unknown)]
    [InlineData(0u, "Data", ShareKind.Disk)]
    public void Classify_GivesTheShareKind(uint type, string name, ShareKind kind)
    {
        Assert.Equal(kind, ShareClassifier.Classify(type, name));
    }

    /// <summary>
    /// Each bad flag puts its message in Error and leaves Demo false, even after --demo. --csv
    /// followed by another flag counts as missing its path.
    /// </summary>
    [Theory]
    [InlineData("--scan", "--scan needs a file path.")]
    [InlineData("--csv --html x", "--csv needs a file path.")]
    [InlineData("--html", "--html needs a file path.")]
    [InlineData("--depth 11", "--depth needs a whole number from 0 through 10.")]
    [InlineData("--depth two", "--depth needs a whole number from 0 through 10.")]
    [InlineData("--demo -H", "Unknown option: -H")]
    public void Parse_RejectsTheFirstBadFlag(string args, string error)
    {
        var options = CliParser.Parse(args.Split(' '));

        Assert.Equal(error, options.Error);
        Assert.False(options.Demo);
    }

    /// <summary>
    /// A repeated --scan keeps the later file, and /? sets Help without raising an error.
    /// </summary>
    [Fact]
    public void Parse_ReadsFlagsIgnoringCaseAndKeepsTheLastValue()
    {
        var options = CliParser.Parse(new[] { "--SCAN", "a.txt", "--scan", "b.txt", "--Depth", "3", "--hide-admin", "/?" });

        Assert.Equal(("b.txt", 3, true, true), (options.ScanFile, options.Depth, options.HideAdmin, options.Help));
        Assert.Null(options.Error);
    }
}
