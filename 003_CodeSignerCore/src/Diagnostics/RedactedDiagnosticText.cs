/*
 * Carries a redacted diagnostic text value together with its Truncated flag.
 */
namespace CodeSigner.Core.Diagnostics;

public sealed record RedactedDiagnosticText(
    string Value,
    bool Truncated);
