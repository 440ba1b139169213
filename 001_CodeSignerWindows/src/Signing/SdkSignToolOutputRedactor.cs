/*
 * Masks secrets in the utility's output in a fixed order: caller-supplied values, then
 * 40-hex-digit thumbprints, then pin, password, token or secret assignments. The result is then
 * cut to 4,096 characters.
 */
using System.Text.RegularExpressions;

namespace CodeSigner.Windows.Signing;

internal sealed record SdkSignToolRedactedOutput(string Value, bool Truncated);

internal static partial class SdkSignToolOutputRedactor
{
    private const int RedactedOutputLimit = 4 * 1024;

    public static SdkSignToolRedactedOutput Redact(
        string? value,
        IEnumerable<string> sensitiveValues)
    {
        string redacted = value ?? string.Empty;

        foreach (string sensitiveValue in sensitiveValues.Where(item =>
                     !string.IsNullOrEmpty(item)))
        {
            redacted = redacted.Replace(
                sensitiveValue,
                "[REDACTED_VALUE]",
                StringComparison.OrdinalIgnoreCase);
        }

        redacted = ThumbprintPattern().Replace(redacted, "[REDACTED_THUMBPRINT]");
        redacted = SecretAssignmentPattern().Replace(
            redacted,
            "$1[REDACTED_SECRET]");

        // Truncation happens after masking, so the limit also counts the marker text.
        var truncated = redacted.Length > RedactedOutputLimit;
        if (truncated)
        {
            redacted = redacted[..RedactedOutputLimit];
        }

        return new SdkSignToolRedactedOutput(redacted, truncated);
    }

    /// <summary>
    /// The lookarounds skip runs inside longer hex strings, so 41 or more hex digits in a row stay
    /// unmasked.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<![0-9a-f])[0-9a-f]{40}(?![0-9a-f])",
        RegexOptions.CultureInvariant)]
    private static partial Regex ThumbprintPattern();

    /// <summary>
    /// Only the keyword is kept through $1, so "Password = abc123" becomes
    /// "Password[REDACTED_SECRET]"; the separator and the value up to the next whitespace are
    /// dropped.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(pin|password|token|secret)\s*[:=]\s*\S+",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretAssignmentPattern();
}
