/*
 * Carries the outcome of one signing operation as a flag, a typed error, a status code and file
 * hashes. Its factory methods keep success and failure consistent: success always has error None,
 * status zero and both hash arguments, while failure requires a real error and never carries a
 * staged hash.
 */
namespace CodeSigner.Windows.Signing;

/// <summary>The redacted outcome of one staged SIP signing operation.</summary>
/// <param name="Succeeded">Whether the operation completed without failure.</param>
/// <param name="Error">The typed failure when <see cref="Succeeded"/> is false.</param>
/// <param name="HResult">
/// The Windows/SIP status for the requested operation. Zero is success.
/// </param>
/// <param name="OriginalSha256">
/// The source hash, present for success and content-safe failures.
/// </param>
/// <param name="StagedSha256">
/// The hash of the staged copy, present only on success.
/// </param>
/// <param name="SkippedExistingSignature">
/// True when the source was already signed and therefore left untouched.
/// </param>
public sealed record WindowsSipSigningResult(
    bool Succeeded,
    WindowsSipSigningError Error,
    int HResult,
    string OriginalSha256,
    string? StagedSha256,
    bool SkippedExistingSignature = false)
{
    /// <summary>Creates a successful result with the file hashes.</summary>
    public static WindowsSipSigningResult Success(
        string originalSha256,
        string stagedSha256,
        bool skippedExistingSignature = false)
    {
        return new WindowsSipSigningResult(
            true,
            WindowsSipSigningError.None,
            0,
            originalSha256,
            stagedSha256,
            skippedExistingSignature);
    }

    /// <summary>Creates a content-free failure.</summary>
    public static WindowsSipSigningResult Failure(
        WindowsSipSigningError error,
        int hResult,
        string originalSha256 = "")
    {
        // Rejecting None keeps every failed result paired with a typed error.
        if (error == WindowsSipSigningError.None)
        {
            throw new ArgumentOutOfRangeException(
                nameof(error),
                error,
                "A failure requires a typed error.");
        }

        // On every failure the staged hash is null and SkippedExistingSignature is false. The
        // original hash is whatever the caller passes, or empty by default.
        return new WindowsSipSigningResult(
            false,
            error,
            hResult,
            originalSha256,
            null);
    }
}
