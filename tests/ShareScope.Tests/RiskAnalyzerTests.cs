/*
 * Pins what RiskAnalyzer.Analyze returns: which finding codes each kind of evidence raises, how
 * repeated evidence collapses, how Findings are ordered, and how OverallRisk, TopFinding, TopTitle
 * and Owner follow from them. Each theory case starts from TestData's default share and empty
 * lists and changes one piece of evidence.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>RiskAnalyzer's findings, their deduplication and order, and the grade they give.</summary>
public class RiskAnalyzerTests
{
    private const string Everyone = "S-1-1-0";

    /// <summary>
    /// Codes are compared sorted ordinally and comma-joined, so each expected string lists its
    /// codes in that order. An empty string means no finding at all.
    /// </summary>
    [Theory]
    [InlineData("share unread", "SHARE_ACL_UNREAD")]
    [InlineData("no dacl", "NULL_DACL")]
    [InlineData("admin ntfs unread", "NTFS_ACL_UNREAD,SYSTEM_FOLDER")]
    [InlineData("special ntfs unread", "NTFS_ACL_UNREAD")]
    [InlineData("printer ntfs unread", "")]
    [InlineData("everyone on payroll", "BROAD_READ,EVERYONE_SENSITIVE_SHARE")]
    [InlineData("broad write", "BROAD_WRITE")]
    [InlineData("domain users read", "BROAD_READ")]
    [InlineData("broad special", "")]
    [InlineData("guest", "ANONYMOUS_OR_GUEST")]
    [InlineData("orphan deny", "DENY_ACE,ORPHAN_SID")]
    [InlineData("everyone deny", "DENY_ACE")]
    [InlineData("protected root", "BROKEN_INHERITANCE")]
    [InlineData("protected printer", "")]
    [InlineData("protected subfolder with broad write", "SUBFOLDER_BROAD_WRITE,SUBFOLDER_BROKEN_INHERITANCE")]
    public void Analyze_RaisesTheFindingsTheEvidenceEarns(string evidence, string codes)
    {
        var share = TestData.Share();
        var shareAcl = TestData.Acl();
        var ntfsAcl = TestData.Acl();
        // Left null in every case but the last, so Analyze also receives null subfolders.
        SubfolderInspection[]? subfolders = null;
        switch (evidence)
        {
            case "share unread": shareAcl = AclSnapshot.Failed("Access denied."); break;
            case "no dacl": shareAcl = new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>()); break;
            // An admin share at C:\ with an unread NTFS list also earns the system-folder code.
            // The special share earns only the unread code, and the printer, with the same
            // failure, earns none.
            case "admin ntfs unread": share = TestData.Share("C$", @"C:\", ShareKind.Admin); ntfsAcl = AclSnapshot.Failed("x"); break;
            case "special ntfs unread": share = TestData.Share("Data$", "", ShareKind.Special); ntfsAcl = AclSnapshot.Failed("x"); break;
            case "printer ntfs unread": share = TestData.Share("HP", "", ShareKind.Printer); ntfsAcl = AclSnapshot.Failed("x"); break;
            case "everyone on payroll":
                share = TestData.Share("Payroll");
                shareAcl = TestData.Acl(TestData.Entry("Everyone", Everyone, layer: PermissionLayer.Share));
                break;
            case "broad write": ntfsAcl = TestData.Acl(TestData.Entry("NT AUTHORITY\\Authenticated Users", "S-1-5-11", RightsSummarizer.Modify)); break;
            case "domain users read": ntfsAcl = TestData.Acl(TestData.Entry("CONTOSO\\Domain Users", "S-1-5-21-1-2-3-513")); break;
            // An entry that holds only ReadControl and has no SID raises nothing, even for a broad
            // group.
            case "broad special": ntfsAcl = TestData.Acl(TestData.Entry("BUILTIN\\Users", null, RightsSummarizer.ReadControl)); break;
            case "guest": ntfsAcl = TestData.Acl(TestData.Entry("BUILTIN\\Guests", "S-1-5-32-546", RightsSummarizer.FullControl)); break;
            // The identity equals its SID and is marked unresolved. Because the entry is also a
            // Deny, it earns both the deny code and the orphan code.
            case "orphan deny": ntfsAcl = TestData.Acl(TestData.Entry("S-1-5-21-1-2-3-1190", "S-1-5-21-1-2-3-1190", effect: AceEffect.Deny, resolved: false)); break;
            // A Deny for Everyone raises only the deny code, not a broad-access one.
            case "everyone deny": ntfsAcl = TestData.Acl(TestData.Entry("Everyone", Everyone, RightsSummarizer.FullControl, AceEffect.Deny)); break;
            case "protected root": ntfsAcl = AclSnapshot.FromEntries(Array.Empty<AccessEntry>(), "BUILTIN\\Administrators", true); break;
            case "protected printer":
                share = TestData.Share("HP", "", ShareKind.Printer);
                // A protected list on a printer share raises nothing, unlike the protected root on
                // the default disk share.
                ntfsAcl = AclSnapshot.FromEntries(Array.Empty<AccessEntry>(), null, true);
                break;
            case "protected subfolder with broad write":
                subfolders = new[]
                {
                    new SubfolderInspection(@"D:\Data\Drop", "Drop", 1, true,
                        new[] { TestData.Entry("Everyone", Everyone, RightsSummarizer.Write, layer: PermissionLayer.Subfolder) })
                };
                break;
        }

        var audit = RiskAnalyzer.Analyze(share, shareAcl, ntfsAcl, subfolders);

        Assert.Equal(codes, string.Join(",", audit.Findings.Select(f => f.Code).OrderBy(c => c, StringComparer.Ordinal)));
    }

    [Fact]
    public void Analyze_DropsRepeatsAndOrdersBySeverityThenCode()
    {
        // The same Everyone Modify entry is listed twice in the share list.
        var everyoneWrite = TestData.Entry("Everyone", Everyone, RightsSummarizer.Modify, layer: PermissionLayer.Share);

        var audit = RiskAnalyzer.Analyze(
            TestData.Share("Windows", @"C:\Windows"),
            TestData.Acl(everyoneWrite, everyoneWrite),
            TestData.Acl(TestData.Entry("BUILTIN\\Users", "S-1-5-32-545")));

        // The doubled entry yields a single BROAD_WRITE. Findings run from the highest severity
        // down, and the grade is High.
        Assert.Equal(new[] { "BROAD_WRITE", "BROAD_READ", "SYSTEM_FOLDER" }, audit.Findings.Select(f => f.Code));
        Assert.Equal(ShareRisk.High, audit.OverallRisk);
    }

    [Fact]
    public void TopFinding_PrefersSeverityThenTheCodeRank()
    {
        // A Deny for a user with no SID, on a share at C:\Windows.
        var review = RiskAnalyzer.Analyze(
            TestData.Share("Windows", @"C:\Windows"),
            TestData.Acl(),
            TestData.Acl(TestData.Entry("CONTOSO\\jsmith", null, effect: AceEffect.Deny)));
        // This audit has no findings. The owner given with the share-level snapshot comes back as
        // Owner.
        var clean = RiskAnalyzer.Analyze(TestData.Share(), AclSnapshot.FromEntries(Array.Empty<AccessEntry>(), "FS01\\svc"), TestData.Acl());

        // The list is in code order, but a system folder outranks a Deny entry.
        Assert.Equal("DENY_ACE", review.Findings[0].Code);
        // TopTitle below is this top finding's title, not the title of the first listed finding.
        Assert.Equal(("SYSTEM_FOLDER", ShareRisk.Review), (review.TopFinding!.Code, review.OverallRisk));
        Assert.Equal("Share points at a system folder", review.TopTitle);
        // With no findings the grade is Ok, TopTitle is an empty string rather than null, and
        // TopFinding is null.
        Assert.Equal((ShareRisk.Ok, "", "FS01\\svc"), (clean.OverallRisk, clean.TopTitle, clean.Owner));
        Assert.Null(clean.TopFinding);
    }
}
