/*
 * Runs WindowsServerAuditor at depth 0 over the share file that StubHost.Ready writes, and checks
 * how descriptors, owners, hidden-share filtering, NTFS reads and this computer's names reach the
 * audits.
 */
using ShareScope.Core;

namespace ShareScope.Windows.Tests;

/// <summary>The rules the Windows readers rest on: share descriptors, names, filters and NTFS reach.</summary>
public class WindowsServerAuditorTests
{
    private static IReadOnlyList<ShareAudit> Audit(string server, bool hideAdmin = false)
    {
        StubHost.Ready();
        return new WindowsServerAuditor().AuditServerAsync(server, hideAdmin, 0, null, CancellationToken.None)
            .GetAwaiter().GetResult();
    }

    private static ShareAudit Share(IReadOnlyList<ShareAudit> audits, string name)
        => audits.Single(a => a.Share.Name == name);

    [Fact]
    public void ShareDescriptor_NoDaclIsHighWhileAnAllowEveryoneListIsRead()
    {
        // Legacy's line names an owner but carries no ACE, so the read succeeds with no DACL and
        // is rated High. Open's single allow for S-1-1-0 comes back named Everyone.
        var audits = Audit("fs01");

        var legacy = Share(audits, "Legacy");
        Assert.Equal((true, false), (legacy.ShareAcl.ReadSucceeded, legacy.ShareAcl.DaclPresent));
        Assert.Contains(legacy.Findings, f => f.Code == "NULL_DACL" && f.Severity == RiskSeverity.High);
        var open = Share(audits, "Open");
        Assert.Equal(true, open.ShareAcl.DaclPresent);
        Assert.DoesNotContain(open.Findings, f => f.Code == "NULL_DACL");
        Assert.Equal(("Everyone", AceEffect.Allow), (open.ShareAcl.Entries.Single().Identity, open.ShareAcl.Entries.Single().Effect));
    }

    [Fact]
    public void ShareDescriptor_ReadsDenyAcesAndKeepsUnknownDomainSidsRaw()
    {
        // Entries keep file order, so the deny comes first. Its unresolved domain SID doubles as
        // the identity, while the owner SID resolves to BUILTIN\Administrators.
        var finance = Share(Audit("fs01"), "Finance");

        var deny = finance.ShareAcl.Entries[0];
        Assert.Equal((StubHost.DomainSid, false, StubHost.DomainSid, AceEffect.Deny, PermissionLayer.Share),
            (deny.Identity, deny.IdentityResolved, deny.Sid, deny.Effect, deny.Layer));
        var admins = finance.ShareAcl.Entries[1];
        Assert.Equal((@"BUILTIN\Administrators", true, AceEffect.Allow), (admins.Identity, admins.IdentityResolved, admins.Effect));
        Assert.Equal(@"BUILTIN\Administrators", finance.ShareAcl.Owner);
    }

    [Fact]
    public void HideAdmin_DropsTheDollarShares()
    {
        Assert.Equal(new[] { "C$", "IPC$", "Public" }, Audit(".").Select(a => a.Share.Name).OrderBy(n => n));
        Assert.Equal(new[] { "Public" }, Audit(".", hideAdmin: true).Select(a => a.Share.Name));
    }

    [Fact]
    public void Ntfs_UnreadOnADiskShareAndNotApplicableOnIpc()
    {
        // Public's NTFS read fails, which raises NTFS_ACL_UNREAD. IPC$ instead equals the
        // not-applicable snapshot on every field but Entries, which is checked separately as
        // empty.
        var audits = Audit(".");

        var disk = Share(audits, "Public");
        Assert.False(disk.NtfsAcl.ReadSucceeded);
        Assert.Contains(disk.Findings, f => f.Code == "NTFS_ACL_UNREAD");
        var ipc = Share(audits, "IPC$");
        Assert.Equal(AclSnapshot.NotApplicable() with { Entries = ipc.NtfsAcl.Entries }, ipc.NtfsAcl);
        Assert.Empty(ipc.NtfsAcl.Entries);
        Assert.DoesNotContain(ipc.Findings, f => f.Code == "NTFS_ACL_UNREAD");
    }

    [Theory]
    [InlineData(".")]
    [InlineData("localhost")]
    [InlineData("own name")]
    public void ThisComputer_IsReachedUnderEachOfItsNames(string server)
    {
        // ".", localhost and the machine name all reach the three shares listed under ".", and
        // each is reported under Environment.MachineName.
        var audits = Audit(server == "own name" ? Environment.MachineName : server);

        Assert.Equal(3, audits.Count);
        Assert.All(audits, a => Assert.Equal(Environment.MachineName, a.Share.Server));
    }
}
