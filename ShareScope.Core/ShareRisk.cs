namespace ShareScope.Core;

/// <summary>Share-level risk rating.</summary>
public enum ShareRisk
{
    /// <summary>
    /// Ok is 0, so a default ShareRisk reads as Ok.
    /// </summary>
    Ok,
    Review,
    High
}
