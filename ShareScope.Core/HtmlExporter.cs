/*
 * Turns a completed ScanOutcome into one self-contained HTML page. The page has a header, count
 * cards, a banner if the scan was canceled, a summary table with one row per share, and then one
 * article per share. Each article holds the share and NTFS ACL tables, the subfolders and the
 * findings, and any scan issues follow at the end. Markup literals and the Css constant are
 * appended as they are, while scanned data and AppInfo text pass through Encode first. Card and
 * AclTable append their fragments to the StringBuilder that Build creates, and Write saves Build's
 * result with the current time as the timestamp.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ShareScope.Core;

/// <summary>
/// Builds a self-contained read-only HTML report from a completed scan.
/// All content is encoded so file names and ACEs cannot inject markup.
/// </summary>
public static class HtmlExporter
{
    /// <summary>
    /// The stylesheet is embedded so the file needs no external resources. The pill classes .high,
    /// .review, .ok and .info are chosen by lower-casing enum names in Build, so an enum value
    /// without a matching class here renders as an unstyled pill.
    /// </summary>
    private const string Css = """
        :root { color-scheme: light; }
        body { margin: 0; font: 15px/1.45 "Segoe UI", system-ui, sans-serif; color: #0f172a; background: #f4f7fb; }
        header { background: #0b2545; color: #f8fafc; padding: 20px 28px; display: flex; justify-content: space-between; align-items: center; gap: 16px; }
        header h1 { margin: 0; font-size: 28px; }
        header p { margin: 4px 0 0; color: #cbd5e1; }
        .version { color: #99f6e4; font-weight: 600; }
        main { padding: 20px 28px 40px; }
        .meta { color: #475569; }
        .cards { display: flex; flex-wrap: wrap; gap: 12px; margin: 12px 0 20px; }
        .card { background: white; border: 1px solid #dbe3ee; border-radius: 10px; padding: 12px 16px; min-width: 100px; }
        .card span { display: block; color: #64748b; font-size: 12px; text-transform: uppercase; letter-spacing: .04em; }
        .card strong { font-size: 24px; }
        table { width: 100%; border-collapse: collapse; background: white; margin: 8px 0 18px; }
        th, td { text-align: left; padding: 8px 10px; border-bottom: 1px solid #e2e8f0; vertical-align: top; }
        th { background: #0f2a4a; color: white; font-weight: 600; }
        article { background: white; border: 1px solid #dbe3ee; border-radius: 12px; padding: 16px 18px; margin: 16px 0; }
        article h2 { margin: 0 0 8px; font-size: 20px; }
        h3 { margin: 16px 0 6px; font-size: 15px; color: #0f766e; }
        .pill { display: inline-block; border-radius: 999px; padding: 2px 8px; font-size: 12px; font-weight: 700; }
        .high { background: #fee2e2; color: #991b1b; }
        .review { background: #fef3c7; color: #92400e; }
        .ok, .info { background: #d1fae5; color: #065f46; }
        .banner { background: #fef3c7; border-radius: 8px; padding: 10px 12px; }
        .notes { padding-left: 18px; }
        footer { padding: 16px 28px 28px; color: #64748b; }
        """;

    /// <param name="generated">The timestamp to print; the current time when omitted.</param>
    public static string Build(ScanOutcome outcome, DateTimeOffset? generated = null)
    {
        // Passing generated gives repeatable output. Otherwise local time is used, and it is later
        // printed as yyyy-MM-dd HH:mm with no offset.
        var timestamp = generated ?? DateTimeOffset.Now;
        var high = outcome.Count(ShareRisk.High);
        var review = outcome.Count(ShareRisk.Review);
        var ok = outcome.Count(ShareRisk.Ok);
        // Servers are counted case-insensitively, so shares on FS01, fs01 and FS02 give a Servers
        // card of 2.
        var servers = outcome.Shares.Select(s => s.Share.Server).Distinct(
            System.StringComparer.OrdinalIgnoreCase).Count();
        var builder = new StringBuilder();

        builder.AppendLine("<!DOCTYPE html>");
        builder.AppendLine("<html lang=\"en\">");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\"/>");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"/>");
        builder.AppendLine($"<title>{Encode(AppInfo.Name)} audit report</title>");
        builder.AppendLine("<style>");
        builder.AppendLine(Css);
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine("<header>");
        builder.AppendLine($"<div><h1>{Encode(AppInfo.Name)}</h1><p>{Encode(AppInfo.Tagline)}</p></div>");
        builder.AppendLine($"<div class=\"version\">v{Encode(AppInfo.Version)}</div>");
        builder.AppendLine("</header>");
        builder.AppendLine("<main>");
        builder.AppendLine(
            $"<p class=\"meta\">Generated {Encode(timestamp.ToString("yyyy-MM-dd HH:mm"))}. {Encode(AppInfo.ReadOnlyStatement)}</p>");
        builder.AppendLine("<section class=\"cards\">");
        Card(builder, "Servers", servers.ToString());
        Card(builder, "Shares", outcome.Shares.Count.ToString());
        Card(builder, "High", high.ToString());
        Card(builder, "Review", review.ToString());
        Card(builder, "OK", ok.ToString());
        builder.AppendLine("</section>");

        // When canceled, the cards and tables below cover only the shares present in
        // outcome.Shares.
        if (outcome.Canceled)
        {
            builder.AppendLine("<p class=\"banner\">The scan was canceled. This report contains the shares read before it stopped.</p>");
        }

        builder.AppendLine("<table>");
        builder.AppendLine("<thead><tr><th>Server</th><th>Share</th><th>Path</th><th>Type</th><th>Risk</th><th>Top note</th></tr></thead>");
        builder.AppendLine("<tbody>");
        foreach (var share in outcome.Shares)
        {
            // The CSS class comes straight from the enum name, so ShareRisk.High yields class
            // "pill high". It is not encoded because it is not scanned data.
            var pill = share.OverallRisk.ToString().ToLowerInvariant();
            builder.Append("<tr>");
            builder.Append($"<td>{Encode(share.Share.Server)}</td>");
            builder.Append($"<td>{Encode(share.Share.Name)}</td>");
            builder.Append($"<td>{Encode(share.Share.Path)}</td>");
            builder.Append($"<td>{Encode(ShareClassifier.Display(share.Share.Kind))}</td>");
            builder.Append($"<td><span class=\"pill {pill}\">{Encode(share.OverallRisk.ToString())}</span></td>");
            builder.Append($"<td>{Encode(share.TopTitle)}</td>");
            builder.AppendLine("</tr>");
        }

        builder.AppendLine("</tbody></table>");

        foreach (var share in outcome.Shares)
        {
            builder.AppendLine("<article>");
            builder.AppendLine($"<h2>{Encode(share.Share.UncPath)} <span class=\"pill {share.OverallRisk.ToString().ToLowerInvariant()}\">{Encode(share.OverallRisk.ToString())}</span></h2>");
            builder.AppendLine("<p>");
            // The whole sentence is encoded as one string because Path and the Kind display text
            // are embedded in it.
            builder.Append(Encode($"Path {share.Share.Path}. Type {ShareClassifier.Display(share.Share.Kind)}. "));
            builder.Append(Encode($"Owner {share.Owner ?? "not available"}. "));
            // A blank description adds nothing, so the paragraph ends after the Owner sentence.
            builder.Append(Encode(string.IsNullOrWhiteSpace(share.Share.Description) ? "" : share.Share.Description));
            builder.AppendLine("</p>");

            builder.AppendLine("<h3>Share permissions</h3>");
            AclTable(builder, share.ShareAcl);
            builder.AppendLine("<h3>NTFS permissions</h3>");
            AclTable(builder, share.NtfsAcl);

            // With no subfolders the heading and list are left out entirely rather than shown
            // empty.
            if (share.Subfolders.Count > 0)
            {
                builder.AppendLine("<h3>Subfolders</h3>");
                builder.AppendLine("<ul>");
                foreach (var folder in share.Subfolders)
                {
                    // A folder with InheritanceProtected set is reported as having broken
                    // inheritance.
                    var breaks = folder.InheritanceProtected
                        ? "Inheritance broken."
                        : "Inheritance intact.";
                    builder.AppendLine($"<li><strong>{Encode(folder.RelativePath)}</strong> {Encode(breaks)}");
                    // The nested list is written only when the folder has explicit entries, so a
                    // folder with none shows just its path and inheritance state.
                    if (folder.Entries.Count > 0)
                    {
                        builder.AppendLine("<ul>");
                        foreach (var entry in folder.Entries)
                        {
                            builder.AppendLine($"<li>{Encode(AuditText.FormatAce(entry))}</li>");
                        }

                        builder.AppendLine("</ul>");
                    }

                    builder.AppendLine("</li>");
                }

                builder.AppendLine("</ul>");
            }

            builder.AppendLine("<h3>Risk notes</h3>");
            // An empty findings list still gets the Risk notes heading, followed by an explicit
            // "No risk flags." line.
            if (share.Findings.Count == 0)
            {
                builder.AppendLine("<p>No risk flags.</p>");
            }
            else
            {
                builder.AppendLine("<ul class=\"notes\">");
                foreach (var finding in share.Findings)
                {
                    // Severity picks the pill class by the same lower-casing rule as the overall
                    // risk.
                    var sev = finding.Severity.ToString().ToLowerInvariant();
                    builder.Append("<li>");
                    builder.Append($"<span class=\"pill {sev}\">{Encode(finding.Severity.ToString())}</span> ");
                    builder.Append($"<strong>{Encode(finding.Title)}</strong> {Encode(finding.Explanation)}");
                    builder.AppendLine("</li>");
                }

                builder.AppendLine("</ul>");
            }

            builder.AppendLine("</article>");
        }

        // The Scan issues section appears only when at least one issue was recorded.
        if (outcome.Issues.Count > 0)
        {
            builder.AppendLine("<h2>Scan issues</h2><ul>");
            foreach (var issue in outcome.Issues)
            {
                // Example: server FS01 with share Data prints "FS01\Data", and a blank share
                // prints just "FS01".
                var where = string.IsNullOrWhiteSpace(issue.Share)
                    ? issue.Server
                    : issue.Server + "\\" + issue.Share;
                builder.AppendLine($"<li>{Encode(where)}: {Encode(issue.Message)}</li>");
            }

            builder.AppendLine("</ul>");
        }

        builder.AppendLine("</main>");
        // The footer repeats the read-only statement so it appears at both the top and the bottom
        // of the page.
        builder.AppendLine($"<footer>{Encode(AppInfo.Name)} {Encode(AppInfo.Version)}. {Encode(AppInfo.ReadOnlyStatement)}</footer>");
        builder.AppendLine("</body></html>");
        return builder.ToString();
    }

    /// <summary>Writes UTF-8 without BOM.</summary>
    public static void Write(string path, ScanOutcome outcome)
    {
        // GetDirectoryName gives an empty or null value for a bare file name. The file is then
        // written relative to the current directory and no directory is created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists.
            Directory.CreateDirectory(directory);
        }

        // UTF8Encoding(false) omits the byte order mark, which matches the meta charset utf-8
        // declaration in the head. The generated time is always the current local time here.
        File.WriteAllText(path, Build(outcome), new UTF8Encoding(false));
    }

    /// <summary>Encodes a value for safe placement inside an HTML body.</summary>
    public static string Encode(string? value)
    {
        // Null and empty both yield an empty string, so optional fields such as AppliesTo produce
        // empty cells rather than failing.
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // Ampersands are replaced first. Otherwise the entities added by the later steps would be
        // encoded again, turning "<" into "&amp;lt;". Example: "a<b & c" becomes "a&lt;b &amp; c".
        return value.Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    /// <summary>
    /// Both label and value are encoded even though callers currently pass fixed labels and
    /// numbers.
    /// </summary>
    private static void Card(StringBuilder builder, string label, string value)
    {
        builder.Append("<div class=\"card\"><span>");
        builder.Append(Encode(label));
        builder.Append("</span><strong>");
        builder.Append(Encode(value));
        builder.AppendLine("</strong></div>");
    }

    /// <summary>
    /// The checks run in order. A failed read reports its reason, a missing DACL is reported apart
    /// from an empty one, and only then is a table drawn. In Windows a missing DACL and an empty
    /// DACL mean opposite things: no restriction versus no access.
    /// </summary>
    private static void AclTable(StringBuilder builder, AclSnapshot acl)
    {
        if (!acl.ReadSucceeded)
        {
            builder.AppendLine($"<p>Not read: {Encode(acl.FailureReason)}</p>");
            return;
        }

        // Comparing with false means only an explicit false takes this branch.
        if (acl.DaclPresent == false)
        {
            builder.AppendLine("<p>No discretionary access list.</p>");
            return;
        }

        // An ACL that was read, has a DACL and holds zero entries prints "No entries." instead of
        // an empty table.
        if (acl.Entries.Count == 0)
        {
            builder.AppendLine("<p>No entries.</p>");
            return;
        }

        builder.AppendLine("<table><thead><tr><th>Identity</th><th>Rights</th><th>Type</th><th>Inherited</th><th>Applies to</th></tr></thead><tbody>");
        foreach (var entry in acl.Entries)
        {
            builder.Append("<tr>");
            builder.Append($"<td>{Encode(entry.Identity)}</td>");
            builder.Append($"<td>{Encode(entry.Rights.Text)}</td>");
            // Effect and Inherited go through AuditText so these cells use the same wording as the
            // subfolder entry text.
            builder.Append($"<td>{Encode(AuditText.Effect(entry.Effect))}</td>");
            builder.Append($"<td>{Encode(AuditText.Inherited(entry.Inherited))}</td>");
            // Share-layer entries usually carry no AppliesTo, so their last cell is empty.
            builder.Append($"<td>{Encode(entry.AppliesTo)}</td>");
            builder.AppendLine("</tr>");
        }

        builder.AppendLine("</tbody></table>");
    }
}
