/*
 * Parses command-line arguments into a CliOptions record and holds the help text shown for them.
 * Parse walks the arguments once, setting switches and reading the value after each option that
 * needs one through TryValue. The first bad argument stops parsing and returns options that carry
 * only an error message.
 */
namespace ShareScope.Core;

/// <summary>Options read from the command line.</summary>
public sealed class CliOptions
{
    public bool Help { get; init; }
    public bool Demo { get; init; }
    public string? ScanFile { get; init; }
    public string? CsvFile { get; init; }
    public string? HtmlFile { get; init; }
    public bool HideAdmin { get; init; }
    public int Depth { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// True when any option was given or parsing failed. A depth of 0 on its own does not count,
    /// because it equals the default.
    /// </summary>
    public bool IsCliRequest =>
        Help || Demo || ScanFile is not null || CsvFile is not null || HtmlFile is not null || HideAdmin || Depth > 0 || Error is not null;
}

/// <summary>
/// Reads command-line flags.
/// </summary>
public static class CliParser
{
    /// <summary>
    /// Upper bound that Parse checks for --depth and quotes in its error message.
    /// </summary>
    public const int MaxDepth = 10;

    public static string HelpText { get; } =
        AppInfo.Name + " " + AppInfo.Version + "\n" +
        AppInfo.Tagline + "\n" +
        AppInfo.ReadOnlyStatement + "\n" +
        "\n" +
        "Usage:\n" +
        "  ShareScope.exe\n" +
        "  ShareScope.exe --scan servers.txt --csv out.csv --html out.html\n" +
        "\n" +
        "Options:\n" +
        "  --scan <file>    Text or CSV list of servers to audit\n" +
        "  --csv <file>     Write CSV results\n" +
        "  --html <file>    Write a self-contained HTML report\n" +
        "  --hide-admin     Skip administrative and hidden $ shares\n" +
        "  --depth <0-10>   How many subfolder levels to walk (default 0)\n" +
        "  --help           Show this help\n" +
        "\n" +
        "Exit codes:\n" +
        "  0  Completed with no High-risk shares\n" +
        "  1  Completed and at least one High-risk share was found\n" +
        "  2  Invalid arguments, unreadable input, or the scan could not run";

    public static CliOptions Parse(string[] args)
    {
        string? scanFile = null;
        string? csvFile = null;
        string? htmlFile = null;
        bool help = false;
        bool demo = false;
        bool hideAdmin = false;
        int depth = 0;

        // Repeating an option overwrites its earlier value, so --csv a.csv --csv b.csv keeps
        // b.csv.
        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            // Long names compare case-insensitively through Is, while -h and /? must match
            // exactly.
            if (Is(arg, "--help") || arg == "-h" || arg == "/?")
            {
                help = true;
            }
            else if (Is(arg, "--demo"))
            {
                demo = true;
            }
            else if (Is(arg, "--hide-admin"))
            {
                hideAdmin = true;
            }
            else if (Is(arg, "--scan"))
            {
                if (!TryValue(args, ref index, out scanFile))
                {
                    return Error("--scan needs a file path.");
                }
            }
            else if (Is(arg, "--csv"))
            {
                if (!TryValue(args, ref index, out csvFile))
                {
                    return Error("--csv needs a file path.");
                }
            }
            else if (Is(arg, "--html"))
            {
                if (!TryValue(args, ref index, out htmlFile))
                {
                    return Error("--html needs a file path.");
                }
            }
            else if (Is(arg, "--depth"))
            {
                // Fails when the value is missing, is not an integer or is outside 0 through
                // MaxDepth, as with --depth 11 or --depth two.
                if (!TryValue(args, ref index, out var depthText) || !int.TryParse(depthText, out depth) || depth is < 0 or > MaxDepth)
                {
                    return Error($"--depth needs a whole number from 0 through {MaxDepth}.");
                }
            }
            else
            {
                // Any argument that is not a known option, including a stray value, ends parsing
                // here.
                return Error("Unknown option: " + arg);
            }
        }

        return new CliOptions
        {
            Help = help,
            Demo = demo,
            ScanFile = scanFile,
            CsvFile = csvFile,
            HtmlFile = htmlFile,
            HideAdmin = hideAdmin,
            Depth = depth
        };
    }

    /// <summary>
    /// Every other property stays at its default, so an error result never carries partial options.
    /// </summary>
    private static CliOptions Error(string message) => new() { Error = message };

    private static bool Is(string arg, string name)
    {
        return arg.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryValue(string[] args, ref int index, out string value)
    {
        // A value counts as missing when the option is the last argument or the next argument
        // starts with --. A path such as -out.csv is still accepted.
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            value = "";
            return false;
        }

        // Advancing index here makes the caller's loop skip over the value just consumed.
        index++;
        value = args[index];
        return true;
    }
}
