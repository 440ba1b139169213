/*
 * The enums that a signing plan is made of. SigningPlanJson writes and reads each of them under a
 * fixed camel-case wire name, so a member added here needs its wire name there as well.
 */
namespace CodeSigner.Core.Signing;

public enum SigningMode
{
    Single,
    Dual,

    // Names that the Windows library and the app use for the same two modes.
    Compatibility = Single,
    ReleaseCompatible = Dual,
    Sha1AndSha256 = Dual,
}

public enum SigningFormatFamily
{
    PeImage,
    WindowsInstaller,
    Cabinet,
    Catalog,
    AppPackage,
    PowerShellScript,
    WindowsScript,

    // Names that the Windows library and the app use for the same families.
    PortableExecutable = PeImage,
    PortableExecutableImage = PeImage,
    WindowsCabinet = Cabinet,
    Cat = Catalog,
    WindowsCatalog = Catalog,
    Appx = AppPackage,
    WindowsAppPackage = AppPackage,
    ScriptPowerShell = PowerShellScript,
    ScriptVisualBasic = WindowsScript,
}

public enum SigningCapability
{
    PeImageDualCapable,
    WindowsSipSingleOnly,

    // Names that the Windows library, the worker and the app use for the same capabilities.
    BinaryEmbedded = PeImageDualCapable,
    Authenticode = PeImageDualCapable,
    NativeAuthenticode = PeImageDualCapable,
    PortableExecutableCodeSignature = PeImageDualCapable,
    Sip = WindowsSipSingleOnly,
    Sign = WindowsSipSingleOnly,
}

public enum SigningEngine
{
    PeImage,
    WindowsSip,

    // Names that the Windows library and the app use for the same engines.
    NativeWindowsSigner = PeImage,
    PortableExecutable = PeImage,
    Windows = WindowsSip,
}

public enum SigningVerification
{
    PeImage,
    WindowsSip,

    // Names that the Windows library and the app use for the same verifications.
    ImageOffline = PeImage,
    Authenticode = PeImage,
    Windows = WindowsSip,
}

public enum FileDigestAlgorithm { Sha1, Sha256 }

public enum TimestampProtocol { Rfc3161 }

public enum TimestampDigestAlgorithm { Sha256 }

public enum CertificateStoreLocation { CurrentUser, LocalMachine }

public enum ExistingSignatureDisposition
{
    Skip,
    Fail,

    // Names that the Windows library uses: a valid signature is kept, any other is not signed over.
    Preserve = Skip,
    Drop = Fail,
}

public enum ExistingSignatureStatus
{
    Valid,
    Invalid,
    Untrusted,
    Expired,
    Partial,
    Malformed,

    // The worker's names: a signature that verifies counts as valid whoever owns it, a corrupt one
    // as malformed, and one whose revocation or chain cannot be settled as untrusted.
    NotOwned = Valid,
    ValidOwned = Valid,
    ValidForeign = Valid,
    Corrupt = Malformed,
    Unknown = Untrusted,
}

public enum PolicyErrorCode
{
    MalformedJson,
    UnsupportedVersion,
    UnknownField,
    MissingField,
    InvalidFieldType,
    InvalidCertificate,
    InvalidUri,
    InvalidTimestampDigest,
    InvalidSignatureOrder,
    InvalidAppendSequence,
    UnsafePolicy,
    UnsupportedFileType,
}
