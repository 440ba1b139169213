/*
 * Encodes the indirect-data content, the RFC 3161 request and the timestamp attribute with
 * AsnWriter, and reads responses and signatures with AsnReader, throwing InvalidDataException on
 * any shape it does not accept. AddNestedSignature parses a primary CMS, rewrites only its single
 * signer to add an unsigned attribute carrying a second CMS, and copies every other SignedData
 * field unchanged. InspectAuthenticodeCms walks a signature strictly. It resolves the signer
 * certificate among the embedded ones, recurses at most one level into a nested signature, and
 * requires the digest set, the signer and the indirect data to name the same digest OID. The
 * timestamp imprint is always compared against SHA-256 of the signer's signature value.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Holds no mutable state. Every method creates its own AsnReader or AsnWriter, so calls do not
/// depend on one another or on call order.
/// </summary>
internal static class AuthenticodeAsn1
{
    internal const string SignedDataOid = "1.2.840.113549.1.7.2";
    internal const string SpcIndirectDataOid = "1.3.6.1.4.1.311.2.1.4";
    internal const string SpcPeImageDataOid = "1.3.6.1.4.1.311.2.1.15";
    internal const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
    internal const string RsaWithSha1Oid = "1.2.840.113549.1.1.5";
    internal const string RsaWithSha256Oid = "1.2.840.113549.1.1.11";
    internal const string TimestampInfoOid = "1.2.840.113549.1.9.16.1.4";
    internal const string NestedSignatureOid = "1.3.6.1.4.1.311.2.4.1";
    private const string SubjectKeyIdentifierOid = "2.5.29.14";
    /// <summary>
    /// HasSameClassAndValue ignores the constructed bit, so these three constructed [0] tags and
    /// the primitive SubjectKeyIdentifierTag all match the same tag class and number. The separate
    /// names only show which field each read site expects.
    /// </summary>
    private static readonly Asn1Tag ExplicitContentTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag CertificatesTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag SubjectKeyIdentifierTag = new(TagClass.ContextSpecific, 0, isConstructed: false);
    private static readonly Asn1Tag SignedAttributesTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
    private static readonly Asn1Tag UnsignedAttributesTag = new(TagClass.ContextSpecific, 1, isConstructed: true);

    /// <summary>
    /// Any enum value other than the two mapped ones throws, so EncodeIndirectData cannot emit an
    /// algorithm that the inspection path would fail to compare.
    /// </summary>
    internal static string DigestOid(NativeDigestAlgorithm algorithm) => algorithm switch
    {
        NativeDigestAlgorithm.Sha1 => "1.3.14.3.2.26",
        NativeDigestAlgorithm.Sha256 => "2.16.840.1.101.3.4.2.1",
        _ => throw new InvalidDataException("The Authenticode digest algorithm is unsupported."),
    };

    /// <summary>
    /// Writes SEQUENCE { SEQUENCE { PE image type OID, image-data SEQUENCE }, DigestInfo }, which
    /// is the shape ReadIndirectData parses back. The digest bytes are written as given without a
    /// length check, but ReadIndirectData later rejects an empty one.
    /// </summary>
    internal static byte[] EncodeIndirectData(NativeDigestAlgorithm algorithm, ReadOnlySpan<byte> imageDigest)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.PushSequence();
        writer.WriteObjectIdentifier(SpcPeImageDataOid);
        writer.PushSequence();
        // The image-data flags are a zero-length bit string with no unused bits.
        writer.WriteBitString(ReadOnlySpan<byte>.Empty, 0);
        var explicitValue = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
        var namedFile = new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: true);
        var contextZero = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: false);
        // An explicit [0] wraps a [2] element that holds an empty primitive [0] string, so none of
        // these nested nodes carry any data.
        writer.PushSequence(explicitValue);
        writer.PushSequence(namedFile);
        writer.WriteOctetString(ReadOnlySpan<byte>.Empty, contextZero);
        writer.PopSequence(namedFile);
        writer.PopSequence(explicitValue);
        writer.PopSequence();
        writer.PopSequence();
        // DigestInfo: the algorithm identifier, with NULL parameters from
        // WriteAlgorithmIdentifier, followed by the caller's digest.
        writer.PushSequence();
        WriteAlgorithmIdentifier(writer, DigestOid(algorithm));
        writer.WriteOctetString(imageDigest);
        writer.PopSequence();
        writer.PopSequence();
        return writer.Encode();
    }

    /// <summary>
    /// Builds a TimeStampReq with version 1 and a MessageImprint of SHA-256 over the signature
    /// value. It has no policy or nonce, and certReq is TRUE. Hashing the signature value, and not
    /// the image, is what lets ValidateTimestampToken and InspectAuthenticodeCms later recompute
    /// the same hash and compare it with the token's imprint.
    /// </summary>
    internal static byte[] EncodeRfc3161Request(ReadOnlySpan<byte> signatureValue)
    {
        var digest = SHA256.HashData(signatureValue);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.WriteInteger(1);
        writer.PushSequence();
        WriteAlgorithmIdentifier(writer, "2.16.840.1.101.3.4.2.1");
        writer.WriteOctetString(digest);
        writer.PopSequence();
        // certReq set to TRUE asks the authority to include its certificate in the returned token.
        writer.WriteBoolean(true);
        writer.PopSequence();
        return writer.Encode();
    }

    /// <summary>
    /// Reads TimeStampResp { PKIStatusInfo, token }. It accepts only status 0 or 1 and returns the
    /// token as a complete encoded TLV that can go straight into EncodeRfc3161Attribute. For
    /// example, a status of 2 throws even when a token follows. The token's contents are not
    /// examined here.
    /// </summary>
    internal static byte[] ExtractRfc3161Token(ReadOnlyMemory<byte> response)
    {
        var outer = new AsnReader(response, AsnEncodingRules.BER);
        var sequence = outer.ReadSequence();
        var status = sequence.ReadSequence();
        var statusValue = status.ReadInteger();
        // The optional status text and failure bits are skipped without being interpreted. Only
        // the integer status decides acceptance.
        while (status.HasData)
        {
            status.ReadEncodedValue();
        }

        if (statusValue != BigInteger.Zero && statusValue != BigInteger.One)
        {
            throw new InvalidDataException("The RFC 3161 authority rejected the request.");
        }

        // An accepted status with no token still fails, so a non-null result always holds one
        // encoded value.
        if (!sequence.HasData)
        {
            throw new InvalidDataException("The RFC 3161 response contains no timestamp token.");
        }

        var token = sequence.ReadEncodedValue().ToArray();
        // Any element after the token, or any bytes after the response, raise AsnContentException
        // here. This method does not wrap it.
        sequence.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        return token;
    }

    /// <summary>
    /// Wraps the token in Attribute { OID, SET { token } }. The OID is the one
    /// InspectAuthenticodeCms counts as the timestamp attribute. WriteEncodedValue requires the
    /// token to be a single well-formed encoded value.
    /// </summary>
    internal static byte[] EncodeRfc3161Attribute(ReadOnlySpan<byte> timestampToken)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.WriteObjectIdentifier("1.3.6.1.4.1.311.3.3.1");
        writer.PushSetOf();
        writer.WriteEncodedValue(timestampToken);
        writer.PopSetOf();
        writer.PopSequence();
        return writer.Encode();
    }

    /// <summary>
    /// Splits the primary SignedData into opaque encoded fields, requires exactly one SignerInfo,
    /// and rebuilds the ContentInfo in DER with only that signer replaced. The version, digest
    /// algorithms, content and certificate or CRL entries are copied byte for byte. Malformed input
    /// surfaces as AsnContentException, because this path does not translate it as
    /// InspectAuthenticodeCms does.
    /// </summary>
    internal static byte[] AddNestedSignature(ReadOnlyMemory<byte> primaryCms, ReadOnlyMemory<byte> secondaryCms)
    {
        var outer = new AsnReader(primaryCms, AsnEncodingRules.BER);
        var content = outer.ReadSequence();
        RequireOid(content.ReadObjectIdentifier(), SignedDataOid, "CMS content type");
        var explicitContent = content.ReadSequence(ExplicitContentTag);
        var signedData = explicitContent.ReadSequence();
        var version = signedData.ReadEncodedValue().ToArray();
        var digestAlgorithms = signedData.ReadEncodedValue().ToArray();
        var contentInfo = signedData.ReadEncodedValue().ToArray();
        var certificateAndCrlEntries = new List<byte[]>();
        // The [0] certificate and [1] CRL sets sit between the content and the signer set. The
        // loop keeps each one in its original order and encoding.
        while (signedData.HasData && signedData.PeekTag().TagClass == TagClass.ContextSpecific)
        {
            certificateAndCrlEntries.Add(signedData.ReadEncodedValue().ToArray());
        }

        // Sort-order checking is skipped so a BER set is accepted in whatever order it was
        // written.
        var signerInfos = signedData.ReadSetOf(skipSortOrderValidation: true);
        // An empty signer set makes ReadEncodedValue throw. A second signer makes ThrowIfNotEmpty
        // throw, so exactly one signer passes.
        var signerInfo = signerInfos.ReadEncodedValue().ToArray();
        signerInfos.ThrowIfNotEmpty();
        signedData.ThrowIfNotEmpty();
        explicitContent.ThrowIfNotEmpty();
        content.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        var updatedSigner = AddNestedAttributeToSigner(signerInfo, secondaryCms);
        // Only the outer containers are newly encoded, in DER. The copied inner fields keep
        // whatever encoding the primary CMS used.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        writer.PushSequence();
        writer.WriteObjectIdentifier(SignedDataOid);
        writer.PushSequence(ExplicitContentTag);
        writer.PushSequence();
        writer.WriteEncodedValue(version);
        writer.WriteEncodedValue(digestAlgorithms);
        writer.WriteEncodedValue(contentInfo);
        foreach (var entry in certificateAndCrlEntries)
        {
            writer.WriteEncodedValue(entry);
        }

        writer.PushSetOf();
        writer.WriteEncodedValue(updatedSigner);
        writer.PopSetOf();
        writer.PopSequence();
        writer.PopSequence(ExplicitContentTag);
        writer.PopSequence();
        return writer.Encode();
    }

    /// <summary>
    /// Starts the walk at depth 0 and turns AsnContentException into InvalidDataException. Other
    /// exceptions, such as a CryptographicException from loading an embedded certificate, pass
    /// through unchanged.
    /// </summary>
    internal static PeAuthenticodeCmsInspection InspectAuthenticodeCms(ReadOnlyMemory<byte> encodedCms)
    {
        try
        {
            return InspectAuthenticodeCms(encodedCms, nestingDepth: 0);
        }
        catch (AsnContentException exception)
        {
            throw new InvalidDataException("The Authenticode CMS is malformed.", exception);
        }
    }

    /// <summary>
    /// The depth argument lets a nested signature be inspected with the same rules while forbidding
    /// a further nested level. The SignedData version and the signer version are read but not
    /// checked.
    /// </summary>
    private static PeAuthenticodeCmsInspection InspectAuthenticodeCms(ReadOnlyMemory<byte> encodedCms, int nestingDepth)
    {
        // Trimming must come first, because outer.ThrowIfNotEmpty below would otherwise reject the
        // alignment zeros.
        encodedCms = TrimWinCertificatePadding(encodedCms);
        var outer = new AsnReader(encodedCms, AsnEncodingRules.BER);
        var content = outer.ReadSequence();
        RequireOid(content.ReadObjectIdentifier(), SignedDataOid, "CMS content type");
        var explicitContent = content.ReadSequence(ExplicitContentTag);
        var signedData = explicitContent.ReadSequence();
        signedData.ReadInteger();
        // The digest set must hold exactly one algorithm. Its OID is compared with the signer's
        // and the indirect data's OIDs near the end.
        var digest = ReadSingleDigestSet(signedData.ReadSetOf(skipSortOrderValidation: true));
        var indirectContent = signedData.ReadSequence();
        RequireOid(indirectContent.ReadObjectIdentifier(), SpcIndirectDataOid, "Authenticode content type");
        var wrappedContent = indirectContent.ReadSequence(ExplicitContentTag);
        byte[] contentBytes;
        // The indirect data may appear directly as a SEQUENCE inside [0] or wrapped in an OCTET
        // STRING. In both cases contentBytes ends up as the encoded indirect-data structure that
        // ReadIndirectData parses.
        var wrappedTag = wrappedContent.PeekTag();
        if (!wrappedTag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.OctetString, isConstructed: false)))
        {
            contentBytes = wrappedContent.ReadEncodedValue().ToArray();
        }
        else
        {
            contentBytes = wrappedContent.ReadOctetString();
        }

        wrappedContent.ThrowIfNotEmpty();
        indirectContent.ThrowIfNotEmpty();
        // The two lists stay in step: certificateThumbprints is returned to the caller, and
        // certificates, with issuer, serial and key identifier, is used only to resolve the
        // signer.
        var certificateThumbprints = new List<string>();
        var certificates = new List<CmsCertificateIdentity>();
        while (signedData.HasData && signedData.PeekTag().TagClass == TagClass.ContextSpecific)
        {
            var tag = signedData.PeekTag();

            if (tag.HasSameClassAndValue(CertificatesTag))
            {
                var encodedCertificates = signedData.ReadSetOf(skipSortOrderValidation: true, expectedTag: CertificatesTag);
                while (encodedCertificates.HasData)
                {
                    var encoded = encodedCertificates.ReadEncodedValue().ToArray();
                    // The thumbprint is SHA-1 over the exact encoded certificate bytes, rendered
                    // as 40 uppercase hex characters.
                    var thumbprint = Convert.ToHexString(SHA1.HashData(encoded));
                    certificateThumbprints.Add(thumbprint);
                    certificates.Add(ReadCertificateIdentity(encoded, thumbprint));
                }

                continue;
            }

            // Other context-specific elements, such as a [1] CRL set, are skipped unread.
            signedData.ReadEncodedValue();
        }

        // Exactly one signer is allowed, and nothing may follow it at any enclosing level.
        var signerInfos = signedData.ReadSetOf(skipSortOrderValidation: true);
        var signerInfo = signerInfos.ReadSequence();
        signerInfos.ThrowIfNotEmpty();
        signedData.ThrowIfNotEmpty();
        explicitContent.ThrowIfNotEmpty();
        content.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        signerInfo.ReadInteger();
        // This consumes the signer identifier and fails unless exactly one embedded certificate
        // matches it.
        var signerCertificateThumbprint = ReadSignerCertificateThumbprint(signerInfo, certificates);
        var signerDigest = ReadAlgorithmIdentifier(signerInfo.ReadSequence());
        // Without signed attributes the signature input falls back to the content bytes. When [0]
        // signed attributes are present, the input becomes their encoding with the tag restored to
        // SET.
        var signatureInput = contentBytes;
        if (signerInfo.HasData)
        {
            var signedAttrsTag = signerInfo.PeekTag();
            if (signedAttrsTag.HasSameClassAndValue(SignedAttributesTag))
            {
                var signedAttributes = signerInfo.ReadEncodedValue();
                signatureInput = signedAttributes.ToArray();
                // Signatures over signed attributes cover the SET OF encoding, not the implicit
                // [0] one. Changing the single tag byte (0xA0 to 0x31) is enough because the
                // length bytes stay the same, for example A0 82 01 2C ... becomes 31 82 01 2C ....
                // ToArray made a copy, so the input buffer is not altered.
                signatureInput[0] = 0x31;
            }
        }

        // Only the OID decides acceptance, and any parameters are skipped.
        var signerSignatureAlgorithmOid = ReadAlgorithmIdentifier(signerInfo.ReadSequence());

        if (signerSignatureAlgorithmOid is not RsaEncryptionOid and not RsaWithSha1Oid and not RsaWithSha256Oid)
        {
            throw new InvalidDataException("The Authenticode signer does not use a supported RSA signature algorithm.");
        }

        var signatureValue = signerInfo.ReadOctetString();
        if (signatureValue.Length == 0)
        {
            throw new InvalidDataException("The Authenticode signer has no signature value.");
        }

        // The count can only end at 0 or 1, because a second timestamp attribute throws inside the
        // loop.
        var timestampCount = 0;
        byte[]? timestampToken = null;
        PeAuthenticodeCmsInspection? nested = null;
        if (signerInfo.HasData)
        {
            var unsignedTag = signerInfo.PeekTag();

            if (unsignedTag.HasSameClassAndValue(UnsignedAttributesTag))
            {
                var attributes = signerInfo.ReadSetOf(skipSortOrderValidation: true, expectedTag: UnsignedAttributesTag);
                while (attributes.HasData)
                {
                    var attribute = attributes.ReadSequence();
                    var oid = attribute.ReadObjectIdentifier();
                    // The values SET is read before the OID is checked, so every attribute, even
                    // one with an unknown OID, must carry a SET of values.
                    var values = attribute.ReadSetOf(skipSortOrderValidation: true);
                    if (string.Equals(oid, "1.2.840.113549.1.9.6", StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("A legacy Authenticode countersignature is not permitted.");
                    }

                    if (string.Equals(oid, "1.3.6.1.4.1.311.3.3.1", StringComparison.Ordinal))
                    {
                        timestampCount++;
                        // Both a second timestamp attribute and one with an empty value set are
                        // rejected. ThrowIfNotEmpty below also rejects more than one value.
                        if (timestampCount != 1 || !values.HasData)
                        {
                            throw new InvalidDataException("The RFC 3161 timestamp attribute count is invalid.");
                        }

                        timestampToken = values.ReadEncodedValue().ToArray();
                        values.ThrowIfNotEmpty();
                    }
                    else if (string.Equals(oid, NestedSignatureOid, StringComparison.Ordinal))
                    {
                        // Nesting is allowed only at depth 0, only once and only with a value. A
                        // signature found inside a nested one therefore throws, which bounds the
                        // recursion to one level.
                        if (nestingDepth != 0 || nested is not null || !values.HasData)
                        {
                            throw new InvalidDataException("The nested Authenticode signature count is invalid.");
                        }

                        var nestedBytes = values.ReadEncodedValue().ToArray();
                        values.ThrowIfNotEmpty();
                        try
                        {
                            nested = InspectAuthenticodeCms(nestedBytes, nestingDepth + 1);
                        }
                        catch (AsnContentException exception)
                        {
                            // Nested failures get their own message. Failures in the outer
                            // signature are translated by the public overload.
                            throw new InvalidDataException("The nested Authenticode signature is malformed.", exception);
                        }
                    }

                    // Values of attributes with other OIDs are skipped. For the two handled OIDs
                    // the set has already been emptied.
                    while (values.HasData) { values.ReadEncodedValue(); }
                    attribute.ThrowIfNotEmpty();
                }
            }
        }

        // Anything after the signature other than a [1] attribute set, or after that set, fails
        // here.
        signerInfo.ThrowIfNotEmpty();
        var indirect = ReadIndirectData(contentBytes);
        // All three OIDs must be identical strings. For example, a SHA-256 digest set with SHA-1
        // in the indirect data throws. Parameters were discarded when each OID was read, so only
        // the OIDs take part.
        if (!string.Equals(digest, signerDigest, StringComparison.Ordinal) ||
            !string.Equals(signerDigest, indirect.DigestAlgorithmOid, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Authenticode digest identifiers disagree.");
        }

        string? timestampDigestOid = null;
        var timestampImprintValid = false;
        // A timestamp mismatch is only reported in the result and does not throw. The recorded OID
        // is not checked against the imprint's length or hash. FixedTimeEquals returns false when
        // the lengths differ, so a 20-byte imprint yields false rather than an error.
        if (timestampToken is not null)
        {
            var timestamp = ReadTimestampToken(timestampToken);
            timestampDigestOid = timestamp.DigestAlgorithmOid;
            timestampImprintValid = CryptographicOperations.FixedTimeEquals(
                timestamp.MessageImprint,
                SHA256.HashData(signatureValue));
        }

        // NestedSignatures holds either no entries or the single nested inspection.
        return new PeAuthenticodeCmsInspection(
            signerDigest,
            indirect.MessageImprint,
            signatureValue,
            timestampCount,
            timestampDigestOid,
            timestampImprintValid,
            signerCertificateThumbprint)
        {
            CertificateThumbprints = certificateThumbprints.AsReadOnly(),
            SignatureInput = signatureInput,
            NestedSignatures = nested is null ? [] : [nested],
        };
    }

    /// <summary>
    /// GetSerialNumber returns the serial in little-endian byte order, and reading it as unsigned
    /// keeps a set high bit from turning negative. For example, the single byte 0x80 gives 128, not
    /// -128. The issuer is kept as raw DER so the signer lookup can compare it byte for byte.
    /// </summary>
    private static CmsCertificateIdentity ReadCertificateIdentity(byte[] encodedCertificate, string thumbprint)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(encodedCertificate);
        var serialNumber = certificate.GetSerialNumber();
        return new(
            thumbprint,
            certificate.IssuerName.RawData,
            new BigInteger(serialNumber, isUnsigned: true, isBigEndian: false),
            ReadSubjectKeyIdentifier(certificate));
    }

    /// <summary>
    /// Returns null when the certificate has no subject key identifier extension, in which case the
    /// certificate can never match a key-identifier signer. A second such extension throws.
    /// </summary>
    private static byte[]? ReadSubjectKeyIdentifier(X509Certificate2 certificate)
    {
        X509Extension? extension = null;
        var found = 0;
        foreach (X509Extension candidate in certificate.Extensions)
        {
            if (!string.Equals(candidate.Oid?.Value, SubjectKeyIdentifierOid, StringComparison.Ordinal))
            {
                continue;
            }

            if (++found > 1)
            {
                throw new InvalidDataException(
                    "The Authenticode certificate has duplicate subject key identifiers.");
            }

            extension = candidate;
        }

        if (extension is null)
        {
            return null;
        }

        // The extension value is itself an OCTET STRING holding the key identifier, so one read
        // unwraps it. Extra bytes after it throw.
        var reader = new AsnReader(extension.RawData, AsnEncodingRules.BER);
        var value = reader.ReadOctetString();
        reader.ThrowIfNotEmpty();
        return value;
    }

    /// <summary>
    /// Handles both signer identifier forms: issuer and serial number as a SEQUENCE, or a primitive
    /// [0] subject key identifier. Either form must match exactly one collected certificate. The
    /// same certificate embedded twice yields two candidates and throws.
    /// </summary>
    private static string ReadSignerCertificateThumbprint(
        AsnReader signer,
        IReadOnlyList<CmsCertificateIdentity> certificates)
    {
        var tag = signer.PeekTag();
        List<CmsCertificateIdentity> candidates;
        if (tag.HasSameClassAndValue(Asn1Tag.Sequence))
        {
            var sid = signer.ReadSequence();
            var issuer = sid.ReadEncodedValue().ToArray();
            var serialNumber = sid.ReadInteger();
            sid.ThrowIfNotEmpty();
            // Embedded serials were read as unsigned, so a negative serial could never match. It
            // is rejected outright instead.
            if (serialNumber.Sign < 0)
            {
                throw new InvalidDataException("The Authenticode signer serial number is invalid.");
            }

            // The issuer match is byte-exact on the encoded name, so an equivalent name encoded
            // differently does not match.
            candidates = certificates.Where(certificate => certificate.SerialNumber == serialNumber &&
                    certificate.Issuer.AsSpan().SequenceEqual(issuer))
                .ToList();
        }
        else if (tag.HasSameClassAndValue(SubjectKeyIdentifierTag))
        {
            var subjectKeyIdentifier = signer.ReadOctetString(SubjectKeyIdentifierTag);
            if (subjectKeyIdentifier.Length == 0)
            {
                throw new InvalidDataException("The Authenticode signer subject key identifier is empty.");
            }

            candidates = certificates.Where(certificate =>
                    certificate.SubjectKeyIdentifier is not null &&
                    CryptographicOperations.FixedTimeEquals(certificate.SubjectKeyIdentifier, subjectKeyIdentifier))
                .ToList();
        }
        else
        {
            throw new InvalidDataException("The Authenticode signer identifier is unsupported.");
        }

        if (candidates.Count != 1)
        {
            throw new InvalidDataException("The Authenticode signer identifier does not resolve uniquely.");
        }

        return candidates[0].Thumbprint;
    }

    /// <summary>
    /// Accepts up to 7 trailing zero bytes after the first encoded value, and only when the whole
    /// buffer length is a multiple of 8. For example, a 1501-byte CMS followed by 3 zeros gives
    /// 1504 and is trimmed, while the same CMS with 2 zeros, 1503 bytes, throws.
    /// </summary>
    private static ReadOnlyMemory<byte> TrimWinCertificatePadding(ReadOnlyMemory<byte> encodedCms)
    {
        // This reads only the first encoded value to learn its length in consumed. A malformed
        // value throws AsnContentException, which the public overload translates.
        AsnDecoder.ReadEncodedValue(
            encodedCms.Span,
            AsnEncodingRules.BER,
            out _,
            out _,
            out var consumed);
        var trailing = encodedCms.Span[consumed..];
        if (trailing.IsEmpty)
        {
            return encodedCms;
        }

        if (trailing.Length > 7 || (encodedCms.Length & 7) != 0 || trailing.IndexOfAnyExcept((byte)0) >= 0)
        {
            throw new InvalidDataException("The Authenticode CMS has invalid trailing data.");
        }

        return encodedCms[..consumed];
    }

    /// <summary>
    /// Copies the signer's leading fields as opaque bytes (version, identifier, digest algorithm,
    /// optional [0] signed attributes, signature algorithm, signature) and rebuilds the [1] set
    /// with the old attributes plus a new nested-signature attribute. The signed portion is copied
    /// unchanged.
    /// </summary>
    private static byte[] AddNestedAttributeToSigner(
        ReadOnlyMemory<byte> encodedSigner,
        ReadOnlyMemory<byte> secondaryCms)
    {
        var outer = new AsnReader(encodedSigner, AsnEncodingRules.BER);
        var sequence = outer.ReadSequence();
        var requiredFields = new List<byte[]>
        {
            sequence.ReadEncodedValue().ToArray(),
            sequence.ReadEncodedValue().ToArray(),
            sequence.ReadEncodedValue().ToArray(),
        };
        // A non-[0] element here is left for the next read, which then takes it as the signature
        // algorithm.
        if (sequence.HasData)
        {
            var optionalTag = sequence.PeekTag();
            if (optionalTag.HasSameClassAndValue(SignedAttributesTag))
            {
                requiredFields.Add(sequence.ReadEncodedValue().ToArray());
            }
        }

        requiredFields.Add(sequence.ReadEncodedValue().ToArray());
        requiredFields.Add(sequence.ReadEncodedValue().ToArray());
        var unsignedAttributes = new List<byte[]>();
        if (sequence.HasData)
        {
            var optionalTag = sequence.PeekTag();
            if (optionalTag.HasSameClassAndValue(UnsignedAttributesTag))
            {
                var values = sequence.ReadSetOf(true, UnsignedAttributesTag);
                while (values.HasData)
                {
                    var encodedValue = values.ReadEncodedValue().ToArray();
                    var value = new AsnReader(encodedValue, AsnEncodingRules.BER);
                    // Only the OID of each existing attribute is examined. The attribute itself is
                    // kept as its raw encoding.
                    var oid = value.ReadSequence().ReadObjectIdentifier();
                    if (string.Equals(oid, NestedSignatureOid, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("The primary signer already contains a nested signature.");
                    }

                    unsignedAttributes.Add(encodedValue);
                }
            }
        }

        // Any element other than a [1] set after the signature throws.
        sequence.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        var nestedAttribute = new AsnWriter(AsnEncodingRules.DER);
        nestedAttribute.PushSequence();
        nestedAttribute.WriteObjectIdentifier(NestedSignatureOid);
        nestedAttribute.PushSetOf();
        // The second CMS must be a single encoded value, because WriteEncodedValue rejects
        // anything else.
        nestedAttribute.WriteEncodedValue(secondaryCms.Span);
        nestedAttribute.PopSetOf();
        nestedAttribute.PopSequence();
        unsignedAttributes.Add(nestedAttribute.Encode());
        var updated = new AsnWriter(AsnEncodingRules.DER);
        updated.PushSequence();
        foreach (var requiredField in requiredFields)
        {
            updated.WriteEncodedValue(requiredField);
        }

        // Under DER, PopSetOf orders the elements by their encodings. The new attribute's position
        // in the set therefore follows from its bytes, not from being added last.
        updated.PushSetOf(UnsignedAttributesTag);
        foreach (var unsignedAttribute in unsignedAttributes)
        {
            updated.WriteEncodedValue(unsignedAttribute);
        }

        updated.PopSetOf(UnsignedAttributesTag);
        updated.PopSequence();
        return updated.Encode();
    }

    /// <summary>
    /// Requires the imprint's algorithm OID to be the same SHA-256 OID that EncodeRfc3161Request
    /// writes, and the imprint to equal SHA-256 of the signature value. Unlike the inspection path,
    /// which only records this comparison, a mismatch here throws.
    /// </summary>
    internal static void ValidateTimestampToken(
        ReadOnlyMemory<byte> timestampToken,
        ReadOnlySpan<byte> signatureValue)
    {
        var timestamp = ReadTimestampToken(timestampToken);
        if (!string.Equals(timestamp.DigestAlgorithmOid, "2.16.840.1.101.3.4.2.1", StringComparison.Ordinal) ||
            !CryptographicOperations.FixedTimeEquals(timestamp.MessageImprint, SHA256.HashData(signatureValue)))
        {
            throw new InvalidDataException("The RFC 3161 message imprint is not SHA-256 bound to the signature.");
        }
    }

    /// <summary>
    /// Parses SEQUENCE { SEQUENCE { type, image data }, DigestInfo } and returns the digest OID and
    /// the digest bytes. The image data may sit inside an explicit [0] or appear directly as a
    /// SEQUENCE, which is the form EncodeIndirectData writes.
    /// </summary>
    private static (string DigestAlgorithmOid, byte[] MessageImprint) ReadIndirectData(ReadOnlyMemory<byte> encoded)
    {
        var outer = new AsnReader(encoded, AsnEncodingRules.BER);
        var sequence = outer.ReadSequence();
        var data = sequence.ReadSequence();
        RequireOid(data.ReadObjectIdentifier(), SpcPeImageDataOid, "PE image data type");
        AsnReader pe;
        var tag = data.PeekTag();
        if (tag.HasSameClassAndValue(ExplicitContentTag))
        {
            var explicitContent = data.ReadSequence(ExplicitContentTag);
            pe = explicitContent.ReadSequence();
            explicitContent.ThrowIfNotEmpty();
        }
        else
        {
            pe = data.ReadSequence();
        }

        // The flags bit string must come first. Any fields after it are skipped unread.
        pe.ReadBitString(out _);
        while (pe.HasData) { pe.ReadEncodedValue(); }
        data.ThrowIfNotEmpty();
        var digest = sequence.ReadSequence();
        var digestAlgorithm = ReadAlgorithmIdentifier(digest.ReadSequence());
        var messageImprint = digest.ReadOctetString();
        // An empty digest is rejected, so a returned imprint always has at least one byte.
        if (messageImprint.Length == 0)
        {
            throw new InvalidDataException("The PE image digest is empty.");
        }

        digest.ThrowIfNotEmpty();
        sequence.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        return (digestAlgorithm, messageImprint);
    }

    /// <summary>
    /// Reads a token only as far as its TSTInfo and returns the imprint's algorithm OID and digest.
    /// The SignedData version and digest set are skipped, and the fields after the encapsulated
    /// content are not read.
    /// </summary>
    private static (string DigestAlgorithmOid, byte[] MessageImprint) ReadTimestampToken(ReadOnlyMemory<byte> encodedToken)
    {
        var outer = new AsnReader(encodedToken, AsnEncodingRules.BER);
        var token = outer.ReadSequence();
        RequireOid(token.ReadObjectIdentifier(), SignedDataOid, "timestamp CMS content type");
        var signedData = token.ReadSequence(ExplicitContentTag).ReadSequence();
        signedData.ReadInteger();
        signedData.ReadSetOf(skipSortOrderValidation: true);
        var encapsulated = signedData.ReadSequence();
        RequireOid(encapsulated.ReadObjectIdentifier(), TimestampInfoOid, "timestamp content type");
        var explicitInfo = encapsulated.ReadSequence(ExplicitContentTag);
        // TSTInfo sits as DER inside an OCTET STRING, so it is parsed again with a fresh reader
        // below.
        var tstInfoDer = explicitInfo.ReadOctetString();
        explicitInfo.ThrowIfNotEmpty();
        encapsulated.ThrowIfNotEmpty();
        var tstInfo = new AsnReader(tstInfoDer, AsnEncodingRules.BER);
        var info = tstInfo.ReadSequence();
        info.ReadInteger();
        // The policy OID is read for shape only, and its value is discarded.
        info.ReadObjectIdentifier();
        var imprint = info.ReadSequence();
        var oid = ReadAlgorithmIdentifier(imprint.ReadSequence());
        var digest = imprint.ReadOctetString();
        imprint.ThrowIfNotEmpty();
        // The serial number and generation time must parse, but their values are discarded. Any
        // optional fields after them are skipped.
        info.ReadInteger();
        info.ReadGeneralizedTime();
        while (info.HasData)
        {
            info.ReadEncodedValue();
        }

        tstInfo.ThrowIfNotEmpty();
        return (oid, digest);
    }

    /// <summary>
    /// An empty set makes ReadSequence throw, and a second algorithm makes ThrowIfNotEmpty throw,
    /// so exactly one is accepted.
    /// </summary>
    private static string ReadSingleDigestSet(AsnReader digestAlgorithms)
    {
        var digest = ReadAlgorithmIdentifier(digestAlgorithms.ReadSequence());
        digestAlgorithms.ThrowIfNotEmpty();
        return digest;
    }

    /// <summary>
    /// Parameters of any kind are skipped, so an identifier with NULL parameters and one without
    /// any give the same OID string.
    /// </summary>
    private static string ReadAlgorithmIdentifier(AsnReader algorithm)
    {
        var oid = algorithm.ReadObjectIdentifier();
        while (algorithm.HasData) { algorithm.ReadEncodedValue(); }
        return oid;
    }

    /// <summary>
    /// Always writes explicit NULL parameters after the OID.
    /// </summary>
    private static void WriteAlgorithmIdentifier(AsnWriter writer, string oid)
    {
        writer.PushSequence();
        writer.WriteObjectIdentifier(oid);
        writer.WriteNull();
        writer.PopSequence();
    }

    /// <summary>
    /// Compares dotted OID text ordinally. The field name only shapes the exception message.
    /// </summary>
    private static void RequireOid(string actual, string expected, string field)
    {
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The {field} is unsupported.");
        }
    }

    /// <summary>
    /// Issuer holds the raw DER name, SerialNumber is non-negative because it was read as unsigned,
    /// and SubjectKeyIdentifier is null when the extension is absent.
    /// </summary>
    private sealed record CmsCertificateIdentity(
        string Thumbprint,
        byte[] Issuer,
        BigInteger SerialNumber,
        byte[]? SubjectKeyIdentifier);
}
