namespace CodeSigner.Windows.Files;

/// <summary>
/// Describes text-script content semantics exposed by legacy signable subjects.
/// </summary>
public sealed record ScriptContentProfile(
    ScriptEncodingKind Encoding,
    ScriptNewlineKind Newlines,
    bool HasSignatureBlock,
    bool IsEncoded);
