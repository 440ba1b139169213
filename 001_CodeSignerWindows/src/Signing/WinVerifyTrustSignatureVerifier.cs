/*
 * Verifies a PE image's Authenticode signatures against an ordered list of planned signature legs.
 * Both public overloads pass their plan's legs to one private routine. That routine confirms the
 * file is a PE image and requires the signature count (primary plus secondaries) to equal the leg
 * count. It then checks each signature index against the leg at the same position: trust status,
 * digest algorithm, signer thumbprint, exact store membership and a SHA-256 RFC 3161 timestamp.
 * The work is synchronous and returned as completed tasks. Failures carry an HRESULT, with
 * TrustESubjectFormUnknown substituted when the status is zero.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Verifies the Authenticode signatures of PE images against the planned signature legs.
/// </summary>
public sealed class WinVerifyTrustSignatureVerifier : INativeSignedFileVerifier, IProductionSignedFileVerifier
{
    /// <summary>
    /// Reported when a failure has no nonzero status of its own, such as a count mismatch with
    /// trust status 0.
    /// </summary>
    private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    private readonly IAuthenticodeSignatureInspector inspector;
    private readonly ICertificateStoreMembership storeMembership;

    public WinVerifyTrustSignatureVerifier()
        : this(new AuthenticodeSignatureInspector(), new WindowsCertificateStoreMembership())
    {
    }

    internal WinVerifyTrustSignatureVerifier(
        IAuthenticodeSignatureInspector inspector,
        ICertificateStoreMembership storeMembership)
    {
        this.inspector = inspector;
        this.storeMembership = storeMembership;
    }

    public Task<NativeSigningResult> VerifyAsync(
        string path,
        CompatibilitySigningPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return VerifyAsync(path, plan.Legs, cancellationToken);
    }

    public Task<NativeSigningResult> VerifyAsync(
        string stagedPath,
        ProductionNativeSigningPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return VerifyAsync(stagedPath, plan.Legs, cancellationToken);
    }

    private Task<NativeSigningResult> VerifyAsync(
        string path,
        IReadOnlyList<SignatureLeg> expectedSignatures,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        // Non-PE input fails with UnsupportedFileType and a fixed code before any signature
        // inspection.
        if (!IsPeImage(path))
        {
            return Task.FromResult(NativeSigningResult.Failure(
                NativeSigningReasonCode.UnsupportedFileType,
                unchecked((int)0x80070057)));
        }
        try
        {
            var count = inspector.GetSignatureCount(path);
            // Total signatures are secondaries plus one primary. For example,
            // SecondarySignatureCount 1 means two signatures, so the plan needs exactly two legs.
            // The checked addition turns a count of uint.MaxValue into an OverflowException, which
            // the filter below catches.
            if (count.TrustStatus != 0 || (long)checked(count.SecondarySignatureCount + 1u) != expectedSignatures.Count)
            {
                return Task.FromResult(Failure(count.TrustStatus));
            }
            // The bound is inclusive, so index 0 (the primary) through the last secondary are all
            // visited, and legs are matched by position.
            for (var index = 0u; index <= count.SecondarySignatureCount; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var actual = inspector.InspectSignature(path, index);
                var expected = expectedSignatures[checked((int)index)];
                if (!MatchesPlan(index, actual, expected))
                {
                    return Task.FromResult(Failure(actual.TrustStatus));
                }
            }
            return Task.FromResult(NativeSigningResult.Success());
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a failure result.
            throw;
        }
        catch (Exception exception) when (exception is InvalidDataException or
            ArgumentException or InvalidOperationException or Win32Exception or
            CryptographicException or OverflowException)
        {
            // The exception's HResult is reported; a zero HResult becomes TrustESubjectFormUnknown
            // through Failure.
            return Task.FromResult(Failure(exception.HResult));
        }
    }

    /// <summary>
    /// GetDigestOid throws InvalidDataException for digests it does not know, and VerifyAsync turns
    /// that into a failure. A leg only matches when it plans a SHA-256 timestamp; any other
    /// timestamp digest always fails.
    /// </summary>
    private bool MatchesPlan(uint index, AuthenticodeSignatureInspection actual, SignatureLeg expected)
    {
        if (actual.TrustStatus != 0 ||
            actual.VerifiedSignatureIndex != index ||
            !string.Equals(actual.FileDigestAlgorithmOid, GetDigestOid(expected.FileDigest), StringComparison.Ordinal) ||
            !string.Equals(actual.SignerThumbprint, expected.Certificate.Thumbprint, StringComparison.Ordinal) ||
            !storeMembership.ContainsExact(expected.Certificate, actual.SignerCertificateDer))
        {
            return false;
        }
        return expected.TimestampDigest is NativeDigestAlgorithm.Sha256 &&
            HasRequiredTimestamp(actual.Timestamp);
    }

    /// <summary>
    /// Every condition must hold: RFC 3161 kind, SHA-256 message imprint, valid signature, chain,
    /// time and timestamping EKU.
    /// </summary>
    private static bool HasRequiredTimestamp(AuthenticodeTimestampInspection timestamp)
    {
        return timestamp.Kind == AuthenticodeTimestampKind.Rfc3161 &&
            string.Equals(timestamp.MessageImprintAlgorithmOid, "2.16.840.1.101.3.4.2.1", StringComparison.Ordinal) &&
            timestamp.CryptographicallyValid &&
            timestamp.ChainValid &&
            timestamp.TimeValid &&
            timestamp.TimestampingEkuValid;
    }

    private static string GetDigestOid(NativeDigestAlgorithm digest)
    {
        return digest switch
        {
            NativeDigestAlgorithm.Sha1 => "1.3.14.3.2.26",
            NativeDigestAlgorithm.Sha256 => "2.16.840.1.101.3.4.2.1",
            _ => throw new InvalidDataException("Unsupported planned digest algorithm.")
        };
    }

    private static NativeSigningResult Failure(int hresult)
    {
        return NativeSigningResult.Failure(
            NativeSigningReasonCode.VerifierDisagreement,
            hresult == 0 ? TrustESubjectFormUnknown : hresult);
    }

    /// <summary>
    /// A path that does not exist counts as PE only by its ".exe" extension, ignoring case. An
    /// existing file counts as PE when its certificate table can be read; the listed exceptions
    /// mean it is not.
    /// </summary>
    private static bool IsPeImage(string path)
    {
        if (!File.Exists(path))
        {
            return Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase);
        }
        try
        {
            PeImageCertificateTable.Read(path);
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or
            ArgumentException or IOException or UnauthorizedAccessException or OverflowException)
        {
            return false;
        }
    }
}
