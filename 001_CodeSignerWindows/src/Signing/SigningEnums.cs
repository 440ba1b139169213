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
    Available = Usable,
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
    FirstPassAuthenticodeExecute = Primary,
    SignatureThenTimestampExecute = Secondary,
    Verifying = Verification,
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

    // The executor's names for the worker's: one value each.
    InvalidInput = InvalidRequest,
    UnsupportedFileType = UnsupportedSubject,
    OriginalChanged = FileUnavailable,
    NativeSigningFailed = NativeCallFailed,
    VerifierDisagreement = VerificationFailed,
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

    // The inspector's names for the worker's: no signature lets signing go ahead, and one that
    // matches the plan is skipped.
    Unsigned = None,
    NotOwned = Valid,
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
