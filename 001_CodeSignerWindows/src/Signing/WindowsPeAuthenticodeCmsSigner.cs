/*
 * Produces a timestamped Authenticode CMS for a digest the caller has already computed. First it
 * checks the digest length against the leg's file-digest algorithm. Then it leases the
 * certificate's private key and encodes the indirect data into an unsigned CMS. It sends that
 * CMS's signature value to the timestamp client, embeds the returned token, and re-inspects the
 * finished CMS before returning it. Each step returns on failure, and the failure comes back
 * inside a result record whose payload is null.
 */
using System.ComponentModel;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Fields read back from an encoded CMS; CreateAsync checks only the digest OID, the image digest,
/// the timestamp count, the timestamp digest OID and the imprint match.
/// </summary>
internal sealed record PeAuthenticodeCmsInspection(
    string DigestAlgorithmOid,
    byte[] ImageDigest,
    byte[] SignatureValue,
    int Rfc3161TimestampCount,
    string TimestampDigestAlgorithmOid,
    bool TimestampMessageImprintMatchesSignature,
    string SignerCertificateThumbprint)
{
    internal IReadOnlyList<string> CertificateThumbprints { get; init; } = Array.Empty<string>();

    internal byte[] SignatureInput { get; init; } = Array.Empty<byte>();

    internal IReadOnlyList<PeAuthenticodeCmsInspection> NestedSignatures { get; init; } =
        Array.Empty<PeAuthenticodeCmsInspection>();
}

internal sealed record PeUnsignedAuthenticodeCms(byte[] EncodedCms, byte[] SignatureValue);

/// <summary>
/// EncodedCms is non-null only through Success; every failure path, including results forwarded
/// unchanged from the key acquirer or the timestamp client, carries null.
/// </summary>
internal sealed record PeCmsCreationResult(NativeSigningResult Result, byte[]? EncodedCms)
{
    internal static PeCmsCreationResult Success(byte[] cms) =>
        new(NativeSigningResult.Success(), cms);

    internal static PeCmsCreationResult Failure(NativeSigningReasonCode reason, int hResult) =>
        new(NativeSigningResult.Failure(reason, hResult), null);
}

internal sealed record PeTimestampResult(NativeSigningResult Result, byte[]? Token)
{
    internal static PeTimestampResult Success(byte[] token) =>
        new(NativeSigningResult.Success(), token);

    internal static PeTimestampResult Failure(int hResult) =>
        new(NativeSigningResult.Failure(NativeSigningReasonCode.TimestampUnavailable, hResult), null);
}

internal sealed class WindowsPeAuthenticodeCmsSigner : IPeAuthenticodeCmsSigner
{
    private readonly IPeCertificatePrivateKeyAcquirer privateKeyAcquirer;
    private readonly IAuthenticodeCmsEncoder cmsEncoder;
    private readonly IPeRfc3161TimestampClient timestampClient;
    private readonly IAuthenticodeCmsRecordInspector inspector;
    /// <summary>
    /// Used when no more specific code exists, including caught exceptions whose HResult is not
    /// negative.
    /// </summary>
    private const int FailureHResult = unchecked((int)0x80004005);
    private const int InvalidArgumentHResult = unchecked((int)0x80070057);

    public WindowsPeAuthenticodeCmsSigner(
        IPeCertificatePrivateKeyAcquirer privateKeyAcquirer,
        IAuthenticodeCmsEncoder cmsEncoder,
        IPeRfc3161TimestampClient timestampClient,
        IAuthenticodeCmsRecordInspector inspector)
    {
        this.privateKeyAcquirer = privateKeyAcquirer;
        this.cmsEncoder = cmsEncoder;
        this.timestampClient = timestampClient;
        this.inspector = inspector;
    }

    public async Task<PeCmsCreationResult> CreateAsync(
        SignatureLeg leg,
        ReadOnlyMemory<byte> imageDigest,
        nint providerWindowHandle,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(leg);
        cancellationToken.ThrowIfCancellationRequested();
        // This runs before any key is touched, so bad input costs nothing. A Sha1 leg needs
        // exactly 20 bytes: a 32-byte digest with Sha1 fails here with the invalid-argument code.
        if (leg.TimestampDigest != NativeDigestAlgorithm.Sha256 ||
            imageDigest.Length != DigestLength(leg.FileDigest))
            return PeCmsCreationResult.Failure(NativeSigningReasonCode.InvalidInput, InvalidArgumentHResult);
        var acquisition = privateKeyAcquirer.Acquire(leg.Certificate, providerWindowHandle);
        // The acquirer's own result is passed through as-is, so its reason code reaches the
        // caller.
        if (!acquisition.Result.Succeeded || acquisition.Lease is null)
            return new PeCmsCreationResult(acquisition.Result, null);
        try
        {
            // Declaring the lease inside the try disposes it on every exit, including early
            // returns and caught exceptions.
            using var privateKey = acquisition.Lease;
            var indirect = AuthenticodeAsn1.EncodeIndirectData(leg.FileDigest, imageDigest.Span);
            var unsigned = cmsEncoder.CreateUnsignedCms(privateKey, leg.FileDigest, indirect);
            cancellationToken.ThrowIfCancellationRequested();
            var timestamp = await timestampClient
                .GetTimestampAsync(leg.TimestampUri, unsigned.SignatureValue, cancellationToken)
                .ConfigureAwait(false);
            if (!timestamp.Result.Succeeded || timestamp.Token is null)
                return new PeCmsCreationResult(timestamp.Result, null);
            var signed = cmsEncoder.AddRfc3161Timestamp(unsigned.EncodedCms, timestamp.Token);
            var inspection = inspector.Inspect(signed);
            var digestOid = AuthenticodeAsn1.DigestOid(leg.FileDigest);
            // This round-trip check catches an encoder or timestamp that silently produced the
            // wrong content. It requires the expected digest OID, identical image digest bytes,
            // exactly one RFC 3161 timestamp and the fixed timestamp digest OID.
            if (!string.Equals(inspection.DigestAlgorithmOid, digestOid, StringComparison.Ordinal) ||
                !inspection.ImageDigest.AsSpan().SequenceEqual(imageDigest.Span) ||
                inspection.Rfc3161TimestampCount != 1 ||
                !string.Equals(inspection.TimestampDigestAlgorithmOid, "2.16.840.1.101.3.4.2.1", StringComparison.Ordinal) ||
                !inspection.TimestampMessageImprintMatchesSignature)
                return PeCmsCreationResult.Failure(NativeSigningReasonCode.NativeSigningFailed, FailureHResult);
            return PeCmsCreationResult.Success(signed);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is InvalidDataException or AsnContentException or CryptographicException or Win32Exception or OverflowException or ArgumentException)
        {
            // The exception's HResult is kept only when negative, as failure codes are; otherwise
            // the generic failure code is used.
            return PeCmsCreationResult.Failure(
                NativeSigningReasonCode.NativeSigningFailed,
                exception.HResult < 0 ? exception.HResult : FailureHResult);
        }
    }

    /// <summary>
    /// Returns the digest size in bytes, for example 32 for Sha256; an unlisted algorithm yields 0.
    /// </summary>
    private static int DigestLength(NativeDigestAlgorithm algorithm) => algorithm switch
    {
        NativeDigestAlgorithm.Sha1 => 20,
        NativeDigestAlgorithm.Sha256 => 32,
        _ => 0
    };
}
