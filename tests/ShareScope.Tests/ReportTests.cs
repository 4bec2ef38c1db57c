/*
 * Builds one audit whose share name and description contain commas, quotes, markup and a CRLF. Its
 * share list failed to read and its NTFS list has no DACL. The tests check the details text, the
 * CSV file and the HTML page built from that audit.
 */
using ShareScope.Core;

namespace ShareScope.Tests;

/// <summary>AuditText behind "Copy details", and the CSV and HTML exports.</summary>
public class ReportTests
{
    /// <summary>
    /// Connections are unknown and the one subfolder is protected with no entries. The tests expect
    /// a Review grade, with the broken-inheritance finding's title in Notes.
    /// </summary>
    private static readonly ShareAudit Audit = RiskAnalyzer.Analyze(
        new ShareInfo("FS01", "Q3, \"Plans\"", @"D:\Q3", ShareKind.Disk, "<b>Plans</b> & budgets\r\nline two", null),
        AclSnapshot.Failed("Access denied."),
        new AclSnapshot(true, null, null, false, false, Array.Empty<AccessEntry>()),
        new[] { new SubfolderInspection(@"D:\Q3\Old", "Old", 1, true, Array.Empty<AccessEntry>()) });

    [Fact]
    public void FormatDetails_SaysWhatWasNotReadAndWhatIsMissing()
    {
        var details = AuditText.FormatDetails(Audit).Split(Environment.NewLine);

        Assert.Equal("ShareScope share details", details[0]);
        Assert.Contains("Connections: n/a", details);
        Assert.Contains("Owner: Not available", details);
        Assert.Contains("Risk: Review", details);
        // The line after each layer heading states that layer's condition instead of listing
        // entries.
        Assert.Equal("- Not read: Access denied.", details[Array.IndexOf(details, "Share permissions:") + 1]);
        Assert.Equal("- No discretionary access list.", details[Array.IndexOf(details, "NTFS permissions:") + 1]);
        Assert.Contains("- Old (inheritance broken)", details);
        // The finding line gives the title and then the message. The message itself begins with
        // the title and ends with the read error.
        Assert.Contains("- [Review] Share permissions could not be read. Share permissions could not be read. Access denied.", details);
    }

    [Fact]
    public void Csv_QuotesFieldsWithCommasQuotesAndLineBreaks()
    {
        var path = Path.Combine(TestData.TempFolder(), "nested", "out.csv");

        CsvExporter.Write(path, new ScanOutcome(new[] { Audit }, Array.Empty<ScanIssue>(), false));

        var text = File.ReadAllText(path);
        Assert.Contains(",\"Q3, \"\"Plans\"\"\",", text);
        var rows = TestData.ReadCsv(text);
        // There are two rows, the header plus one, although the description holds a CRLF: the
        // quoted field keeps the line break inside its row.
        Assert.Equal(2, rows.Count);
        var row = rows[1];
        Assert.Equal("Q3, \"Plans\"", row[1]);
        Assert.Equal("<b>Plans</b> & budgets\r\nline two", row[5]);
        Assert.Equal(("", "Review", "Inheritance is broken on Old"), (row[6], row[8], row[9]));
        Assert.Equal("Old (broken inheritance)", row[12]);
        Assert.StartsWith("[Review] Share permissions could not be read: ", row[13]);
    }

    [Fact]
    public void Html_EncodesContentAndMarksACanceledScan()
    {
        var outcome = new ScanOutcome(new[] { Audit }, new[] { new ScanIssue("FS02", "", "Access <denied>") }, true);

        // A fixed timestamp makes the Generated line predictable. The last assertion calls Build
        // without one.
        var html = HtmlExporter.Build(outcome, new DateTimeOffset(2026, 1, 2, 3, 4, 0, TimeSpan.Zero));

        Assert.Contains("Generated 2026-01-02 03:04.", html);
        Assert.Contains("&lt;b&gt;Plans&lt;/b&gt; &amp; budgets", html);
        Assert.Contains("Q3, &quot;Plans&quot;", html);
        Assert.DoesNotContain("<b>Plans", html);
        Assert.Contains("The scan was canceled.", html);
        Assert.Contains("<li>FS02: Access &lt;denied&gt;</li>", html);
        Assert.Contains("<p>Not read: Access denied.</p>", html);
        Assert.Contains("<p>No discretionary access list.</p>", html);
        // The with expression copies the outcome and changes only Canceled.
        Assert.DoesNotContain("The scan was canceled.", HtmlExporter.Build(outcome with { Canceled = false }));
    }
}
