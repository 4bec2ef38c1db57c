/*
 * One detected risk with severity, code, title, explanation and optional location.
 */
namespace ShareScope.Core;

public sealed record RiskFinding(
    RiskSeverity Severity,
    string Code,
    string Title,
    string Explanation,
    string? Location);
