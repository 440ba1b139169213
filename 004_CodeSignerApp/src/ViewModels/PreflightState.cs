/*
 * Defines the state vocabulary the view models use for queue items: the plan lifecycle, source
 * detection, source integrity, blocking issue codes, recovery actions and worker health, plus two
 * internal enums for execution capability and early-stop reasons. In QueueItemPreflightState,
 * Unchecked and Checking share the values of Unplanned and Planning, so comparisons and switches
 * treat each pair as one value.
 */
namespace CodeSigner.App.ViewModels;

/// <summary>
/// Enumerates a queue item's signing-plan lifecycle.
/// </summary>
public enum QueueItemPreflightState
{
    /// <summary>The item has never been checked or was invalidated.</summary>
    Unplanned,
    /// <summary>A current check is in progress.</summary>
    Planning,
    /// <summary>The current item and environment are reconciled.</summary>
    Ready,
    /// <summary>A typed issue blocks signing.</summary>
    Blocked,
    /// <summary>A retained check result has an invalidated revision.</summary>
    Stale,

    /// <summary>The item has not been checked or was invalidated.</summary>
    Unchecked = QueueItemPreflightState.Unplanned,
    /// <summary>A current check is in progress.</summary>
    Checking = QueueItemPreflightState.Planning
}

/// <summary>
/// Enumerates pre-check source-detection states.
/// </summary>
public enum QueueItemDetectionState
{
    /// <summary>
    /// The first member is 0, so a default-initialized field of this type reads as Pending.
    /// </summary>
    Pending,
    Running,
    Supported,
    Blocked,
    Faulted,
    Cancelled
}

/// <summary>
/// Enumerates read-only source identity and snapshot states.
/// </summary>
public enum QueueItemSourceIntegrityState
{
    /// <summary>
    /// Value 0, so a default-initialized field reads as Current.
    /// </summary>
    Current,
    Unavailable,
    Changed
}

/// <summary>
/// Enumerates typed preflight blockers.
/// </summary>
public enum QueueItemPreflightIssueCode
{
    /// <summary>
    /// Members are numbered from 0 in declaration order, so inserting or reordering members changes
    /// their numeric values.
    /// </summary>
    AuditLogUnavailable,
    SourceUnavailable,
    SourceChanged,
    UnsupportedFormat,
    OutputUnavailable,
    WorkstationUnavailable,
    SigningCapabilityUnavailable,
    ProviderUnavailable,
    CertificateUnavailable,
    TimestampUnavailable
}

/// <summary>
/// Enumerates safe-by-default environment check recovery actions.
/// </summary>
public enum PreflightRecoveryAction
{
    /// <summary>
    /// Value 0, so a default-initialized field means no recovery action.
    /// </summary>
    None,
    OutputRoot,
    PrimaryCertificate,
    SecondaryCertificate,
    TimestampSettings,
    DiagnosticsAccess,
    RefreshReadiness,
    RepairReadiness,
    RemoveAndReAdd
}

/// <summary>
/// Enumerates the bounded worker boundary state.
/// </summary>
public enum WorkerHealthState
{
    /// <summary>
    /// Value 0, so a default-initialized field reads as Unknown.
    /// </summary>
    Unknown,
    Checking,
    Healthy,
    Unhealthy,
    Repairing
}

/// <summary>
/// Enumerates how the current item can be executed.
/// </summary>
internal enum CurrentItemExecutionCapability
{
    /// <summary>
    /// The sole member, with value 0.
    /// </summary>
    ItemTargetedExecution
}

/// <summary>
/// Enumerates why a preflight check stopped early.
/// </summary>
internal enum PreflightCancellationKind
{
    /// <summary>
    /// Value 0, so a default-initialized field reads as Cancelled rather than Superseded.
    /// </summary>
    Cancelled,
    Superseded
}

/// <summary>One typed preflight blocker, with the control to focus and the way to recover.</summary>
public sealed record QueueItemPreflightIssue(
    QueueItemPreflightIssueCode Code,
    string DetailCode,
    string Message,
    string? FocusTargetAutomationId,
    PreflightRecoveryAction RecoveryAction);

/// <summary>Why a row was skipped instead of signed.</summary>
public enum SkippedFileReason
{
    /// <summary>The worker proved a valid existing signature (the skip the batch accepts).</summary>
    Verified,
    AuditLogUnknown
}
