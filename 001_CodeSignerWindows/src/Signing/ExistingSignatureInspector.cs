/*
 * Decides whether a staged copy already carries exactly the Authenticode signatures that a signing
 * plan would produce, and classifies it as valid, unsigned, partial, expired, untrusted, invalid,
 * malformed or of an incompatible family. Inspect records the file identity of both the original
 * and the staged file, runs InspectCore, and reports Malformed if either identity changed during
 * the check. InspectCore probes both files, requires them to match the plan and each other, and
 * combines structural signature detection with the Authenticode inspector's trust results. It then
 * checks each signature against the plan leg at the same index. The status mapping fails closed:
 * unknown trust codes map to Invalid, and any result with a non-negative HResult is given a
 * negative one.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.InteropServices;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Signing;

public sealed record ExistingSignatureInspectionResult(
    ExistingSignatureInspectionStatus Status,
    int HResult);

public sealed class WindowsExistingSignatureInspector : IExistingSignatureInspector
{
    private const int InvalidArgumentHResult = unchecked((int)0x80070057);
    private const int TrustENoSignature = unchecked((int)0x800b0100);
    private const int TrustESubjectFormUnknown = unchecked((int)0x800b0003);
    private const int TrustEBadDigest = unchecked((int)0x80096010);
    private const int TrustETimeStamp = unchecked((int)0x80096005);
    private const int CertEExpired = unchecked((int)0x800b0101);
    private const int CertEValidityPeriodNesting = unchecked((int)0x800b0102);
    private const int CertERevoked = unchecked((int)0x800b010c);
    private const int CertEUntrustedRoot = unchecked((int)0x800b0109);
    private const int CertEChaining = unchecked((int)0x800b010a);
    private const int CertEWrongUsage = unchecked((int)0x800b0110);
    private const int TrustEExplicitDistrust = unchecked((int)0x800b0111);

    /// <summary>
    /// Gives the Authenticode trust status, the secondary signature count and per-index signature
    /// details.
    /// </summary>
    private readonly IAuthenticodeSignatureInspector signatureInspector;
    /// <summary>
    /// Classifies a file into a SignableSubject, and throws SignableSubjectProbeException when it
    /// cannot.
    /// </summary>
    private readonly ISignableSubjectProbe subjectProbe;

    public WindowsExistingSignatureInspector()
        : this(new AuthenticodeSignatureInspector(), new CryptSipSignableSubjectProbe())
    {
    }

    internal WindowsExistingSignatureInspector(
        IAuthenticodeSignatureInspector signatureInspector,
        ISignableSubjectProbe subjectProbe)
    {
        this.signatureInspector = signatureInspector ?? throw new ArgumentNullException(nameof(signatureInspector));
        this.subjectProbe = subjectProbe ?? throw new ArgumentNullException(nameof(subjectProbe));
    }

    public ExistingSignatureInspectionResult Inspect(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagedPath);
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The identities are read before and after inspection. If either file was replaced
            // during the check, the verdict would describe different bytes, so it is discarded as
            // Malformed.
            var originalIntegrity = ReadIdentity(originalPath);
            var stagedIntegrity = ReadIdentity(stagedPath);

            var inspected = InspectCore(originalPath, stagedPath, plan, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var originalAfter = ReadIdentity(originalPath);
            var stagedAfter = ReadIdentity(stagedPath);
            return originalIntegrity == originalAfter && stagedIntegrity == stagedAfter
                ? inspected
                : Failure(ExistingSignatureInspectionStatus.Malformed, TrustESubjectFormUnknown);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SignableSubjectProbeException)
        {
            return Failure(ExistingSignatureInspectionStatus.FamilyIncompatible, InvalidArgumentHResult);
        }
        catch (Exception exception) when (exception is IOException
                                             or InvalidDataException
                                             or System.Security.Cryptography.CryptographicException
                                             or UnauthorizedAccessException
                                             or System.Security.SecurityException
                                             or ArgumentException
                                             or InvalidOperationException
                                             or OverflowException
                                             or System.ComponentModel.Win32Exception)
        {
            return Failure(ExistingSignatureInspectionStatus.Malformed, TrustESubjectFormUnknown);
        }
    }

    private ExistingSignatureInspectionResult InspectCore(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        CancellationToken cancellationToken)
    {
        var original = subjectProbe.Probe(originalPath);
        var staged = subjectProbe.Probe(stagedPath);
        // Both files must match the plan's family, capability and exact extension, and must share
        // a subject GUID, before any signature is examined.
        if (!MatchesPlan(original, plan)
            || !MatchesPlan(staged, plan)
            || original.SubjectGuid != staged.SubjectGuid)
        {
            return Failure(ExistingSignatureInspectionStatus.FamilyIncompatible, InvalidArgumentHResult);
        }

        // Structural detection runs before the trust query, so a PE file with more than one
        // certificate record throws here and ends as Malformed.
        var structurallySigned = HasStructuralSignature(stagedPath, staged, plan.Subject.FormatFamily);
        var count = signatureInspector.GetSignatureCount(stagedPath);
        if (count.TrustStatus != 0)
        {
            // Keep structural detection for missing or malformed containers,
            // while Authenticode remains authoritative for covered PE data.
            if (count.TrustStatus != TrustENoSignature || structurallySigned)
            {
                return Failure(MapTrustFailure(count.TrustStatus), count.TrustStatus);
            }

            return Failure(ExistingSignatureInspectionStatus.None, count.TrustStatus);
        }

        // The primary signature plus the secondaries must equal the number of legs. For example,
        // two legs require exactly one secondary, and any other count is Partial.
        if (checked((int)count.SecondarySignatureCount + 1) != plan.Legs.Count)
        {
            return Failure(ExistingSignatureInspectionStatus.Partial, TrustENoSignature);
        }

        // The bound is inclusive, so index 0 is the primary signature and indices 1 through
        // SecondarySignatureCount are the secondaries.
        for (uint index = 0; index <= count.SecondarySignatureCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var signature = signatureInspector.InspectSignature(stagedPath, index);
            if (signature.TrustStatus != 0)
            {
                return Failure(MapTrustFailure(signature.TrustStatus), signature.TrustStatus);
            }

            // The inspector must report the same index it was asked for, a canonical thumbprint
            // and a non-empty certificate. Otherwise the data is treated as malformed.
            if (signature.VerifiedSignatureIndex != index
                || !IsCanonicalThumbprint(signature.SignerThumbprint)
                || signature.SignerCertificateDer.Length == 0)
            {
                return Failure(ExistingSignatureInspectionStatus.Malformed, TrustESubjectFormUnknown);
            }

            // Signature i is matched to leg i, so the plan's leg order must equal the order of the
            // signatures in the file.
            var leg = plan.Legs[checked((int)index)];
            if (!string.Equals(
                    signature.FileDigestAlgorithmOid,
                    DigestOid(leg.FileDigest),
                    StringComparison.Ordinal)
                || !HasRequiredTimestamp(signature.Timestamp))
            {
                return Failure(ExistingSignatureInspectionStatus.FamilyIncompatible, InvalidArgumentHResult);
            }
        }

        return new ExistingSignatureInspectionResult(ExistingSignatureInspectionStatus.Valid, 0);
    }

    private static bool HasStructuralSignature(
        string stagedPath,
        SignableSubject staged,
        SigningFormatFamily family)
    {
        // A PE file counts as signed only if it has exactly one certificate-table record. Zero
        // records means unsigned, and more than one throws.
        if (family == SigningFormatFamily.PeImage)
        {
            var records = PeImageCertificateTable.Read(stagedPath).Records;
            if (records.Count == 0)
            {
                return false;
            }

            if (records.Count != 1)
            {
                throw new InvalidDataException("A PE existing signature must use the supported single-record representation.");
            }

            // Unsupported or indirect CMS data may be unverifiable, but it is
            // still an ambiguous signature state the tool must not overwrite.
            return true;
        }

        if (family is SigningFormatFamily.PowerShellScript or SigningFormatFamily.WindowsScript)
        {
            return staged.ScriptProfile?.HasSignatureBlock == true;
        }

        // An app package counts as signed when its zip has an AppxSignature.p7x entry. A file that
        // is not a readable zip makes ZipArchive throw, which Inspect maps to Malformed.
        if (family == SigningFormatFamily.AppPackage)
        {
            using var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false);
            return archive.GetEntry("AppxSignature.p7x") is not null;
        }

        // No other family has a structural check, so its result relies only on the Authenticode
        // trust status.
        return false;
    }

    [SuppressMessage(
        "Maintainability",
        "CA1502:Avoid excessive complexity",
        Justification = "The native trust-result classes are distinct safety decisions; splitting them would obscure the exhaustive fail-closed mapping.")]
    private static ExistingSignatureInspectionStatus MapTrustFailure(int hResult)
        => hResult switch
        {
            TrustETimeStamp or CertEExpired or CertEValidityPeriodNesting
                => ExistingSignatureInspectionStatus.Expired,
            TrustESubjectFormUnknown or TrustENoSignature
                => ExistingSignatureInspectionStatus.Malformed,
            TrustEBadDigest or CertERevoked => ExistingSignatureInspectionStatus.Invalid,
            CertEUntrustedRoot or CertEChaining or CertEWrongUsage or TrustEExplicitDistrust
                => ExistingSignatureInspectionStatus.Untrusted,
            _ => ExistingSignatureInspectionStatus.Invalid
        };

    private static bool MatchesPlan(SignableSubject subject, SigningPlan plan)
        => subject.PolicySubject.FormatFamily == plan.Subject.FormatFamily
            && subject.PolicySubject.Capability == plan.Subject.Capability
            && string.Equals(subject.PolicySubject.Extension, plan.Subject.Extension, StringComparison.Ordinal);

    /// <summary>
    /// The timestamp must be RFC 3161 and use the SHA-256 imprint OID, the same string that
    /// DigestOid returns for Sha256. All four validity flags must be true.
    /// </summary>
    private static bool HasRequiredTimestamp(AuthenticodeTimestampInspection timestamp)
        => timestamp.Kind == AuthenticodeTimestampKind.Rfc3161
            && string.Equals(
                timestamp.MessageImprintAlgorithmOid,
                "2.16.840.1.101.3.4.2.1",
                StringComparison.Ordinal)
            && timestamp.CryptographicallyValid
            && timestamp.ChainValid
            && timestamp.TimeValid
            && timestamp.TimestampingEkuValid;

    /// <summary>
    /// The returned string is compared ordinally with the signature's digest OID. Any other enum
    /// value throws InvalidDataException, which Inspect turns into Malformed.
    /// </summary>
    private static string DigestOid(FileDigestAlgorithm digest)
        => digest switch
        {
            FileDigestAlgorithm.Sha1 => "1.3.14.3.2.26",
            FileDigestAlgorithm.Sha256 => "2.16.840.1.101.3.4.2.1",
            _ => throw new InvalidDataException("The planned digest algorithm is unsupported.")
        };

    /// <summary>
    /// A null value fails the length test before All runs. Lowercase hex is rejected, so "ab..."
    /// fails where "AB..." of length 40 passes.
    /// </summary>
    private static bool IsCanonicalThumbprint(string value)
        => value?.Length == 40
            && value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F');

    private static StableFileIdentity ReadIdentity(string path)
    {
        // The file is opened with ReadWrite and Delete sharing, so reading its identity does not
        // block other open handles.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return WindowsFileIdentity.FromHandle(stream.SafeFileHandle);
    }

    /// <summary>
    /// A non-negative code such as 0 is replaced by TrustESubjectFormUnknown, so every failure
    /// carries a negative HResult.
    /// </summary>
    private static ExistingSignatureInspectionResult Failure(
        ExistingSignatureInspectionStatus status,
        int hResult)
        => new(status, hResult < 0 ? hResult : TrustESubjectFormUnknown);
}
