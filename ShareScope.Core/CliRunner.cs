/*
 * Runs a command-line audit from start to finish. It parses the arguments, takes server names from
 * the demo catalog or a server list file, runs one scan and writes the requested CSV and HTML
 * reports. It then prints a summary and maps the result to an exit code. Each failure on the way
 * writes to stderr and returns 2, and the second Run overload lets a caller supply the scan
 * session.
 */
using System.IO;

namespace ShareScope.Core;

/// <summary>
/// Runs audits from the command line. Exit codes: 0 ok, 1 high risk found,
/// 2 bad input or unreadable servers.
/// </summary>
public static class CliRunner
{
    public static int Run(
        string[] args,
        TextWriter stdout,
        TextWriter stderr) => Run(args, stdout, stderr, null);

    /// <summary>Test seam: inject a scan session.</summary>
    public static int Run(
        string[] args,
        TextWriter stdout,
        TextWriter stderr,
        Func<CliOptions, IAuditSession>? sessionFactory)
    {
        var options = CliParser.Parse(args);
        // When parsing succeeds, --help prints help and exits 0 whatever else was given.
        if (options.Help)
        {
            stdout.WriteLine(CliParser.HelpText);
            return 0;
        }

        if (options.Error is not null)
        {
            stderr.WriteLine(options.Error);
            stderr.WriteLine();
            stderr.WriteLine(CliParser.HelpText);
            return 2;
        }

        // With no scan file, report or demo, for example only --hide-admin, help is printed. An
        // empty command line exits 0 and anything else exits 2.
        if (options.ScanFile is null && options.CsvFile is null && options.HtmlFile is null && !options.Demo)
        {
            stdout.WriteLine(CliParser.HelpText);
            return args.Length == 0 ? 0 : 2;
        }

        // Asking for a report without --scan outside demo mode is an input error.
        if (options.ScanFile is null && !options.Demo)
        {
            stderr.WriteLine("Provide --scan <servers.txt>.");
            return 2;
        }

        IReadOnlyList<string> names;
        // Demo mode takes the built-in server names even when --scan is also given, so the file is
        // never read.
        if (options.Demo)
        {
            names = DemoCatalog.ServerNames;
            stdout.WriteLine("Demo mode: fictional Contoso servers were used. No network calls were made.");
        }
        else
        {
            if (!File.Exists(options.ScanFile))
            {
                stderr.WriteLine("Server list not found: " + options.ScanFile);
                return 2;
            }

            string text;
            try
            {
                text = File.ReadAllText(options.ScanFile!);
            }
            catch (Exception exception)
            {
                stderr.WriteLine("Could not read " + options.ScanFile + ": " + exception.Message);
                return 2;
            }

            names = TargetListParser.Parse(text);
            if (names.Count == 0)
            {
                stderr.WriteLine("No server names found in " + options.ScanFile + ".");
                return 2;
            }
        }

        // A factory that returns null falls back to the built-in orchestrator, which uses the demo
        // auditor only in demo mode.
        IAuditSession session = sessionFactory?.Invoke(options)
            ?? new ScanOrchestrator(options.Demo
                ? new DemoServerAuditor()
                : new UnsupportedPlatformAuditor());
        var request = new ScanRequest(names, options.HideAdmin, options.Depth, 4);

        ScanOutcome outcome;
        try
        {
            // The async scan is waited on synchronously. GetAwaiter().GetResult() rethrows the
            // scan's own exception rather than an AggregateException, so its message reaches
            // stderr.
            outcome = session.ScanAsync(request, null, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            stderr.WriteLine("Scan failed: " + exception.Message);
            return 2;
        }

        // A scan that read no shares but reported issues is a failure. A scan with no shares and
        // no issues carries on and writes empty reports.
        if (outcome.Shares.Count == 0 && outcome.Issues.Count > 0)
        {
            foreach (var issue in outcome.Issues)
            {
                stderr.WriteLine(issue.Server + ": " + issue.Message);
            }

            stderr.WriteLine("The scan did not read any shares.");
            return 2;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(options.CsvFile))
            {
                // CSV is written before HTML, so an HTML failure can leave the CSV file already
                // written while the exit code is 2.
                CsvExporter.Write(options.CsvFile!, outcome);
                stdout.WriteLine("CSV: " + options.CsvFile);
            }

            if (!string.IsNullOrWhiteSpace(options.HtmlFile))
            {
                HtmlExporter.Write(options.HtmlFile!, outcome);
                stdout.WriteLine("HTML: " + options.HtmlFile);
            }
        }
        catch (Exception exception)
        {
            stderr.WriteLine("Could not write the report: " + exception.Message);
            return 2;
        }

        stdout.WriteLine($"Shares: {outcome.Shares.Count}  High: {outcome.Count(ShareRisk.High)}  Review: {outcome.Count(ShareRisk.Review)}  OK: {outcome.Count(ShareRisk.Ok)}");
        foreach (var issue in outcome.Issues)
        {
            stderr.WriteLine(issue.Server + ": " + issue.Message);
        }

        // Exit code 1 means at least one share was rated High. The issues printed above do not
        // affect the code.
        if (outcome.Shares.Any(share => share.OverallRisk == ShareRisk.High))
        {
            stdout.WriteLine("High-risk shares were found.");
            return 1;
        }

        stdout.WriteLine("No High-risk shares were found.");
        return 0;
    }
}
