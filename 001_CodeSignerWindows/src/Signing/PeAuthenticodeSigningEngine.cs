/*
 * Signs a staged PE image in managed code. For each leg of the plan it computes the Authenticode
 * image digest, has the CMS signer build a SignedData over the indirect data (signed with the
 * certificate's private key from the Windows store and stamped by an RFC 3161 authority), nests
 * the second leg's CMS in the first, writes the one record into the image's certificate table and
 * finally asks the verifier to confirm every leg. The parts below it are the store key acquirer,
 * the CMS encoder, the HTTP timestamp client and the CMS record inspector that Create joins.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Signing;

public sealed class PeAuthenticodeSigningEngine : IPeAuthenticodeSigningEngine
{
    private const int InvalidArgumentHResult = unchecked((int)0x80070057);
    private const int FailureHResult = unchecked((int)0x80004005);
    private readonly IPeImageDigestProvider digestProvider;
    private readonly IPeAuthenticodeCmsSigner cmsSigner;
    private readonly IProductionSignedFileVerifier verifier;

    internal PeAuthenticodeSigningEngine(
        IPeImageDigestProvider digestProvider,
        IPeAuthenticodeCmsSigner cmsSigner,
        IProductionSignedFileVerifier verifier)
    {
        this.digestProvider = digestProvider ?? throw new ArgumentNullException(nameof(digestProvider));
        this.cmsSigner = cmsSigner ?? throw new ArgumentNullException(nameof(cmsSigner));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
    }

    /// <summary>The engine joined from the production parts.</summary>
    public static IPeAuthenticodeSigningEngine Create() => new PeAuthenticodeSigningEngine(
        new AuthenticodePeImageDigestProvider(),
        new WindowsPeAuthenticodeCmsSigner(
            new X509StorePeCertificatePrivateKeyAcquirer(),
            new PkcsAuthenticodeCmsEncoder(),
            new HttpRfc3161TimestampClient(),
            new AuthenticodeCmsRecordInspector()),
        CreateVerifier());

    /// <summary>The verifier that confirms a signed image leg by leg.</summary>
    public static IProductionSignedFileVerifier CreateVerifier() => new WinVerifyTrustSignatureVerifier();

    public async Task<NativeSigningResult> ExecuteAsync(
        string stagedPath,
        ProductionNativeSigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        nint providerWindowHandle,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        string path;
        try
        {
            path = TransactionalStaging.EnsureActiveOwnedStagedFile(stagedPath, stagingOwnerPid, stagingOwnerStartUtc);
            PeImageCertificateTable.AlignUnsignedImageForAppend(path);
        }
        catch (Exception exception) when (exception is FilePipelineException or IntakeValidationException or InvalidDataException or ArgumentException)
        {
            return NativeSigningResult.Failure(NativeSigningReasonCode.InvalidInput, InvalidArgumentHResult);
        }

        byte[]? signature = null;
        foreach (SignatureLeg leg in plan.Legs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] digest = digestProvider.ComputeDigest(path, leg.FileDigest);
            PeCmsCreationResult created = await cmsSigner
                .CreateAsync(leg, digest, providerWindowHandle, cancellationToken)
                .ConfigureAwait(false);
            if (!created.Result.Succeeded || created.EncodedCms is null)
            {
                return created.Result.Succeeded
                    ? NativeSigningResult.Failure(NativeSigningReasonCode.NativeSigningFailed, FailureHResult)
                    : created.Result;
            }

            // The image digest leaves out the certificate table, so every leg signs the same image
            // and the later legs travel nested in the first signature.
            signature = signature is null ? created.EncodedCms : AuthenticodeAsn1.AddNestedSignature(signature, created.EncodedCms);
        }

        if (signature is not null)
        {
            PeImageCertificateTable.Append(path, signature);
        }

        return await verifier.VerifyAsync(path, plan, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Takes the signing certificate and its private key from the Windows certificate store.</summary>
internal sealed class X509StorePeCertificatePrivateKeyAcquirer : IPeCertificatePrivateKeyAcquirer
{
    private const int NoKeyHResult = unchecked((int)0x8009000D);
    private readonly ISigningCertificateSource source = new X509StoreSigningCertificateSource();

    public PeCertificatePrivateKeyAcquisition Acquire(CertificateReference certificate, nint providerWindowHandle)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using SigningCertificateSelection? selection = source.Select(certificate, CertificateStoreLifetime.DisposeAfterNativeCall);
        if (selection is null)
        {
            return new(NativeSigningResult.Failure(NativeSigningReasonCode.CertificateNotFound, unchecked((int)0x80092004)), null);
        }

        AsymmetricAlgorithm? key;
        try
        {
            key = (AsymmetricAlgorithm?)selection.Certificate.GetRSAPrivateKey() ?? selection.Certificate.GetECDsaPrivateKey();
        }
        catch (CryptographicException exception)
        {
            return new(NativeSigningResult.Failure(NativeSigningReasonCode.CertificateHasNoPrivateKey, exception.HResult < 0 ? exception.HResult : NoKeyHResult), null);
        }

        return key is null
            ? new(NativeSigningResult.Failure(NativeSigningReasonCode.CertificateHasNoPrivateKey, NoKeyHResult), null)
            : new(NativeSigningResult.Success(), new PeCertificatePrivateKeyLease(X509CertificateLoader.LoadCertificate(selection.Certificate.RawData), key));
    }
}

/// <summary>Builds the Authenticode SignedData with the managed CMS classes.</summary>
internal sealed class PkcsAuthenticodeCmsEncoder : IAuthenticodeCmsEncoder
{
    private const string SpcSpOpusInfoOid = "1.3.6.1.4.1.311.2.1.12";
    private const string Rfc3161CounterSignatureOid = "1.3.6.1.4.1.311.3.3.1";

    public PeUnsignedAuthenticodeCms CreateUnsignedCms(PeCertificatePrivateKeyLease privateKey, NativeDigestAlgorithm digest, byte[] indirectData)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        var cms = new SignedCms(new ContentInfo(new Oid(AuthenticodeAsn1.SpcIndirectDataOid), indirectData), detached: false);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, privateKey.Certificate, privateKey.PrivateKey)
        {
            DigestAlgorithm = new Oid(AuthenticodeAsn1.DigestOid(digest)),
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        // An empty SpcSpOpusInfo: no program name and no URL.
        signer.SignedAttributes.Add(new AsnEncodedData(SpcSpOpusInfoOid, [0x30, 0x00]));
        cms.ComputeSignature(signer, silent: true);
        return new PeUnsignedAuthenticodeCms(cms.Encode(), cms.SignerInfos[0].GetSignature());
    }

    public byte[] AddRfc3161Timestamp(byte[] encodedCms, byte[] timestampToken)
    {
        var cms = new SignedCms();
        cms.Decode(encodedCms);
        cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData(Rfc3161CounterSignatureOid, timestampToken));
        return cms.Encode();
    }
}

/// <summary>Asks an RFC 3161 authority over HTTP for a token over the signature value.</summary>
internal sealed class HttpRfc3161TimestampClient : IPeRfc3161TimestampClient
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<PeTimestampResult> GetTimestampAsync(Uri timestampUri, byte[] signatureValue, CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(AuthenticodeAsn1.EncodeRfc3161Request(signatureValue));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
        try
        {
            using HttpResponseMessage response = await Client.PostAsync(timestampUri, content, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return PeTimestampResult.Failure(unchecked((int)0x80190000) | (int)response.StatusCode);
            }

            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            return PeTimestampResult.Success(AuthenticodeAsn1.ExtractRfc3161Token(body));
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException
            || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return PeTimestampResult.Failure(exception.HResult < 0 ? exception.HResult : unchecked((int)0x80004005));
        }
    }
}

/// <summary>Reads an encoded Authenticode CMS back through the strict ASN.1 walk.</summary>
internal sealed class AuthenticodeCmsRecordInspector : IAuthenticodeCmsRecordInspector
{
    public PeAuthenticodeCmsInspection Inspect(byte[] encodedCms) => AuthenticodeAsn1.InspectAuthenticodeCms(encodedCms);
}
