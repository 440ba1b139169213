/*
 * The enums that a signing plan is made of. SigningPlanJson writes and reads each of them under a
 * fixed camel-case wire name, so a member added here needs its wire name there as well.
 */
namespace CodeSigner.Core.Signing;

public enum SigningMode
{
    Single,
    Dual,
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
}

public enum SigningCapability
{
    PeImageDualCapable,
    WindowsSipSingleOnly,
}

public enum SigningEngine
{
    PeImage,
    WindowsSip,
}

public enum SigningVerification
{
    PeImage,
    WindowsSip,
}

public enum FileDigestAlgorithm { Sha1, Sha256 }

public enum TimestampProtocol { Rfc3161 }

public enum TimestampDigestAlgorithm { Sha256 }

public enum CertificateStoreLocation { CurrentUser, LocalMachine }

public enum ExistingSignatureDisposition
{
    Skip,
    Fail,
}

public enum ExistingSignatureStatus
{
    Valid,
    Invalid,
    Untrusted,
    Expired,
    Partial,
    Malformed,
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
