namespace ShareScope.Core;

/// <summary>Whether an ACE grants or denies.</summary>
public enum AceEffect
{
    /// <summary>
    /// Allow is 0, so a default AceEffect means Allow.
    /// </summary>
    Allow,
    Deny
}
