/*
 * The seams of the signing folder: the native signing leg and its verifiers, the Authenticode
 * signature inspector, the certificate store, the managed PE engine's digest, key, CMS and
 * timestamp parts, the SIP bridge, PowerShell and the SDK signtool process. Each member is the
 * one its callers use; the records are the values that pass through these seams.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// ReadTimestamp picks Authenticode for a PKCS #9 counter-signature attribute, Rfc3161 for a token
/// attribute with a value, and None otherwise or with no counter-signer.
/// </summary>
public enum AuthenticodeTimestampKind { None, Authenticode, Rfc3161 }

/// <summary>The trust status of a file's primary signature and how many nested ones it has.</summary>
public sealed record AuthenticodeSignatureCount(int TrustStatus, uint SecondarySignatureCount);

/// <summary>
/// As AuthenticodeSignatureInspector builds it, ChainValid is never true unless
/// CryptographicallyValid is, and the imprint OID is empty unless an RFC 3161 token decoded.
/// </summary>
public sealed record AuthenticodeTimestampInspection(
    AuthenticodeTimestampKind Kind,
    string MessageImprintAlgorithmOid,
    bool CryptographicallyValid,
    bool ChainValid,
    bool TimeValid,
    bool TimestampingEkuValid)
{
    /// <summary>
    /// One shared instance with every check false and an empty OID, returned when a signature has
    /// no counter-signer.
    /// </summary>
    public static AuthenticodeTimestampInspection None { get; } =
        new(AuthenticodeTimestampKind.None, string.Empty, false, false, false, false);
}

/// <summary>
/// TrustStatus 0 means WinVerifyTrust accepted the signature; failed inspections carry empty
/// strings and an empty certificate array rather than nulls.
/// </summary>
public sealed record AuthenticodeSignatureInspection(
    int TrustStatus,
    uint VerifiedSignatureIndex,
    string FileDigestAlgorithmOid,
    string SignerThumbprint,
    byte[] SignerCertificateDer,
    AuthenticodeTimestampInspection Timestamp);

public interface IAuthenticodeSignatureInspector
{
    AuthenticodeSignatureCount GetSignatureCount(string path);

    AuthenticodeSignatureInspection InspectSignature(string path, uint signatureIndex);
}

public interface ICertificateStoreMembership
{
    bool ContainsExact(CertificateReference reference, byte[] certificateDer);
}

public interface INativeSigningLegExecutor
{
    Task<NativeSigningResult> ExecuteAsync(string path, SignatureLeg leg, CancellationToken cancellationToken);
}

public interface INativeSignedFileVerifier
{
    Task<NativeSigningResult> VerifyAsync(string path, CompatibilitySigningPlan plan, CancellationToken cancellationToken);
}

/// <summary>
/// PeAuthenticodeSigningEngine returns this verifier's answer as its own result after appending the
/// signature.
/// </summary>
public interface IProductionSignedFileVerifier
{
    Task<NativeSigningResult> VerifyAsync(string stagedPath, ProductionNativeSigningPlan plan, CancellationToken cancellationToken);
}

public interface IProductionSigningSubjectClassifier
{
    SigningSubject Classify(string path);
}

public interface IExistingSignatureInspector
{
    ExistingSignatureInspectionResult Inspect(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        CancellationToken cancellationToken);
}

/// <summary>
/// The handle from a successful TryLoad is the one TryGetExport and Free take.
/// </summary>
public interface INativeLibraryLoader
{
    bool TryLoad(string path, out nint handle);

    bool TryGetExport(nint handle, string exportName, out nint address);

    void Free(nint handle);
}

/// <summary>
/// Strings marshal as Unicode except the timestamp algorithm OID, which goes as ANSI; the context
/// returned through signerContext is released with SignerFreeSignerContextDelegate.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
internal delegate int SignerSignEx3Delegate(
    uint flags,
    ref SignerSubjectInfo subjectInfo,
    ref SignerCert signerCert,
    ref SignerSignatureInfo signatureInfo,
    IntPtr providerInfo,
    uint timestampFlags,
    [MarshalAs(UnmanagedType.LPStr)] string timestampAlgorithmOid,
    string timestampUrl,
    IntPtr cryptAttributes,
    IntPtr sipData,
    out IntPtr signerContext,
    IntPtr cryptoPolicy,
    IntPtr signInfo,
    IntPtr reserved);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate int SignerFreeSignerContextDelegate(IntPtr signerContext);

/// <summary>SIGNER_FILE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SignerFileInfo
{
    /// <summary>
    /// Holds this structure's own byte size, as the native signer structures expect.
    /// </summary>
    public uint Size;
    /// <summary>
    /// Raw pointers, not marshalled strings: the caller allocates the Unicode file name and keeps
    /// it alive until the native call returns.
    /// </summary>
    public IntPtr FileName;
    public IntPtr FileHandle;
}

/// <summary>SIGNER_SUBJECT_INFO; the union holds a SIGNER_FILE_INFO pointer.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SignerSubjectInfo
{
    public uint Size;
    /// <summary>
    /// A pointer to the subject index, not the index value itself.
    /// </summary>
    public IntPtr SubjectIndex;
    public uint SubjectChoice;
    public IntPtr SubjectUnion;
}

/// <summary>SIGNER_CERT_STORE_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SignerCertStoreInfo
{
    public uint Size;
    public IntPtr SigningCertificate;
    public uint CertificatePolicy;
    public IntPtr CertificateStore;
}

/// <summary>SIGNER_CERT; the union holds a SIGNER_CERT_STORE_INFO pointer.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SignerCert
{
    public uint Size;
    public uint CertificateChoice;
    public IntPtr CertificateUnion;
    public IntPtr WindowHandle;
}

/// <summary>SIGNER_SIGNATURE_INFO without authenticated attributes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SignerSignatureInfo
{
    public uint Size;
    /// <summary>
    /// A CryptoAPI ALG_ID for the digest, not an OID string.
    /// </summary>
    public uint HashAlgorithmId;
    public uint AttributeChoice;
    public IntPtr AttributeUnion;
    public IntPtr AuthenticatedAttributes;
    public IntPtr UnauthenticatedAttributes;
}

internal interface ISigningCertificateSource
{
    /// <summary>
    /// X509StorePeCertificatePrivateKeyAcquirer maps a null selection to CertificateNotFound and
    /// disposes a non-null one when it returns.
    /// </summary>
    SigningCertificateSelection? Select(CertificateReference reference, CertificateStoreLifetime storeLifetime);
}

internal interface ISigningCertificateStoreFactory
{
    /// <summary>
    /// The caller of Create owns the returned store and disposes it.
    /// </summary>
    ISigningCertificateStore Create(string storeName, StoreLocation storeLocation);
}

internal interface ISigningCertificateStore : IDisposable
{
    X509Certificate2Collection Certificates { get; }

    void Open(OpenFlags openFlags);
}

/// <summary>A signing certificate and its private key, held until the CMS is signed.</summary>
internal sealed class PeCertificatePrivateKeyLease : IDisposable
{
    /// <summary>
    /// The acquirer passes a certificate newly loaded from the selected certificate's raw bytes, so
    /// the lease's certificate does not depend on the disposed selection.
    /// </summary>
    internal PeCertificatePrivateKeyLease(X509Certificate2 certificate, AsymmetricAlgorithm privateKey)
    {
        Certificate = certificate;
        PrivateKey = privateKey;
    }

    internal X509Certificate2 Certificate { get; }

    internal AsymmetricAlgorithm PrivateKey { get; }

    public void Dispose()
    {
        // The key is disposed before the certificate.
        PrivateKey.Dispose();
        Certificate.Dispose();
    }
}

/// <summary>
/// As the acquirer builds it, Lease is null exactly when Result is a failure.
/// </summary>
internal sealed record PeCertificatePrivateKeyAcquisition(NativeSigningResult Result, PeCertificatePrivateKeyLease? Lease);

internal interface IPeCertificatePrivateKeyAcquirer
{
    PeCertificatePrivateKeyAcquisition Acquire(CertificateReference certificate, nint providerWindowHandle);
}

internal interface IAuthenticodeCmsEncoder
{
    /// <summary>
    /// PkcsAuthenticodeCmsEncoder returns the encoded CMS and the first signer's signature value,
    /// which HttpRfc3161TimestampClient turns into its request.
    /// </summary>
    PeUnsignedAuthenticodeCms CreateUnsignedCms(PeCertificatePrivateKeyLease privateKey, NativeDigestAlgorithm digest, byte[] indirectData);

    /// <summary>
    /// Decodes the CMS, adds the token as an unsigned attribute on the first signer and re-encodes,
    /// so the signed attributes and signature value stay unchanged.
    /// </summary>
    byte[] AddRfc3161Timestamp(byte[] encodedCms, byte[] timestampToken);
}

internal interface IPeRfc3161TimestampClient
{
    /// <summary>
    /// HttpRfc3161TimestampClient returns HTTP errors, malformed replies and its own 30-second
    /// timeout as failures, but lets a cancellation the caller requested propagate.
    /// </summary>
    Task<PeTimestampResult> GetTimestampAsync(Uri timestampUri, byte[] signatureValue, CancellationToken cancellationToken);
}

internal interface IAuthenticodeCmsRecordInspector
{
    PeAuthenticodeCmsInspection Inspect(byte[] encodedCms);
}

internal interface IPeAuthenticodeCmsSigner
{
    /// <summary>
    /// The engine stops at the first leg whose result fails or has no EncodedCms, reporting
    /// NativeSigningFailed when the result itself claimed success.
    /// </summary>
    Task<PeCmsCreationResult> CreateAsync(
        SignatureLeg leg,
        ReadOnlyMemory<byte> imageDigest,
        nint providerWindowHandle,
        CancellationToken cancellationToken);
}

internal interface IPeImageDigestProvider
{
    /// <summary>
    /// Called once per leg with that leg's FileDigest algorithm on the same staged path.
    /// </summary>
    byte[] ComputeDigest(string path, NativeDigestAlgorithm algorithm);
}

public interface IWindowsSipSigningBridge
{
    /// <summary>
    /// reportPhase may be null; it takes the cancellation token with each phase.
    /// </summary>
    Task<WindowsSipSigningResult> ExecuteAsync(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        Func<WindowsSipSigningPhase, CancellationToken, ValueTask>? reportPhase,
        CancellationToken cancellationToken);
}

internal interface IWindowsSipSignatureVerifier
{
    WindowsSipVerificationResult VerifyExisting(string originalPath, string stagedPath, SigningPlan plan);
}

internal interface IWindowsSipAtomicFileReplacer
{
    /// <summary>
    /// Takes an expected identity and SHA-256 for both the source and the destination and answers
    /// with a bool.
    /// </summary>
    bool TryReplace(
        string sourcePath,
        WindowsSipFileIdentity expectedSourceIdentity,
        string expectedSourceSha256,
        string destinationPath,
        WindowsSipFileIdentity expectedDestinationIdentity,
        string expectedDestinationSha256);
}

internal interface IWindowsPowerShellEnvironment
{
    bool IsWindows { get; }

    string WindowsDirectory { get; }

    bool FileExists(string path);

    FileAttributes GetAttributes(string path);
}

internal interface ITrustedSdkSignToolProcessRunner
{
    /// <summary>
    /// The timeout travels with each run, separate from the cancellation token.
    /// </summary>
    Task<SdkSignToolProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken);
}

public interface ITrustedSdkSignToolExecutor
{
    /// <summary>
    /// The eligibility is the record TryCreate built from the failed direct result, and a success
    /// names a new staged path rather than the failed one.
    /// </summary>
    Task<SdkSignToolFallbackResult> ExecuteAsync(
        TrustedSdkSignToolCandidate selectedCandidate,
        SdkSignToolFallbackEligibility eligibility,
        string originalPath,
        string failedStagedPath,
        ProductionNativeSigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        CancellationToken cancellationToken);
}

/// <summary>The outcome of the SDK signtool fallback; a success names the fresh stage it made.</summary>
public sealed record SdkSignToolFallbackResult(
    bool Succeeded,
    SdkSignToolFallbackError Error,
    int HResult,
    string? FreshStagedPath)
{
    /// <summary>
    /// A success always reports error None and HResult 0.
    /// </summary>
    public static SdkSignToolFallbackResult Success(string freshStagedPath) =>
        new(true, SdkSignToolFallbackError.None, 0, freshStagedPath);

    /// <summary>
    /// A failure never carries a staged path.
    /// </summary>
    public static SdkSignToolFallbackResult Failure(SdkSignToolFallbackError error, int hResult) =>
        new(false, error, hResult, null);
}

/// <summary>
/// The failed direct-engine result that allows the SDK signtool fallback. Only a native signing
/// failure is eligible: invalid input, a missing certificate or key, a changed original and a
/// cancellation are not retried with another tool.
/// </summary>
public sealed record SdkSignToolFallbackEligibility(NativeSigningResult FailedResult)
{
    /// <summary>
    /// Only a failed result whose reason is NativeSigningFailed or SecondLegFailed qualifies; for
    /// example, a failed result with CertificateNotFound gives false and a null eligibility, and a
    /// succeeded result never qualifies.
    /// </summary>
    public static bool TryCreate(NativeSigningResult result, out SdkSignToolFallbackEligibility? eligibility)
    {
        eligibility = result is { Succeeded: false, ReasonCode: NativeSigningReasonCode.NativeSigningFailed or NativeSigningReasonCode.SecondLegFailed }
            ? new SdkSignToolFallbackEligibility(result)
            : null;
        return eligibility is not null;
    }
}
