/*
 * Builds the ordered list of signature legs for a file. Each factory checks the timestamp URI
 * first, then copies its legs into a read-only list. A single plan is one leg using SHA-256 for
 * both the file and timestamp digests. A dual plan puts a SHA-1 file-digest leg with Append false
 * at index 0, then a SHA-256 leg with Append true. The internal diagnostic plan is one SHA-1
 * file-digest leg. In every plan, all legs share the same timestamp URI and use SHA-256 for the
 * timestamp digest.
 */
namespace CodeSigner.Windows.Signing;

public sealed class CompatibilitySigningPlan
{
    private CompatibilitySigningPlan(
        IReadOnlyList<SignatureLeg> legs)
    {
        // The legs are copied into a new list, so later changes to the caller's collection cannot
        // alter Legs.
        Legs = new List<SignatureLeg>(legs).AsReadOnly();
    }

    public IReadOnlyList<SignatureLeg> Legs { get; }

    public static CompatibilitySigningPlan CreateSingle(
        CertificateReference certificate,
        Uri timestampUri)
    {
        ValidateTimestampUri(timestampUri);
        return new CompatibilitySigningPlan(
        [
            new SignatureLeg(
                certificate,
                NativeDigestAlgorithm.Sha256,
                NativeDigestAlgorithm.Sha256,
                timestampUri,
                Append: false)
        ]);
    }

    /// <summary>
    /// Leg order is fixed here: the primary certificate signs first with Append false, and the
    /// secondary certificate follows with Append true.
    /// </summary>
    public static CompatibilitySigningPlan CreateDual(
        CertificateReference primaryCertificate,
        CertificateReference secondaryCertificate,
        Uri timestampUri)
    {
        ValidateTimestampUri(timestampUri);
        return new CompatibilitySigningPlan(
        [
            new SignatureLeg(
                primaryCertificate,
                NativeDigestAlgorithm.Sha1,
                NativeDigestAlgorithm.Sha256,
                timestampUri,
                Append: false),
            new SignatureLeg(
                secondaryCertificate,
                NativeDigestAlgorithm.Sha256,
                NativeDigestAlgorithm.Sha256,
                timestampUri,
                Append: true)
        ]);
    }

    internal static CompatibilitySigningPlan CreateStoreRetainedSha1Diagnostic(
        CertificateReference certificate,
        Uri timestampUri)
    {
        ValidateTimestampUri(timestampUri);
        return new CompatibilitySigningPlan(
        [
            new SignatureLeg(
                certificate,
                NativeDigestAlgorithm.Sha1,
                NativeDigestAlgorithm.Sha256,
                timestampUri,
                Append: false)
        ]);
    }

    private static void ValidateTimestampUri(Uri timestampUri)
    {
        ArgumentNullException.ThrowIfNull(timestampUri);

        var isSupportedScheme = timestampUri.IsAbsoluteUri
            && (string.Equals(
                    timestampUri.Scheme,
                    Uri.UriSchemeHttp,
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    timestampUri.Scheme,
                    Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase));
        if (!isSupportedScheme)
        {
            throw new ArgumentException(
                "The RFC 3161 timestamp URI must be an absolute HTTP or HTTPS URI.",
                nameof(timestampUri));
        }
    }
}
