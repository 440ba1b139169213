/*
 * Gives the gate outcome: reason, HResult, input and output SHA-256, and the failed leg.
 */
namespace CodeSigner.Windows.Signing;

public sealed record CompatibilityGateResult(
    bool Succeeded,
    NativeSigningReasonCode ReasonCode,
    int HResult,
    string OriginalSha256,
    string OutputSha256,
    int? FailedLegIndex = null);
