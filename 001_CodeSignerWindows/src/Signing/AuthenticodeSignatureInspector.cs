/*
 * Reads the embedded Authenticode signatures of a file through WinVerifyTrust: how many there are,
 * and for one signature its trust status, file digest algorithm, signer certificate and timestamp.
 * The signer and its counter-signer are taken from the provider data that WinVerifyTrust leaves
 * open; an RFC 3161 token is decoded to read its message imprint algorithm. Outside Windows every
 * answer carries TRUST_E_PROVIDER_UNKNOWN.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Each public method runs WinVerifyTrust itself, and the unsafe readers below read native
/// structures at fixed offsets that follow their 64-bit layouts.
/// </summary>
public sealed class AuthenticodeSignatureInspector : IAuthenticodeSignatureInspector
{
    private const string Rfc3161CounterSignatureOid = "1.3.6.1.4.1.311.3.3.1";
    private const string AuthenticodeCounterSignatureOid = "1.2.840.113549.1.9.6";
    private const string TimestampingEkuOid = "1.3.6.1.5.5.7.3.8";

    public AuthenticodeSignatureCount GetSignatureCount(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // With no signature index the primary signature is checked; the secondary count is kept
        // only on status 0, so a failing file reports no nested signatures.
        int status = WinTrustInterop.Verify(path, null, out uint secondaryCount, out _);
        return new AuthenticodeSignatureCount(status, status == 0 ? secondaryCount : 0);
    }

    public AuthenticodeSignatureInspection InspectSignature(string path, uint signatureIndex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        AuthenticodeSignatureInspection? inspection = null;
        // The callback gets the state handle while the provider data is still readable; if it
        // never runs, inspection stays null.
        int status = WinTrustInterop.Verify(
            path,
            signatureIndex,
            out _,
            out uint verifiedIndex,
            state => inspection = ReadSigner(state, signatureIndex));
        // ReadSigner stamps the requested index, so the index WinVerifyTrust reports replaces it;
        // a failure yields empty digest, thumbprint and certificate with no timestamp.
        return status == 0 && inspection is not null
            ? inspection with { VerifiedSignatureIndex = verifiedIndex }
            : new AuthenticodeSignatureInspection(
                status, verifiedIndex, string.Empty, string.Empty, [], AuthenticodeTimestampInspection.None);
    }

    private static unsafe AuthenticodeSignatureInspection ReadSigner(nint state, uint verifiedIndex)
    {
        nint providerData = WTHelperProvDataFromStateData(state);
        // Signer 0 of the chain, not a counter-signer; missing provider data or signer throws
        // instead of returning partial data.
        byte* signer = (byte*)WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
        if (providerData == 0 || signer is null)
        {
            throw new InvalidDataException("WinVerifyTrust returned no signer.");
        }

        // CRYPT_PROVIDER_SGNR: the chain at 16, the CMSG_SIGNER_INFO at 32, counter-signers at 44/48.
        byte* signerInfo = *(byte**)(signer + 32);
        // The pointer at offset 40 of the signer info is read as the ANSI OID of the file digest
        // algorithm; a null pointer gives an empty string.
        string digestOid = Marshal.PtrToStringAnsi(*(nint*)(signerInfo + 40)) ?? string.Empty;
        using X509Certificate2 certificate = ChainCertificate(signer);
        byte[] der = certificate.RawData;
        return new AuthenticodeSignatureInspection(
            0,
            verifiedIndex,
            digestOid,
            certificate.Thumbprint,
            der,
            ReadTimestamp(signer, signerInfo));
    }

    private static unsafe AuthenticodeTimestampInspection ReadTimestamp(byte* signer, byte* signerInfo)
    {
        // With no counter-signer the result is None, whatever unsigned attributes the signature
        // carries.
        uint counterSignerCount = *(uint*)(signer + 44);
        byte* counterSigner = *(byte**)(signer + 48);
        if (counterSignerCount == 0 || counterSigner is null)
        {
            return AuthenticodeTimestampInspection.None;
        }

        // CMSG_SIGNER_INFO.UnauthAttrs (CRYPT_ATTRIBUTES at 120): count, then the attribute array.
        uint attributeCount = *(uint*)(signerInfo + 120);
        byte* attributes = *(byte**)(signerInfo + 128);
        AuthenticodeTimestampKind kind = AuthenticodeTimestampKind.None;
        string imprintOid = string.Empty;
        DateTimeOffset? timestampTime = null;
        for (uint index = 0; index < attributeCount; index++)
        {
            // Each attribute is 24 bytes: OID pointer at 0, value count at 8, value array at 16; a
            // later match overrides the kind an earlier one set.
            byte* attribute = attributes + (index * 24);
            string? oid = Marshal.PtrToStringAnsi(*(nint*)attribute);
            if (oid == AuthenticodeCounterSignatureOid)
            {
                kind = AuthenticodeTimestampKind.Authenticode;
            }
            else if (oid == Rfc3161CounterSignatureOid && *(uint*)(attribute + 8) > 0)
            {
                // Only the first value blob (length at 0, bytes at 8) is copied; a length above
                // int.MaxValue throws through checked.
                kind = AuthenticodeTimestampKind.Rfc3161;
                byte* value = *(byte**)(attribute + 16);
                byte[] token = new ReadOnlySpan<byte>(*(byte**)(value + 8), checked((int)*(uint*)value)).ToArray();
                // An undecodable token leaves the imprint OID empty and the time falls back to the
                // counter-signer's file time.
                if (Rfc3161TimestampToken.TryDecode(token, out Rfc3161TimestampToken? decoded, out _))
                {
                    imprintOid = decoded.TokenInfo.HashAlgorithmId.Value ?? string.Empty;
                    timestampTime = decoded.TokenInfo.Timestamp;
                }
            }
        }

        using X509Certificate2 authority = ChainCertificate(counterSigner);
        // Chain validity needs this check to pass and also a nonzero pointer at offset 56.
        bool valid = *(uint*)(counterSigner + 40) == 0;
        DateTimeOffset time = timestampTime ?? DateTimeOffset.FromFileTime(*(long*)(counterSigner + 4));
        // Both bounds are inclusive and compared in UTC, so a time equal to NotAfter still counts.
        bool timeValid = time >= authority.NotBefore.ToUniversalTime() && time <= authority.NotAfter.ToUniversalTime();
        bool eku = authority.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .Any(extension => extension.EnhancedKeyUsages.Cast<Oid>().Any(usage => usage.Value == TimestampingEkuOid));
        return new AuthenticodeTimestampInspection(kind, imprintOid, valid, valid && *(nint*)(counterSigner + 56) != 0, timeValid, eku);
    }

    /// <summary>The first certificate of a provider signer's chain (CRYPT_PROVIDER_CERT.pCert).</summary>
    private static unsafe X509Certificate2 ChainCertificate(byte* signer)
    {
        // A zero chain count throws before the chain array at 16 is read.
        if (*(uint*)(signer + 12) == 0)
        {
            throw new InvalidDataException("The signer has no certificate chain.");
        }

        // The encoded bytes of the first chain entry's certificate context (pointer at 8, length
        // at 16) are copied into a new certificate.
        byte* providerCertificate = *(byte**)(signer + 16);
        byte* context = *(byte**)(providerCertificate + 8);
        return X509CertificateLoader.LoadCertificate(
            new ReadOnlySpan<byte>(*(byte**)(context + 8), checked((int)*(uint*)(context + 16))));
    }

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll")]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint providerData, uint signerIndex, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
}
