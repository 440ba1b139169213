/*
 * Turns signing inputs into immutable, validated plans, and reports every rejection as a failed
 * PolicyResult with a code, a path and a message. SigningSubject sorts a file into a format family
 * by its extension or its PE headers, and derives whether the file can carry two signatures. The
 * public SigningPlan factories take that subject and pass it to TryCreate. TryCreate
 * works out the effective mode, checks the certificates, builds one TimestampPolicy and the legs,
 * and then hands off to TryCreateParsed. TryCreateParsed runs ValidateLegs before it freezes the
 * plan. A dual request for a subject that can't hold two signatures is downgraded to a single
 * signature rather than rejected.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;

namespace CodeSigner.Core.Signing;

/// <summary>The timestamp protocol accepted by the product policy.</summary>
public sealed class TimestampPolicy
{
    /// <summary>
    /// Used only when TryCreate receives null. An empty string is not replaced by this default,
    /// because `??` only catches null.
    /// </summary>
    public const string DefaultUri = "http://time.certum.pl";

    /// <summary>
    /// The protocol and the digest are fixed for every instance, so the URI is the only thing that
    /// can differ between policies.
    /// </summary>
    private TimestampPolicy(Uri uri)
    {
        Protocol = TimestampProtocol.Rfc3161;
        TimestampDigest = TimestampDigestAlgorithm.Sha256;
        Uri = uri;
    }

    public TimestampProtocol Protocol { get; }

    public TimestampDigestAlgorithm TimestampDigest { get; }

    public Uri Uri { get; }

    public static PolicyResult<TimestampPolicy> TryCreate(string? uri = null)
    {
        if (!Uri.TryCreate(uri ?? DefaultUri, UriKind.Absolute, out Uri? parsed) ||
            parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps ||
            !String.IsNullOrEmpty(parsed.UserInfo))
        {
            return PolicyResult<TimestampPolicy>.Failure(
                PolicyErrorCode.InvalidUri,
                "timestamp.uri",
                "The timestamp URI must be an absolute HTTP or HTTPS URI without credentials.");
        }

        return PolicyResult<TimestampPolicy>.Success(new TimestampPolicy(parsed));
    }
}

/// <summary>Immutable decision for what to do with a signature already present on a file.</summary>
public sealed class ExistingSignaturePolicy
{
    /// <summary>
    /// These are set only in the private constructor, and CreateFixed is the only factory. So in
    /// every instance Valid maps to Skip and all other statuses map to Fail.
    /// </summary>
    private readonly ExistingSignatureDisposition valid;
    private readonly ExistingSignatureDisposition invalid;
    private readonly ExistingSignatureDisposition untrusted;
    private readonly ExistingSignatureDisposition expired;
    private readonly ExistingSignatureDisposition partial;
    private readonly ExistingSignatureDisposition malformed;

    private ExistingSignaturePolicy()
    {
        valid = ExistingSignatureDisposition.Skip;
        invalid = ExistingSignatureDisposition.Fail;
        untrusted = ExistingSignatureDisposition.Fail;
        expired = ExistingSignatureDisposition.Fail;
        partial = ExistingSignatureDisposition.Fail;
        malformed = ExistingSignatureDisposition.Fail;
    }

    public ExistingSignatureDisposition Valid => valid;

    public ExistingSignatureDisposition Invalid => invalid;

    public ExistingSignatureDisposition Untrusted => untrusted;

    public ExistingSignatureDisposition Expired => expired;

    public ExistingSignatureDisposition Partial => partial;

    public ExistingSignatureDisposition Malformed => malformed;

    /// <summary>
    /// A status outside the six handled values, such as an integer cast to the enum, throws instead
    /// of falling back to a default disposition.
    /// </summary>
    public ExistingSignatureDisposition For(ExistingSignatureStatus status)
    {
        ExistingSignatureDisposition result;

        if (status == ExistingSignatureStatus.Valid)
        {
            result = Valid;
        }
        else if (status == ExistingSignatureStatus.Invalid)
        {
            result = Invalid;
        }
        else if (status == ExistingSignatureStatus.Untrusted)
        {
            result = Untrusted;
        }
        else if (status == ExistingSignatureStatus.Expired)
        {
            result = Expired;
        }
        else if (status == ExistingSignatureStatus.Partial)
        {
            result = Partial;
        }
        else if (status == ExistingSignatureStatus.Malformed)
        {
            result = Malformed;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown signature status.");
        }

        return result;
    }

    /// <summary>
    /// TryCreate attaches the result to every plan it builds.
    /// </summary>
    internal static ExistingSignaturePolicy CreateFixed()
    {
        return new ExistingSignaturePolicy();
    }
}

/// <summary>The supported logical subject being signed.</summary>
public sealed class SigningSubject
{
    /// <summary>
    /// These are byte offsets used by IsPeImage. The directory offsets count from the start of the
    /// optional header. Entry 4 of the data directories is the one checked, and each entry is 8
    /// bytes.
    /// </summary>
    private const int DosHeaderPeOffset = 0x3C;
    private const int PeSignatureSize = 4;
    private const int CoffHeaderSize = 20;
    private const int OptionalHeaderMagicSize = 2;
    private const int Pe32NumberOfDirectoriesOffset = 92;
    private const int Pe32DirectoriesOffset = 96;
    private const int Pe32PlusNumberOfDirectoriesOffset = 108;
    private const int Pe32PlusDirectoriesOffset = 112;
    private const int AttributeCertificateDirectoryIndex = 4;
    private const int DataDirectorySize = 8;

    private SigningSubject(
        SigningFormatFamily formatFamily,
        string extension,
        SigningCapability capability)
    {
        FormatFamily = formatFamily;
        Extension = extension;
        Capability = capability;
    }

    public SigningFormatFamily FormatFamily { get; }

    public string Extension { get; }

    public SigningCapability Capability { get; }

    /// <summary>
    /// The extension alone decides the result. An empty extension is rejected, and so is any
    /// extension missing from FormatForKnownExtension.
    /// </summary>
    public static PolicyResult<SigningSubject> TryCreateForExtension(string extension)
    {
        if (!TryNormalizeExtension(extension, false, out string normalized))
        {
            return UnsupportedExtension();
        }

        SigningFormatFamily? formatFamily = FormatForKnownExtension(normalized);
        if (formatFamily is null)
        {
            return UnsupportedExtension();
        }

        return PolicyResult<SigningSubject>.Success(Create(formatFamily.Value, normalized));
    }

    /// <summary>
    /// A recognised PE header wins over the extension, so ".bin" or "" with PE content yields
    /// PeImage and keeps that extension. Without a recognised header, only a PE extension succeeds:
    /// ".exe" still yields PeImage, while ".msi" or "" fails.
    /// </summary>
    public static PolicyResult<SigningSubject> TryClassify(string extension, ReadOnlySpan<byte> contentPrefix)
    {
        if (!TryNormalizeExtension(extension, true, out string normalized))
        {
            return UnsupportedExtension();
        }

        if (IsPeImage(contentPrefix))
        {
            return PolicyResult<SigningSubject>.Success(Create(SigningFormatFamily.PeImage, normalized));
        }

        SigningFormatFamily? formatFamily = FormatForKnownExtension(normalized);
        if (formatFamily is not SigningFormatFamily.PeImage)
        {
            return UnsupportedExtension();
        }

        return PolicyResult<SigningSubject>.Success(Create(formatFamily.Value, normalized));
    }

    /// <summary>
    /// Rebuilds a subject from stored values. A PeImage subject may have any normalised extension,
    /// including an empty one. Any other family needs an extension that maps to exactly that
    /// family.
    /// </summary>
    internal static PolicyResult<SigningSubject> TryCreateParsed(
        SigningFormatFamily formatFamily,
        string extension,
        SigningCapability capability)
    {
        if (!Enum.IsDefined(formatFamily) ||
            !Enum.IsDefined(capability) ||
            !TryNormalizeExtension(extension, formatFamily == SigningFormatFamily.PeImage, out string normalized))
        {
            return UnsupportedExtension("$.subject.extension");
        }

        if (formatFamily != SigningFormatFamily.PeImage &&
            FormatForKnownExtension(normalized) != formatFamily)
        {
            return UnsupportedExtension("$.subject.extension");
        }

        // The declared capability must match the derived one. For example, WindowsInstaller
        // declared as PeImageDualCapable fails as UnsafePolicy.
        SigningCapability expected = CapabilityFor(formatFamily);
        if (capability != expected)
        {
            return PolicyResult<SigningSubject>.Failure(
                PolicyErrorCode.UnsafePolicy,
                "$.subject.capability",
                "The declared capability does not match the subject format family.");
        }

        return PolicyResult<SigningSubject>.Success(new SigningSubject(formatFamily, normalized, capability));
    }

    private static SigningSubject Create(SigningFormatFamily formatFamily, string extension)
    {
        return new SigningSubject(formatFamily, extension, CapabilityFor(formatFamily));
    }

    private static SigningCapability CapabilityFor(SigningFormatFamily formatFamily)
    {
        // Only PE images are treated as able to hold two signatures.
        return formatFamily == SigningFormatFamily.PeImage
            ? SigningCapability.PeImageDualCapable
            : SigningCapability.WindowsSipSingleOnly;
    }

    private static SigningFormatFamily? FormatForKnownExtension(string extension)
    {
        return extension switch
        {
            ".exe" or ".dll" or ".cpl" or ".ocx" or ".scr" or ".sys" or ".drv" or ".acm"
                or ".efi" or ".ax" => SigningFormatFamily.PeImage,
            ".msm" or ".msi" or ".msp" => SigningFormatFamily.WindowsInstaller,
            ".cab" => SigningFormatFamily.Cabinet,
            ".cat" => SigningFormatFamily.Catalog,
            ".appx" or ".msix" or ".appxbundle" or ".msixbundle" => SigningFormatFamily.AppPackage,
            ".ps1" or ".psm1" or ".psd1" or ".xaml" or ".ps1xml" or ".cdxml" =>
                SigningFormatFamily.PowerShellScript,
            ".jse" or ".vbe" or ".vbs" or ".wsf" or ".js" => SigningFormatFamily.WindowsScript,
            _ => null
        };
    }

    /// <summary>
    /// Normalisation rejects null, anything longer than 32 characters, path separators and ':'. An
    /// empty extension is accepted only when allowEmpty is set, and normalized then stays empty.
    /// Otherwise the value needs a leading '.', at least one more character and no space. For
    /// example, ".EXE" becomes ".exe", while "exe" and "." are both rejected.
    /// </summary>
    private static bool TryNormalizeExtension(string? extension, bool allowEmpty, out string normalized)
    {
        normalized = String.Empty;

        if (extension is null ||
            extension.Length > 32 ||
            extension.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':']) >= 0)
        {
            return false;
        }

        if (extension.Length == 0)
        {
            return allowEmpty;
        }

        if (extension[0] != '.' || extension.Length == 1 || extension.AsSpan().Contains(' '))
        {
            return false;
        }

        normalized = extension.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Reads only from the given prefix. If any header field the check needs lies beyond the
    /// prefix, the result is false rather than an exception.
    /// </summary>
    private static bool IsPeImage(ReadOnlySpan<byte> content)
    {
        const int minimumHeaders = 64;
        // 64 bytes covers the DOS header, including the 4-byte PE offset field at 0x3C..0x3F, and
        // the check starts with the two-byte DOS signature.
        if (content.Length < minimumHeaders || content[0] != 0x4D || content[1] != 0x5A)
        {
            return false;
        }

        // The offset is read as a signed value, so a value with the high bit set becomes negative
        // and then fails the peOffset < 64 test below.
        int peOffset = BinaryPrimitives.ReadInt32LittleEndian(
            content.Slice(DosHeaderPeOffset, PeSignatureSize));
        int coffOffset;
        try
        {
            // Despite its name, coffOffset is the start of the optional header: PE signature plus
            // 20-byte COFF header. For example, peOffset 128 gives 152. The checked add rejects
            // offsets near int.MaxValue instead of letting them wrap.
            coffOffset = checked(peOffset + PeSignatureSize + CoffHeaderSize);
        }
        catch (OverflowException)
        {
            return false;
        }

        // Requiring coffOffset <= Length - 2 keeps the signature, the COFF header and the two-byte
        // magic inside the prefix. Together with peOffset >= 64, this makes the four signature
        // byte reads below in range.
        if (peOffset < minimumHeaders ||
            coffOffset > content.Length - OptionalHeaderMagicSize ||
            content[peOffset] != 0x50 || content[peOffset + 1] != 0x45 ||
            content[peOffset + 2] != 0 || content[peOffset + 3] != 0)
        {
            return false;
        }

        // Machine is at COFF offset 0, the section count at offset 2 and the optional header size
        // at offset 16. A zero machine or zero section count is rejected.
        ushort machine = BinaryPrimitives.ReadUInt16LittleEndian(content.Slice(peOffset + PeSignatureSize, sizeof(ushort)));
        ushort numberOfSections = BinaryPrimitives.ReadUInt16LittleEndian(content.Slice(peOffset + PeSignatureSize + sizeof(ushort), sizeof(ushort)));
        ushort optionalHeaderSize = BinaryPrimitives.ReadUInt16LittleEndian(content.Slice(peOffset + PeSignatureSize + 16, sizeof(ushort)));
        if (machine == 0 || numberOfSections == 0 || optionalHeaderSize < OptionalHeaderMagicSize)
        {
            return false;
        }

        int optionalEnd;
        try
        {
            // The whole declared optional header must fit in the prefix. For example, 152 + 240
            // requires at least 392 bytes.
            optionalEnd = checked(coffOffset + optionalHeaderSize);
        }
        catch (OverflowException)
        {
            return false;
        }

        if (optionalEnd > content.Length)
        {
            return false;
        }

        ushort optionalMagic = BinaryPrimitives.ReadUInt16LittleEndian(content.Slice(coffOffset, OptionalHeaderMagicSize));
        int numberOfDirectoriesOffset;
        int directoriesOffset;
        // The magic value selects the PE32 or PE32+ layout. Any other magic value is not accepted
        // as a PE image.
        switch (optionalMagic)
        {
            case 0x010B:
                numberOfDirectoriesOffset = Pe32NumberOfDirectoriesOffset;
                directoriesOffset = Pe32DirectoriesOffset;
                break;
            case 0x020B:
                numberOfDirectoriesOffset = Pe32PlusNumberOfDirectoriesOffset;
                directoriesOffset = Pe32PlusDirectoriesOffset;
                break;
            default:
                return false;
        }

        // The end of directory entry 4 is 96 + 5 * 8 = 136 for PE32 and 112 + 40 = 152 for PE32+.
        // Both the count field and that entry must lie within the declared optional header size,
        // but the entry's contents are never read.
        int attributeDirectoryEnd = directoriesOffset + (AttributeCertificateDirectoryIndex + 1) * DataDirectorySize;
        if (numberOfDirectoriesOffset + sizeof(uint) > optionalHeaderSize ||
            attributeDirectoryEnd > optionalHeaderSize)
        {
            return false;
        }

        uint numberOfDirectories = BinaryPrimitives.ReadUInt32LittleEndian(
            content.Slice(coffOffset + numberOfDirectoriesOffset, sizeof(uint)));

        // There must be at least five directories so that index 4 exists.
        return numberOfDirectories > AttributeCertificateDirectoryIndex;
    }

    /// <summary>
    /// The default path has no "$." prefix. The parse path passes "$.subject.extension" explicitly.
    /// </summary>
    private static PolicyResult<SigningSubject> UnsupportedExtension(string path = "subject.extension")
    {
        return PolicyResult<SigningSubject>.Failure(
            PolicyErrorCode.UnsupportedFileType,
            path,
            "The file does not resolve to an approved signing subject.");
    }
}

/// <summary>One certificate leg and its signing/verification policy.</summary>
public sealed class SignatureLeg
{
    private SignatureLeg(
        CertificateRef certificate,
        FileDigestAlgorithm fileDigest,
        bool append,
        TimestampPolicy timestamp)
    {
        Certificate = certificate;
        FileDigest = fileDigest;
        Append = append;
        Timestamp = timestamp;
    }

    public CertificateRef Certificate { get; }

    /// <summary>
    /// In plans that pass ValidateLegs, this is SHA-256 for a single leg. A dual plan uses SHA-1
    /// for the first leg and SHA-256 for the second.
    /// </summary>
    public FileDigestAlgorithm FileDigest { get; }

    /// <summary>
    /// ValidateLegs allows this to be true only on the second leg of a dual plan.
    /// </summary>
    public bool Append { get; }

    public TimestampPolicy Timestamp { get; }

    internal static SignatureLeg Create(
        CertificateRef certificate,
        FileDigestAlgorithm fileDigest,
        bool append,
        TimestampPolicy timestamp)
    {
        return new SignatureLeg(certificate, fileDigest, append, timestamp);
    }
}

/// <summary>The immutable per-file signing plan the engine consumes.</summary>
public sealed class SigningPlan
{
    /// <summary>
    /// Every plan is stamped with this constant. The constructor takes no version parameter.
    /// </summary>
    public const int CurrentVersion = 2;

    private SigningPlan(
        SigningMode requestedMode,
        SigningMode effectiveMode,
        IReadOnlyList<SignatureLeg> legs,
        SigningSubject subject,
        ExistingSignaturePolicy existingSignatures)
    {
        Version = CurrentVersion;
        RequestedMode = requestedMode;
        EffectiveMode = effectiveMode;
        Legs = legs;
        Subject = subject;
        // The engine and the verification choice depend only on the subject's capability. A
        // downgraded dual request on a PE image can't occur, so only non-PE subjects take the
        // single values.
        Engine = subject.Capability == SigningCapability.PeImageDualCapable
            ? SigningEngine.PeImage
            : SigningEngine.WindowsSip;
        Verification = subject.Capability == SigningCapability.PeImageDualCapable
            ? SigningVerification.PeImage
            : SigningVerification.WindowsSip;
        ExistingSignatures = existingSignatures;
    }

    public int Version { get; }

    public SigningMode RequestedMode { get; }

    public SigningMode EffectiveMode { get; }

    /// <summary>
    /// This reports the requested mode. A dual request on a non-PE subject gives Mode = Dual,
    /// EffectiveMode = Single and exactly one leg.
    /// </summary>
    public SigningMode Mode => RequestedMode;

    public IReadOnlyList<SignatureLeg> Legs { get; }

    public SigningSubject Subject { get; }

    public SigningEngine Engine { get; }

    public SigningVerification Verification { get; }

    public ExistingSignaturePolicy ExistingSignatures { get; }

    /// <summary>
    /// The subject comes from the extension only, with no header check, so ".exe" is accepted
    /// whatever the content.
    /// </summary>
    public static PolicyResult<SigningPlan> TryCreateSingle(
        CertificateRef certificate,
        string extension,
        string? timestampUri = null)
    {
        PolicyResult<SigningSubject> subject = SigningSubject.TryCreateForExtension(extension);
        if (!subject.IsSuccess)
        {
            return CopyFailure(subject);
        }

        return TryCreate(SigningMode.Single, certificate, null, subject.Value, timestampUri);
    }

    /// <summary>
    /// A null subject does not throw here. TryCreate turns it into an UnsupportedFileType
    /// failure.
    /// </summary>
    public static PolicyResult<SigningPlan> TryCreateSingle(
        CertificateRef certificate,
        SigningSubject subject,
        string? timestampUri = null)
    {
        return TryCreate(SigningMode.Single, certificate, null, subject, timestampUri);
    }

    public static PolicyResult<SigningPlan> TryCreateDual(
        CertificateRef primaryCertificate,
        CertificateRef secondaryCertificate,
        string extension,
        string? timestampUri = null)
    {
        PolicyResult<SigningSubject> subject = SigningSubject.TryCreateForExtension(extension);
        if (!subject.IsSuccess)
        {
            return CopyFailure(subject);
        }

        return TryCreate(SigningMode.Dual, primaryCertificate, secondaryCertificate, subject.Value, timestampUri);
    }

    public static PolicyResult<SigningPlan> TryCreateDual(
        CertificateRef primaryCertificate,
        CertificateRef secondaryCertificate,
        SigningSubject subject,
        string? timestampUri = null)
    {
        return TryCreate(SigningMode.Dual, primaryCertificate, secondaryCertificate, subject, timestampUri);
    }

    /// <summary>
    /// A null subject throws at once. A null existingSignatures is only checked after leg
    /// validation, so invalid legs combined with a null policy return a failure instead of
    /// throwing.
    /// </summary>
    internal static PolicyResult<SigningPlan> TryCreateParsed(
        SigningMode requestedMode,
        SigningMode effectiveMode,
        IReadOnlyList<SignatureLeg> legs,
        SigningSubject subject,
        ExistingSignaturePolicy existingSignatures)
    {
        ArgumentNullException.ThrowIfNull(subject);
        PolicyError? validationError = ValidateLegs(requestedMode, effectiveMode, subject.Capability, legs);
        if (validationError is not null)
        {
            return PolicyResult<SigningPlan>.Failure(validationError.Code, validationError.Path, validationError.Message);
        }
        ArgumentNullException.ThrowIfNull(existingSignatures);

        // Freeze copies the legs into an array, so later changes to the caller's list can't reach
        // the plan.
        return PolicyResult<SigningPlan>.Success(
            new SigningPlan(requestedMode, effectiveMode, Freeze(legs), subject, existingSignatures));
    }

    /// <summary>
    /// The checks run in a fixed order: subject, effective mode, certificates, timestamp, legs,
    /// then full validation. The first failure found is the one returned.
    /// </summary>
    private static PolicyResult<SigningPlan> TryCreate(
        SigningMode requestedMode,
        CertificateRef? primaryCertificate,
        CertificateRef? secondaryCertificate,
        SigningSubject? subject,
        string? timestampUri)
    {
        if (subject is null)
        {
            return PolicyResult<SigningPlan>.Failure(
                PolicyErrorCode.UnsupportedFileType,
                "subject",
                "A classified signing subject is required.");
        }
        SigningMode effectiveMode = ResolveEffectiveMode(requestedMode, subject.Capability);

        // This reads as primary null || (Dual && secondary null). A secondary certificate is
        // required only when the effective mode is Dual. After a downgrade, a null or given
        // secondary is ignored.
        if (primaryCertificate is null || effectiveMode == SigningMode.Dual && secondaryCertificate is null)
        {
            return PolicyResult<SigningPlan>.Failure(
                PolicyErrorCode.InvalidCertificate,
                "certificate",
                "Every signature leg requires an exact certificate reference.");
        }

        PolicyResult<TimestampPolicy> timestampResult = TimestampPolicy.TryCreate(timestampUri);
        if (!timestampResult.IsSuccess)
        {
            // Only the first timestamp error is forwarded.
            PolicyError error = timestampResult.Errors[0];
            return PolicyResult<SigningPlan>.Failure(error.Code, error.Path, error.Message);
        }

        TimestampPolicy timestamp = timestampResult.Value!;

        var legs = new List<SignatureLeg>(capacity: 1);
        // A single plan signs with SHA-256. A dual plan signs first with SHA-1 and then appends a
        // SHA-256 leg. Both legs share the same TimestampPolicy instance.
        legs.Add(SignatureLeg.Create(
            primaryCertificate,
            effectiveMode == SigningMode.Single ? FileDigestAlgorithm.Sha256 : FileDigestAlgorithm.Sha1,
            false,
            timestamp));
        if (effectiveMode == SigningMode.Dual)
        {
            legs.Add(SignatureLeg.Create(secondaryCertificate!, FileDigestAlgorithm.Sha256, true, timestamp));
        }

        return TryCreateParsed(
            requestedMode,
            effectiveMode,
            legs,
            subject,
            ExistingSignaturePolicy.CreateFixed());
    }

    /// <summary>
    /// The checks run in order, and the first failure is returned. Passing a null list throws
    /// instead of returning an error.
    /// </summary>
    private static PolicyError? ValidateLegs(
        SigningMode requestedMode,
        SigningMode effectiveMode,
        SigningCapability capability,
        IReadOnlyList<SignatureLeg> legs)
    {
        ArgumentNullException.ThrowIfNull(legs);

        // Any effective mode other than Single or Dual makes the count illegal, so the plan is
        // rejected before legs are indexed.
        bool legalLegCount = effectiveMode == SigningMode.Single ? legs.Count == 1 :
            effectiveMode == SigningMode.Dual ? legs.Count == 2 : false;
        // The IsDefined tests short-circuit ahead of ResolveEffectiveMode, so undefined enum
        // values produce an error instead of that method's exception.
        if (!Enum.IsDefined(requestedMode) ||
            !Enum.IsDefined(effectiveMode) ||
            !Enum.IsDefined(capability) ||
            effectiveMode != ResolveEffectiveMode(requestedMode, capability) ||
            !legalLegCount)
        {
            return new PolicyError(
                PolicyErrorCode.InvalidSignatureOrder,
                "$.legs",
                "The signature leg count does not match the effective per-file signing mode.");
        }

        // The first leg must not append. In a dual plan the second leg must append, and legs[1] is
        // read only there, after the count check has already guaranteed two legs.
        bool legalAppendSequence = legs[0].Append == false &&
            (effectiveMode == SigningMode.Single || legs[1].Append);
        if (!legalAppendSequence)
        {
            return new PolicyError(
                PolicyErrorCode.InvalidAppendSequence,
                "$.legs",
                "Only the second leg of a dual plan may append a signature.");
        }

        bool legalDigestSequence = effectiveMode == SigningMode.Single ?
            legs[0].FileDigest == FileDigestAlgorithm.Sha256 :
            legs[0].FileDigest == FileDigestAlgorithm.Sha1 && legs[1].FileDigest == FileDigestAlgorithm.Sha256;
        if (!legalDigestSequence)
        {
            return new PolicyError(
                PolicyErrorCode.InvalidSignatureOrder,
                "$.legs",
                "The plan digest sequence is not valid for its signing mode.");
        }
        return null;
    }

    /// <summary>
    /// Single always stays Single. Dual stays Dual only for PeImageDualCapable and becomes Single
    /// for WindowsSipSingleOnly. Any other combination throws.
    /// </summary>
    private static SigningMode ResolveEffectiveMode(SigningMode requestedMode, SigningCapability capability)
    {
        SigningMode effective;
        switch (requestedMode)
        {
            case SigningMode.Single:
                effective = SigningMode.Single;
                break;
            case SigningMode.Dual:
                if (capability == SigningCapability.PeImageDualCapable)
                {
                    effective = SigningMode.Dual;
                }
                else if (capability == SigningCapability.WindowsSipSingleOnly)
                {
                    effective = SigningMode.Single;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(requestedMode), requestedMode, "The requested signing mode or capability is unsupported.");
                }
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(requestedMode), requestedMode, "The requested signing mode or capability is unsupported.");
        }

        return effective;
    }

    /// <summary>
    /// Only the first error of the source result is carried into the plan failure.
    /// </summary>
    private static PolicyResult<SigningPlan> CopyFailure<T>(PolicyResult<T> source)
        where T : class
    {
        PolicyError error = source.Errors[0];
        return PolicyResult<SigningPlan>.Failure(error.Code, error.Path, error.Message);
    }

    private static ReadOnlyCollection<SignatureLeg> Freeze(IReadOnlyList<SignatureLeg> legs)
    {
        return new ReadOnlyCollection<SignatureLeg>(legs.ToArray());
    }
}
