namespace CodeSigner.Windows.Signing;

/// <summary>
/// Fully aggregate diagnostic for one native signing failure.  It contains only
/// closed schema members and scalar choices; exception messages, pathnames,
/// certificates, commands, and keys are deliberately absent.
/// </summary>
public sealed record ProductionSigningFailureContext(
    ProductionSigningPhase Phase,
    NativeDigestAlgorithm? DigestAlgorithm,
    bool? AppendSignature,
    ProductionSigningNativeCall? NativeCall,
    int? SignerSignEx3Flags,
    NativeSigningReasonCode? NativeReasonCode,
    ProductionHResultOrigin HResultOrigin,
    long? LegElapsedMilliseconds);

/// <summary>
/// Final workflow result.
/// </summary>
public sealed record ProductionSigningReceipt(
    bool Succeeded,
    ProductionSigningError Error,
    int HResult,
    string OriginalSha256,
    string StagedSha256,
    int? FailedLegIndex = null,
    ProductionSigningFailureContext? Diagnostic = null,
    bool LegacyFallbackAttempted = false);
