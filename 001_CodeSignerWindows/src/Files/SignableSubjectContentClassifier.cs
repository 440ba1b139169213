/*
 * Classifies a file by its extension and its first bytes into the Core policy subject, and for the
 * two script families reads the whole text to describe its encoding, newline style, signature
 * block and encoded form. A file with no policy subject throws UnsupportedExtension.
 */
using System.Text;
using CodeSigner.Core.Signing;

namespace CodeSigner.Windows.Files;

internal static class SignableSubjectContentClassifier
{
    private const int ContentPrefixLength = 4096;

    // The first line of the signature block that each script language appends.
    private static readonly string[] SignatureBlockMarkers =
    [
        "# SIG # Begin signature block",
        "'' SIG '' Begin signature block",
        "// SIG // Begin signature block",
        "<!-- SIG # Begin signature block",
    ];

    public static ClassifiedSignableContent Classify(string path)
    {
        // Only a script is read whole; any other file is classified by its first bytes alone.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] prefix = new byte[ContentPrefixLength];
        int prefixLength = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
        PolicyResult<SigningSubject> classified = SigningSubject.TryClassify(
            Path.GetExtension(path),
            prefix.AsSpan(0, prefixLength));
        SigningSubject subject = classified.Value
            ?? SigningSubject.TryCreateForExtension(Path.GetExtension(path)).Value
            ?? throw new SignableSubjectProbeException(
                SignableSubjectProbeError.UnsupportedExtension,
                "The file has no signable subject.");
        bool isScript = subject.FormatFamily is SigningFormatFamily.PowerShellScript or SigningFormatFamily.WindowsScript;
        return new ClassifiedSignableContent(
            subject,
            isScript
                ? ProfileScript(ReadWhole(stream), subject.Extension)
                : new ScriptContentProfile(ScriptEncodingKind.Unknown, ScriptNewlineKind.None, false, false));
    }

    private static byte[] ReadWhole(FileStream stream)
    {
        stream.Position = 0;
        using var content = new MemoryStream();
        stream.CopyTo(content);
        return content.ToArray();
    }

    /// <summary>
    /// Newlines are counted only in the text before a signature block, so appending a block
    /// written with CRLF does not change the style of an LF script.
    /// </summary>
    internal static ScriptContentProfile ProfileScript(byte[] content, string extension)
    {
        (ScriptEncodingKind encoding, string text) = Decode(content);
        int block = -1;
        foreach (string marker in SignatureBlockMarkers)
        {
            int index = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && (block < 0 || index < block))
            {
                block = index;
            }
        }

        string body = block >= 0 ? text[..block] : text;
        int crlf = 0;
        int lf = 0;
        for (int index = 0; index < body.Length; index++)
        {
            if (body[index] == '\n')
            {
                if (index > 0 && body[index - 1] == '\r') crlf++;
                else lf++;
            }
        }

        ScriptNewlineKind newlines = (crlf, lf) switch
        {
            (0, 0) => ScriptNewlineKind.None,
            (_, 0) => ScriptNewlineKind.CrLf,
            (0, _) => ScriptNewlineKind.Lf,
            _ => ScriptNewlineKind.Mixed,
        };
        bool isEncoded = extension is ".vbe" or ".jse";
        return new ScriptContentProfile(encoding, newlines, block >= 0, isEncoded);
    }

    private static (ScriptEncodingKind Encoding, string Text) Decode(byte[] content)
    {
        if (content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
        {
            return (ScriptEncodingKind.Utf8Bom, Encoding.UTF8.GetString(content, 3, content.Length - 3));
        }

        if (content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]))
        {
            return (ScriptEncodingKind.Utf16LittleEndian, Encoding.Unicode.GetString(content, 2, content.Length - 2));
        }

        if (content.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF]))
        {
            return (ScriptEncodingKind.Utf16BigEndian, Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2));
        }

        if (Ascii.IsValid(content))
        {
            return (ScriptEncodingKind.Ascii, Encoding.ASCII.GetString(content));
        }

        try
        {
            return (ScriptEncodingKind.Utf8, new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content));
        }
        catch (DecoderFallbackException)
        {
            return (ScriptEncodingKind.Unknown, Encoding.Latin1.GetString(content));
        }
    }
}
