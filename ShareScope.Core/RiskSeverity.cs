namespace ShareScope.Core;

/// <summary>How serious an audit finding is.</summary>
public enum RiskSeverity
{
    /// <summary>
    /// Values follow declaration order: Info is 0 and the default.
    /// </summary>
    Info,
    Review,
    High
}
