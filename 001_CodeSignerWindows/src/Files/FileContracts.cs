/*
 * The error codes, statuses and seams of the intake, admission and publication pipeline: the
 * enums that its results and exceptions carry, and the interfaces through which the publisher
 * signs and verifies a staged copy, the planner classifies a file and the worker commits one.
 */
namespace CodeSigner.Windows.Files;

public enum IntakeError
{
    InvalidInput,
    InputNotFound,
    InaccessibleInput,
    Unreadable,
    ReparsePoint,
    UnsafeLocation,
    InputInsideOutputRoot,
    NoSignableInputs,
    NotSignableSubject,
    UnsupportedExtension,
    UnsupportedFormat,
    UnsupportedSignatureState,
    SipUnavailable,
    SourceUnavailable,
    SecurityFailed,
    InvalidPlan,
    DestinationCollision,
    DestinationExists,
    DestinationSafetyFailed,
    DestinationUnavailable,
}

public enum QueuedSourceAdmissionError
{
    InvalidInput,
    InputNotFound,
    InaccessibleInput,
    Unreadable,
    ReparsePoint,
}

public enum QueuedSourceAdmissionTestPoint { BeforeDirectoryEnumeration, BeforeFileOpen }

public enum QueuedSourceDetectionStatus
{
    Supported,
    Blocked,
    Changed,
    Unavailable,
}

public enum SignableSubjectProbeError { UnsupportedExtension, SipUnavailable }

public enum SignableFileType { PortableExecutable, WindowsInstaller, Cabinet, Catalog, AppPackage, PowerShellScript, WindowsScript }

public enum ScriptEncodingKind { Unknown, Ascii, Utf8, Utf8Bom, Utf16LittleEndian, Utf16BigEndian }

public enum ScriptNewlineKind { None, Lf, CrLf, Mixed }

public enum PublishStatus { Published }

public enum FilePipelineError { InvalidPlan, OriginalChanged, DestinationCollision, OutputSaveFailed, CleanupFailed }

/// <summary>Classifies a file into a signable subject, or throws SignableSubjectProbeException.</summary>
public interface ISignableSubjectProbe
{
    SignableSubject Probe(string path);
}

/// <summary>Signs the staged copy in place.</summary>
public interface IStagedFileSigner
{
    Task SignAsync(string stagedPath, CancellationToken cancellationToken);
}

/// <summary>Verifies the signed staged copy before it is published; throws when it fails.</summary>
public interface IStagedFileVerifier
{
    Task VerifyAsync(string stagedPath, CancellationToken cancellationToken);
}

/// <summary>Moves a prepared candidate onto its reserved staging file and proves its content.</summary>
internal interface ISecureFileCommitter
{
    bool IsAvailable { get; }

    Task<SecureFileCommitReceipt> CommitAsync(SecureFileCommitRequest request, CancellationToken cancellationToken);
}
