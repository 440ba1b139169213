/*
 * Cleans diagnostic text before it is logged or exported: control characters become spaces,
 * absolute Windows and UNC paths become "[path]", and the text is cut to a caller's length.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CodeSigner.Core.Diagnostics;

public static partial class SigningDiagnosticRedactor
{
    /// <summary>The most bytes of worker stderr that are kept.</summary>
    public const int MaxWorkerStderrTailBytes = 4096;

    public static string? RedactText(string? value, int maxLength)
    {
        if (value is null) return null;
        var builder = new StringBuilder(value.Length);
        foreach (var character in value) builder.Append(char.IsControl(character) ? ' ' : character);
        var text = PathPattern().Replace(builder.ToString(), "[path]").Trim();
        return text.Length > maxLength ? text[..maxLength] : text;
    }

    /// <summary>Keeps only the last segment of a path.</summary>
    public static string? RedactFileName(string? value, int maxLength) =>
        value is null ? null : RedactText(value[(value.LastIndexOfAny(['\\', '/']) + 1)..], maxLength);

    /// <summary>Keeps the last MaxWorkerStderrTailBytes bytes, decoded as UTF-8, and redacts them.</summary>
    public static RedactedDiagnosticText RedactWorkerStderrTail(byte[] utf8)
    {
        ArgumentNullException.ThrowIfNull(utf8);
        var truncated = utf8.Length > MaxWorkerStderrTailBytes;
        var kept = truncated ? utf8.AsSpan(utf8.Length - MaxWorkerStderrTailBytes) : utf8;
        var text = Encoding.UTF8.GetString(kept).Replace("\r\n", "\n").Replace('\n', ' ');
        return new(RedactText(text, MaxWorkerStderrTailBytes)!, truncated);
    }

    [GeneratedRegex(@"(?:[A-Za-z]:\\|\\\\)[^\s""'<>|]*")]
    private static partial Regex PathPattern();
}
