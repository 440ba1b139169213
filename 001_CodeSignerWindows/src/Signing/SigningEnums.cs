/*
 * The enums of the signing folder: what the native API probe finds, the digest and reason codes
 * of a native leg, the phases and errors of a production signing receipt, the statuses of an
 * existing-signature inspection and the errors of the SIP bridge and the SDK signtool process.
 */
namespace CodeSigner.Windows.Signing;

public enum NativeApiAvailability
{
    Usable,
    UnsupportedOperatingSystem,
    LibraryUnavailable,
    SignerSignEx3Unavailable,
    SignerFreeSignerContextUnavailable,
}

public enum NativeDigestAlgorithm { Sha1, Sha256 }

public enum NativeSigningReasonCode
{
    None,
    InvalidInput,
    UnsupportedFileType,
    CertificateNotFound,
    CertificateHasNoPrivateKey,
    CertificateIsNotSigning,
    TimestampUnavailable,
    NativeSigningFailed,
    SecondLegFailed,
    VerifierDisagreement,
    OriginalChanged,
    DestinationExists,
    OperatorCancelled,
    Cancelled,
}

/// <summary>Whether the certificate store stays open until the native call has returned.</summary>
public enum CertificateStoreLifetime { DisposeAfterNativeCall, RetainThroughNativeCall }

public enum ProductionSigningPhase
{
    Primary,
    Secondary,
    Verification,
}

public enum ProductionSigningError
{
    None,
    InvalidRequest,
    InvalidPolicy,
    PolicyConflict,
    UnsupportedSubject,
    UnsupportedCapability,
    CapabilityDisabled,
    FileUnavailable,
    CertificateNotFound,
    CertificateHasNoPrivateKey,
    TimestampUnavailable,
    NativeCallFailed,
    VerificationFailed,
    ProviderCancelled,
    Cancelled,
}

/// <summary>Whether a receipt's HRESULT came from a native call or from managed code.</summary>
public enum ProductionHResultOrigin { Native, Managed }

/// <summary>The native call that a receipt names.</summary>
public enum ProductionSigningNativeCall { SignerSignEx3 }

public enum ExistingSignatureInspectionStatus
{
    None,
    Valid,
    ValidOwned,
    ValidForeign,
    Invalid,
    Untrusted,
    Expired,
    Revoked,
    ChainIncomplete,
    Partial,
    Malformed,
    Corrupt,
    FamilyIncompatible,
}

public enum WindowsSipSigningPhase { Signing, Validating }

public enum WindowsSipSigningError
{
    None,
    RequestMalformed,
    RequestTooLarge,
    PolicyConflict,
    PolicyRejected,
    CapabilityDisabled,
    UnsupportedVariant,
    AttachmentUnsupported,
    UnsealUnsupported,
    FileUnavailable,
    ExistingSignatureInspectionFault,
    BridgeUnavailable,
    BridgeTimedOut,
    PowerShellError,
    ValidationFailed,
    Cancelled,
    InternalError,
}

public enum WindowsSipVerificationError { None, CertificateMismatch, PackageIncompatible, VerificationFailed }

public enum WindowsPowerShellProcessStartFailure { None, Rejected, CommunicationFailed }

public enum SdkSignToolProcessOutcome { Exited, StartFailed, TimedOut, Cancelled }

public enum SdkSignToolFallbackError
{
    None,
    InvalidInput,
    CandidateMissing,
    CandidateInvalid,
    CandidateChanged,
    DiscoveryFailed,
    PolicyRejected,
    ProcessLaunchFailed,
    ProcessFailed,
    FileUnavailable,
    OriginalChanged,
    VerifierDisagreement,
    Cancelled,
}
