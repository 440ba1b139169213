/*
 * Accepts a located signtool only when its version resources name the Windows SDK build it sits
 * in, its product, company and signer are Microsoft's, and WinVerifyTrust trusts its signature.
 * The accepted candidate carries the SHA-256 of the file as read by path.
 */
using System.Security.Cryptography;

namespace CodeSigner.Windows.Readiness;

internal sealed class WindowsTrustedSdkSignToolCandidateValidator : ITrustedSdkSignToolCandidateValidator
{
    private const string ExpectedProductName = "Microsoft® Windows® Operating System";
    private const string ExpectedCompanyName = "Microsoft Corporation";
    private const string ExpectedPublisher = "Microsoft Corporation";
    private readonly ISdkSignToolExecutableInspector inspector;

    public WindowsTrustedSdkSignToolCandidateValidator()
        : this(new WindowsSdkSignToolExecutableInspector())
    {
    }

    internal WindowsTrustedSdkSignToolCandidateValidator(ISdkSignToolExecutableInspector inspector)
    {
        this.inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
    }

    /// <summary>The checks run in order, and the first that fails names the rejection.</summary>
    public TrustedSdkSignToolCandidateValidation Validate(string candidatePath, Version sdkVersion)
    {
        ArgumentNullException.ThrowIfNull(sdkVersion);
        SdkSignToolExecutableMetadata metadata = inspector.Inspect(candidatePath);
        SdkSignToolRejectionReason reason =
            metadata.ProductVersion is null ? SdkSignToolRejectionReason.VersionMetadataMissing
            : metadata.ProductVersion.Major != sdkVersion.Major
                || metadata.ProductVersion.Minor != sdkVersion.Minor
                || metadata.ProductVersion.Build != sdkVersion.Build ? SdkSignToolRejectionReason.IdentityMetadataMismatch
            : !string.Equals(metadata.ProductName, ExpectedProductName, StringComparison.Ordinal) ? SdkSignToolRejectionReason.ProductMetadataMismatch
            : !string.Equals(metadata.CompanyName, ExpectedCompanyName, StringComparison.Ordinal) ? SdkSignToolRejectionReason.CompanyMetadataMismatch
            : !string.Equals(metadata.Publisher, ExpectedPublisher, StringComparison.Ordinal) ? SdkSignToolRejectionReason.PublisherMetadataMismatch
            : !metadata.SignatureTrusted ? SdkSignToolRejectionReason.TrustVerificationFailed
            : SdkSignToolRejectionReason.None;
        if (reason != SdkSignToolRejectionReason.None)
        {
            return TrustedSdkSignToolCandidateValidation.Rejected(reason);
        }

        using FileStream stream = new(candidatePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return TrustedSdkSignToolCandidateValidation.Accepted(new TrustedSdkSignToolCandidate(
            candidatePath,
            sdkVersion,
            metadata.ProductVersion!,
            metadata.Publisher!,
            metadata.CompanyName!,
            metadata.ProductName!,
            Convert.ToHexString(SHA256.HashData(stream))));
    }
}
