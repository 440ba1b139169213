/*
 * Describes one signing pass: certificate, file and timestamp digests, timestamp server and append
 * flag.
 */
namespace CodeSigner.Windows.Signing;

public sealed record SignatureLeg(
    CertificateReference Certificate,
    NativeDigestAlgorithm FileDigest,
    NativeDigestAlgorithm TimestampDigest,
    Uri TimestampUri,
    bool Append);
