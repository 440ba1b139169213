/*
 * Carries the validator's verdict: either an accepted candidate with reason None, or a reason with
 * no candidate.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// The locator treats a non-null Candidate as acceptance; otherwise it reports RejectionReason with
/// the path.
/// </summary>
internal sealed record TrustedSdkSignToolCandidateValidation(
    TrustedSdkSignToolCandidate? Candidate,
    SdkSignToolRejectionReason RejectionReason)
{
    public static TrustedSdkSignToolCandidateValidation Accepted(
        TrustedSdkSignToolCandidate candidate) =>
        new(candidate, SdkSignToolRejectionReason.None);

    public static TrustedSdkSignToolCandidateValidation Rejected(
        SdkSignToolRejectionReason reason) => new(null, reason);
}
