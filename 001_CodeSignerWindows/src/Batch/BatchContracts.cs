/*
 * Holds the request, receipt and snapshot records for one batch signing item, plus the table of
 * allowed state changes. A snapshot pairs a request with its current state and the receipts
 * collected so far. CanTransition is a pure check with no stored state; moving an item is left to
 * its callers.
 */
using System.Text.Json.Serialization;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Batch;

/// <summary>A single request bound to an intake-created file object.</summary>
public sealed record BatchItemRequest(string ItemId, IntakeFile File, string SigningPlanJson, string? OperationId = null, WorkerSdkFallback? SdkFallback = null);

/// <summary>
/// When serialized with System.Text.Json, the worker response, stderr tail and truncation flag are
/// left out, while LaunchDiagnostic is written.
/// </summary>
public sealed record BatchItemReceipt(string ItemId, BatchItemState State, BatchResultCode Code, string? OriginalPath, string? DestinationPath, string? OriginalSha256, string? PublishedSha256, string? AttemptId, int? WorkerProcessId, int? HResult, WorkerLaunchDiagnostic? LaunchDiagnostic = null, [property: JsonIgnore] WorkerResponse? SigningDiagnostic = null, [property: JsonIgnore] string? WorkerStderrTail = null, [property: JsonIgnore] bool WorkerStderrTruncated = false)
{
    /// <summary>
    /// Alias of LaunchDiagnostic, ignored so the same value is not serialized twice.
    /// </summary>
    [JsonIgnore]
    public WorkerLaunchDiagnostic? WorkerLaunchDiagnostic => LaunchDiagnostic;
}

public sealed record BatchItemSnapshot(BatchItemRequest Request, BatchItemState State, IReadOnlyList<BatchItemReceipt> Receipts);

public static class BatchItemStateMachine
{
    /// <summary>
    /// Any pair not listed falls to false, so Published, Cancelled and Indeterminate have no way
    /// out, and moving to the same state is rejected. Failed can only go back to Ready, so Failed
    /// to SigningPrimary returns false. PausedProvider is entered only from Pending or
    /// SigningPrimary.
    /// </summary>
    public static bool CanTransition(BatchItemState current, BatchItemState next) => (current, next) switch
    {
        (BatchItemState.Pending, BatchItemState.Ready or BatchItemState.PausedProvider or BatchItemState.PausedTimestamp or BatchItemState.Cancelled) => true,
        (BatchItemState.Ready, BatchItemState.SigningPrimary or BatchItemState.Failed or BatchItemState.Cancelled) => true,
        (BatchItemState.SigningPrimary, BatchItemState.SigningSecondary or BatchItemState.Verifying or BatchItemState.SkippedAlreadySigned or BatchItemState.PausedProvider or BatchItemState.PausedTimestamp or BatchItemState.Failed or BatchItemState.Indeterminate or BatchItemState.Cancelled) => true,
        (BatchItemState.SigningSecondary, BatchItemState.Verifying or BatchItemState.PausedTimestamp or BatchItemState.Failed or BatchItemState.Indeterminate or BatchItemState.Cancelled) => true,
        (BatchItemState.Verifying, BatchItemState.Published or BatchItemState.PausedTimestamp or BatchItemState.Failed or BatchItemState.Indeterminate or BatchItemState.Cancelled) => true,
        (BatchItemState.Failed, BatchItemState.Ready) => true,
        (BatchItemState.PausedProvider or BatchItemState.PausedTimestamp, BatchItemState.Ready or BatchItemState.Cancelled) => true,
        _ => false
    };
}

/// <summary>The outcome code of one batch item, as its receipt carries it.</summary>
public enum BatchResultCode
{
    Published,
    AlreadySigned,
    Cancelled,
    CleanupFailed,
    DestinationCollision,
    OutputSaveFailed,
    WriteOperationFailed,
    OriginalChanged,
    InvalidSigningPlan,
    NeedsMetadata,
    UnsupportedFileType,
    ProviderUnavailable,
    TimestampUnavailable,
    Operation,
    Launch,
    WorkerLaunchFailed,
    WorkerCrashed,
    WorkerTimedOut,
    WorkerFailure,
    WorkerProtocolFailure,
    MisleadingWorkerSuccess,

    // The app's names for the orchestrator's: one value each. Signing is a worker that could not
    // start while an item was being signed.
    Signing = WorkerLaunchFailed,
    StagingCleanupFailed = CleanupFailed,
    OutputCollision = DestinationCollision,
    SourceChangedDuringProcessing = OriginalChanged,
    PolicyRejected = InvalidSigningPlan,
    UnsupportedFormat = UnsupportedFileType,
    VerificationFailed = MisleadingWorkerSuccess,
    FatalWorkerTermination = WorkerCrashed,
}

/// <summary>The signing phase that a worker reports while it works on one item.</summary>
public enum BatchWorkerPhase { SigningPrimary, SigningSecondary, Verifying }

/// <summary>Starts one worker session for a batch run.</summary>
public interface IBatchWorkerSessionFactory
{
    ValueTask<IBatchWorkerSession> StartAsync(CancellationToken cancellationToken);
}
