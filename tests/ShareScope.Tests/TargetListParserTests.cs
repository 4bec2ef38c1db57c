/*
 * Checks that Parse pulls server names out of headed CSV files and loosely separated lists, and
 * that Format's output parses back to the same names.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>TargetListParser behind Add, Paste list, Import and Load list, and Format behind Save list.</summary>
public class TargetListParserTests
{
    [Fact]
    public void Parse_ReadsOnlyTheNamedColumnOfACsvWithAHeader()
    {
        var names = TargetListParser.Parse("Owner;Hostname;Site\r\nbob;FS01;HQ\r\nann;\"FS02\";Lab\r\nshort\r\n");

        Assert.Equal(new[] { "FS01", "FS02" }, names);
    }

    [Fact]
    public void Parse_SkipsCommentsAndBlankLinesAndDropsDuplicatesAndNonNames()
    {
        // Commas, tabs, CR and LF all separate names, and duplicates drop regardless of case. "Srv
        // 02" is dropped because it holds a space.
        var names = TargetListParser.Parse("# servers\n// old\n\nFS01, fs01\rSrv 02\t10.0.0.5\n\"FS03\"\n.\n::1\nFS01");

        Assert.Equal(new[] { "FS01", "10.0.0.5", "FS03", ".", "::1" }, names);
        Assert.Empty(TargetListParser.Parse("  \n# only comments"));
    }

    [Fact]
    public void Format_JoinsTrimmedNamesOnePerLine()
    {
        var text = TargetListParser.Format(new[] { " FS01 ", "", "FS02" });

        Assert.Equal("FS01" + Environment.NewLine + "FS02", text);
        Assert.Equal(new[] { "FS01", "FS02" }, TargetListParser.Parse(text));
    }
}
