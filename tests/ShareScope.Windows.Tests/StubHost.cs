using ShareScope.Tests;

namespace ShareScope.Windows.Tests;

/// <summary>
/// Points the Netapi32 stand-in (stubs/netapi32.c, built into the output folder) at a share file
/// written for these tests, in place of a Windows host's shares.
/// </summary>
internal static class StubHost
{
    public const string DomainSid = "S-1-5-21-1004336348-1177238915-682003330-1125";

    private static readonly Lazy<string> Shares = new(() =>
    {
        var path = Path.Combine(TestData.TempFolder(), "shares.txt");
        File.WriteAllLines(path, new[]
        {
            ".|Public|0|/srv/public|Drop folder|4|S-1-5-32-544|allow S-1-1-0 0x1200A9 0",
            ".|C$|0x80000000|C:\\|Default share|0|S-1-5-32-544|allow S-1-5-32-544 0x1F01FF 0",
            ".|IPC$|0x80000003||Remote IPC|1|S-1-5-32-544|allow S-1-1-0 0x1200A9 0",
            "fs01|Finance|0|D:\\Finance|Finance|7|S-1-5-32-544|deny " + DomainSid + " 0x1F01FF 0|allow S-1-5-32-544 0x1F01FF 0",
            "fs01|Legacy|0|D:\\Legacy|Migrated data|0|S-1-5-32-544",
            "fs01|Open|0|D:\\Open|Open to all|2|S-1-5-32-544|allow S-1-1-0 0x1200A9 0",
            "fs02|Team|0|D:\\Team|Team data|3|S-1-5-32-544|allow S-1-5-11 0x1301BF 0"
        });
        Environment.SetEnvironmentVariable("SHARESCOPE_STUB_SHARES", path);
        return path;
    });

    /// <summary>Writes the share file once and returns its path.</summary>
    public static string Ready() => Shares.Value;
}
