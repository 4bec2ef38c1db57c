namespace ShareScope.Core;

/// <summary>
/// A short, human-readable description of a set of filesystem rights, plus a few flags the report
/// and the sharing checker use to reason about what a principal can actually do.
/// </summary>
/// <param name="Text">A comma-separated list of right names, or "None".</param>
/// <param name="FullControl">The rights amount to full control.</param>
/// <param name="ChangeOrModify">The rights amount to modify, which displays as "Change/Modify".</param>
/// <param name="Write">The rights include write.</param>
/// <param name="Read">The rights include read.</param>
/// <param name="Special">The rights contain something else, such as a specific data/append bit.</param>
public sealed record RightsSummary(
    string Text,
    bool FullControl,
    bool ChangeOrModify,
    bool Write,
    bool Read,
    bool Special)
{
    /// <summary>A summary representing no rights.</summary>
    public static RightsSummary None { get; } = new(
        Text: "None",
        FullControl: false,
        ChangeOrModify: false,
        Write: false,
        Read: false,
        Special: false);

    /// <summary>True when the principal can change file contents or namespace at all.</summary>
    public bool IsWriteCapable => FullControl || ChangeOrModify || Write;
}
