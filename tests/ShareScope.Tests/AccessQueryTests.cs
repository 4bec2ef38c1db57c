/*
 * Checks AccessQuery.Find over two audits that name one group and one user at the share, NTFS and
 * subfolder layers. The first test passes a hand-built GroupExpansion and the second a
 * DirectOnlyGroupResolver.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>AccessQuery behind "Who has access".</summary>
public class AccessQueryTests
{
    /// <summary>
    /// Projects has an empty local path, so its NTFS hit is reported under the UNC path. Its NTFS
    /// entry for the user is a Deny.
    /// </summary>
    private static readonly ShareAudit[] Shares =
    {
        RiskAnalyzer.Analyze(
            TestData.Share("Sales", @"D:\Sales", server: "FS02"),
            TestData.Acl(TestData.Entry("CONTOSO\\Sales", "S-1-5-21-1-2-3-1200", layer: PermissionLayer.Share)),
            TestData.Acl(TestData.Entry("CONTOSO\\jsmith", "S-1-5-21-1-2-3-1107", RightsSummarizer.Modify))),
        RiskAnalyzer.Analyze(
            TestData.Share("Projects", "", server: "FS01"),
            TestData.Acl(TestData.Entry("CONTOSO\\jsmith", "S-1-5-21-1-2-3-1107", layer: PermissionLayer.Share)),
            TestData.Acl(TestData.Entry("CONTOSO\\jsmith", "S-1-5-21-1-2-3-1107", RightsSummarizer.FullControl, AceEffect.Deny)),
            new[]
            {
                new SubfolderInspection(@"D:\Projects\Secret", "Secret", 1, true,
                    new[] { TestData.Entry("CONTOSO\\Sales", "S-1-5-21-1-2-3-1200", layer: PermissionLayer.Subfolder) })
            })
    };

    [Fact]
    public void Find_MatchesDirectEntriesAndGroupsFromTheExpansionInOrder()
    {
        // The user appears twice in different case, yet the expected hits list each entry only
        // once.
        var expansion = new GroupExpansion(new[] { "CONTOSO\\jsmith", "contoso\\JSMITH", "CONTOSO\\Sales" }, true, "");

        var hits = AccessQuery.Find(Shares, " jsmith ", expansion);

        // Hits found through the group carry "Via" plus the group's name. Hits on the user's own
        // entries are Direct.
        Assert.Equal(new[]
        {
            (@"D:\Projects\Secret", PermissionLayer.Subfolder, "Via CONTOSO\\Sales"),
            (@"\\FS01\Projects", PermissionLayer.Share, "Direct"),
            (@"\\FS01\Projects", PermissionLayer.Ntfs, "Direct"),
            (@"D:\Sales", PermissionLayer.Ntfs, "Direct"),
            (@"\\FS02\Sales", PermissionLayer.Share, "Via CONTOSO\\Sales")
        }, hits.Select(h => (h.Path, h.Layer, h.Via)));
        // hits[2] is the Projects NTFS Deny, whose FullControl mask reads as Full Control.
        Assert.Equal(AceEffect.Deny, hits[2].Effect);
        Assert.Equal("Full Control", hits[2].Rights);
    }

    [Fact]
    public void Find_MatchesASidOnlyAgainstSidsAndIgnoresABlankIdentity()
    {
        var direct = new DirectOnlyGroupResolver();

        // The group's SID matches the subfolder entry on Projects and the share entry on Sales,
        // giving one hit per share.
        var bySid = AccessQuery.Find(Shares, "S-1-5-21-1-2-3-1200", direct.Expand("S-1-5-21-1-2-3-1200"));

        Assert.Equal(new[] { "Projects", "Sales" }, bySid.Select(h => h.Share));
        Assert.Empty(AccessQuery.Find(Shares, "  ", direct.Expand("  ")));
        Assert.Empty(direct.Expand("  ").Identities);
    }
}
