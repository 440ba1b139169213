/*
 * Signs each batch item through one worker session and publishes the signed copy only after its
 * receipt checks out. PublishItemAsync wires three parts into a TransactionalFilePublisher: a
 * SessionSigner that asks the worker to sign the staged copy and checks the typed response, a
 * SessionReceiptVerifier that rehashes both files against that response, and a callback that
 * reports stages. The worker's progress callbacks drive the item through its states in OnProgress,
 * and Finish records a receipt for each outcome. The run gate lets one operation hold the worker
 * at a time, while CancelAsync reads the active run's fields under activeRunSync.
 */
using System.Security.Cryptography;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Batch;

/// <summary>Drives one Worker over batch items in submission order.</summary>
public sealed class SequentialBatchOrchestrator : IAsyncDisposable
{
    private readonly IBatchWorkerSessionFactory workerFactory;
    private readonly TimeSpan perFileTimeout;
    /// <summary>
    /// Runtime stage events go to this sink and to diagnosticRuntimeEventSink, which also gets
    /// launch diagnostics; either may be null.
    /// </summary>
    private readonly Action<string, string, int?>? runtimeEventSink;

    private readonly Action<string, string, int?, WorkerLaunchDiagnostic?>? diagnosticRuntimeEventSink;
    /// <summary>
    /// Allows one holder at a time, so cancel-without-run and dispose cannot touch the worker while
    /// another holder has it.
    /// </summary>
    private readonly SemaphoreSlim runGate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Guards the snapshot of activeBatch, activeRunCancellation, activeRunCompletion and worker
    /// that CancelAsync takes.
    /// </summary>
    private readonly object activeRunSync = new();
    private IBatchWorkerSession? worker;
    private SigningBatch? activeBatch;
    private CancellationTokenSource? activeRunCancellation;
    private TaskCompletionSource<bool>? activeRunCompletion;
    /// <summary>
    /// Set to 1 once by DisposeAsync through Interlocked.Exchange and read with Volatile.Read in
    /// ThrowIfDisposed.
    /// </summary>
    private int disposed;
    /// <summary>Last startup staging recovery outcome.</summary>
    public StagingRecoveryReceipt LastRecoveryReceipt { get; private set; } = new(0,0);

    /// <summary>Creates an orchestrator for Worker-owned staging and publication.</summary>
    /// <param name="workerFactory">Observable worker lifetime creator.</param>
    /// <param name="perFileTimeout">Bounded timeout for Worker operations.</param>
    /// <param name="runtimeEventSink">Receives presentation-free typed runtime event evidence.</param>
    public SequentialBatchOrchestrator(IBatchWorkerSessionFactory workerFactory, TimeSpan perFileTimeout, Action<string, string, int?>? runtimeEventSink = null, Action<string, string, int?, WorkerLaunchDiagnostic?>? diagnosticRuntimeEventSink = null)
    {
        this.workerFactory = workerFactory ?? throw new ArgumentNullException(nameof(workerFactory));
        // The timeout must be positive and finite because it bounds each worker signing call; zero
        // or negative values throw.
        if (perFileTimeout <= TimeSpan.Zero || perFileTimeout == Timeout.InfiniteTimeSpan) throw new ArgumentOutOfRangeException(nameof(perFileTimeout));
        this.perFileTimeout = perFileTimeout;
        this.runtimeEventSink = runtimeEventSink;
        this.diagnosticRuntimeEventSink = diagnosticRuntimeEventSink;
    }

    /// <summary>Raised after each item transition.</summary>
    public event EventHandler<BatchItemStateChangedEventArgs>? StateChanged;

    /// <summary>Runs the batch items in submission order.</summary>
    public Task<SigningBatch> RunAsync(SigningBatch batch, CancellationToken cancellationToken) => ProcessAsync(batch, false, cancellationToken);

    /// <summary>Resumes paused items and optionally retries failed items.</summary>
    public Task<SigningBatch> ResumeAsync(SigningBatch batch, bool retryFailed, CancellationToken cancellationToken) => ProcessAsync(batch, retryFailed, cancellationToken);

    /// <summary>Cancels unfinished items and terminates any active Worker.</summary>
    public async Task CancelAsync(SigningBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        Task? completion;
        CancellationTokenSource? cancellation;
        IBatchWorkerSession? activeWorker;
        lock (activeRunSync)
        {
            // All three values are taken only when this exact batch instance is the active one, so
            // cancelling another batch leaves the running one alone.
            cancellation = ReferenceEquals(activeBatch, batch) ? activeRunCancellation : null;
            completion = ReferenceEquals(activeBatch, batch) ? activeRunCompletion?.Task : null;
            activeWorker = ReferenceEquals(activeBatch, batch) ? worker : null;
        }
        // An active run is cancelled by its token, its worker is terminated so a blocked signing
        // call returns, and the run's own completion is awaited.
        if (cancellation is not null && completion is not null)
        {
            cancellation.Cancel();
            if (activeWorker is not null) await activeWorker.TerminateAsync().ConfigureAwait(false);
            await completion.ConfigureAwait(false);
            return;
        }
        // With no active run for this batch, cancellation takes the gate, ends any idle worker and
        // marks unfinished items Cancelled directly.
        await runGate.WaitAsync().ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            await TerminateWorkerAsync().ConfigureAwait(false);
            CancelNonTerminalItems(batch);
        }
        finally { runGate.Release(); }
    }

    /// <summary>Terminates any Worker and disposes the run gate.</summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Waiting for the gate keeps the worker from being terminated under a current holder; the
        // gate is released before it is disposed.
        await runGate.WaitAsync().ConfigureAwait(false);
        try { await TerminateWorkerAsync().ConfigureAwait(false); }
        finally { runGate.Release(); runGate.Dispose(); }
    }

    /// <summary>
    /// Holds the run gate for the whole run: recovers abandoned staging, returns paused (and, when
    /// asked, failed) items to Ready, then signs each Ready item in order through one worker. A
    /// pause stops the run; a cancelled run terminates the worker and cancels what is unfinished.
    /// </summary>
    private async Task<SigningBatch> ProcessAsync(SigningBatch batch, bool retryFailed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(batch);
        await runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            ThrowIfDisposed();
            lock (activeRunSync) { activeBatch = batch; activeRunCancellation = runCancellation; activeRunCompletion = completion; }
            RecoverAbandonedStaging(batch);
            PrepareResume(batch, retryFailed);
            foreach (var item in batch.Items)
            {
                if (runCancellation.IsCancellationRequested || batch.IsPaused) break;
                if (item.State == BatchItemState.Pending) Transition(item, BatchItemState.Ready);
                if (item.State == BatchItemState.Ready) await ProcessItemAsync(item, runCancellation.Token).ConfigureAwait(false);
            }
            if (runCancellation.IsCancellationRequested)
            {
                await TerminateWorkerAsync().ConfigureAwait(false);
                CancelNonTerminalItems(batch);
            }
            else await CompleteWorkerAsync().ConfigureAwait(false);
            return batch;
        }
        finally
        {
            lock (activeRunSync) { activeBatch = null; activeRunCancellation = null; activeRunCompletion = null; }
            completion.TrySetResult(true);
            runGate.Release();
        }
    }

    /// <summary>
    /// Signs and publishes one Ready item and records how it ended; only an exception outside the
    /// worker, publication and file failures escapes.
    /// </summary>
    private async Task ProcessItemAsync(BatchItem item, CancellationToken cancellationToken)
    {
        if (!TryValidateExecutableRequest(item.Request, out var plan, out var error))
        {
            Finish(item, BatchItemState.Failed, error);
            return;
        }
        if (worker is { IsRunning: false }) await TerminateWorkerAsync().ConfigureAwait(false);
        if (worker is null)
        {
            try
            {
                ReportRuntimeEvent("worker-launch-start", item);
                var started = await workerFactory.StartAsync(cancellationToken).ConfigureAwait(false);
                lock (activeRunSync) worker = started;
                ReportRuntimeEvent("worker-launch-done", item, started.ProcessId);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is not OperationCanceledException)
            {
                var diagnostic = WorkerLaunchDiagnosticMapper.ForReason(WorkerLaunchReason.LaunchFailure);
                ReportRuntimeEvent("worker-launch-failed", item, null, diagnostic);
                Finish(item, BatchItemState.Failed, BatchResultCode.WorkerLaunchFailed, launchDiagnostic: diagnostic);
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        var activeWorker = worker;
        try
        {
            await PublishItemAsync(item, plan!, activeWorker, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            // The run's cancellation ends the item as Cancelled, whatever the worker said last.
            await TerminateWorkerAsync().ConfigureAwait(false);
            Settle(item, BatchItemState.Cancelled, BatchResultCode.Cancelled, activeWorker.ProcessId);
        }
        catch (BatchWorkerSkipException skip)
        {
            Finish(item, BatchItemState.SkippedAlreadySigned, BatchResultCode.AlreadySigned, skip.Response.OriginalSha256, null, null, activeWorker.ProcessId, skip.Response.HResult, null, skip.Response, skip.Result.WorkerStderrTail, skip.Result.WorkerStderrTruncated);
        }
        catch (BatchWorkerFailureException failure)
        {
            var state = failure.IsMisleadingSuccess ? BatchItemState.Failed : ClassifyFailureState(failure.Response);
            var code = failure.IsMisleadingSuccess ? BatchResultCode.MisleadingWorkerSuccess : state switch
            {
                BatchItemState.PausedProvider => BatchResultCode.ProviderUnavailable,
                BatchItemState.PausedTimestamp => BatchResultCode.TimestampUnavailable,
                BatchItemState.Cancelled => BatchResultCode.Cancelled,
                _ => BatchResultCode.WorkerFailure,
            };
            Settle(item, state, code, activeWorker.ProcessId, failure.Response.HResult, failure.Response, failure.Result.WorkerStderrTail, failure.Result.WorkerStderrTruncated);
        }
        catch (FilePipelineException exception)
        {
            // When the output was being written or cleaned, what is on disk is not known.
            var state = exception.Error is FilePipelineError.OutputSaveFailed or FilePipelineError.CleanupFailed ? BatchItemState.Indeterminate : BatchItemState.Failed;
            Settle(item, state, MapPipelineFailure(exception.Error), activeWorker.ProcessId);
        }
        catch (WorkerProcessTimeoutException exception)
        {
            await TerminateWorkerAsync().ConfigureAwait(false);
            Settle(item, BatchItemState.Failed, BatchResultCode.WorkerTimedOut, activeWorker.ProcessId, null, null, exception.WorkerStderrTail, exception.WorkerStderrTruncated);
        }
        catch (WorkerProcessCrashedException exception)
        {
            await TerminateWorkerAsync().ConfigureAwait(false);
            Settle(item, BatchItemState.Failed, BatchResultCode.WorkerCrashed, activeWorker.ProcessId, null, null, exception.WorkerStderrTail, exception.WorkerStderrTruncated);
        }
        catch (WorkerProtocolException)
        {
            // The session can no longer be trusted to stay in step, so it is ended.
            await TerminateWorkerAsync().ConfigureAwait(false);
            Settle(item, BatchItemState.Failed, BatchResultCode.WorkerProtocolFailure, activeWorker.ProcessId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or IntakeValidationException)
        {
            Settle(item, BatchItemState.Failed, BatchResultCode.WriteOperationFailed, activeWorker.ProcessId);
        }
    }

    /// <summary>A settled state that the item cannot reach from where it stands becomes Failed.</summary>
    private void Settle(BatchItem item, BatchItemState state, BatchResultCode code, int? workerProcessId, int? hResult = null, WorkerResponse? response = null, string? stderrTail = null, bool stderrTruncated = false)
    {
        if (!BatchItemStateMachine.CanTransition(item.State, state)) state = BatchItemState.Failed;
        Finish(item, state, code, response?.OriginalSha256, null, null, workerProcessId, hResult, null, response, stderrTail, stderrTruncated);
    }

    private async Task PublishItemAsync(BatchItem item, SigningPlan plan, IBatchWorkerSession activeWorker, CancellationToken cancellationToken)
    {
        var signer = new SessionSigner(this, item, plan, activeWorker, perFileTimeout);
        var verifier = new SessionReceiptVerifier(item.Request.File.OriginalPath, signer);
        // The stage callback reports each publisher stage as a runtime event tagged with the
        // worker's process id.
        var publisher = new TransactionalFilePublisher(signer, verifier, null, (stage) => ReportRuntimeEvent(stage, item, activeWorker.ProcessId));
        var receipt = await publisher.PublishAsync(item.Request.File, cancellationToken).ConfigureAwait(false);
        // Finish runs only after PublishAsync returns, so an item reaches Published with the
        // receipt's hashes, and a missing HResult is recorded as 0.
        Finish(item, BatchItemState.Published, BatchResultCode.Published, receipt.OriginalSha256, receipt.PublishedSha256, receipt.AttemptId, activeWorker.ProcessId, signer.Response?.HResult ?? 0, null, signer.Response, signer.Result?.WorkerStderrTail, signer.Result?.WorkerStderrTruncated ?? false);
    }

    private sealed class SessionSigner(SequentialBatchOrchestrator owner, BatchItem item, SigningPlan plan, IBatchWorkerSession worker, TimeSpan timeout) : IStagedFileSigner
    {
        /// <summary>
        /// The contract, built from the plan, must match every accepted response, so a worker
        /// answering for a different plan is rejected.
        /// </summary>
        private readonly WorkerSigningContract contract = WorkerSigningContract.FromSigningPlan(plan);
        public WorkerResponse? Response { get; private set; }
        public BatchWorkerSigningResult? Result { get; private set; }

        public async Task SignAsync(string stagedPath, CancellationToken cancellationToken)
        {
            owner.ReportRuntimeEvent("signing-primary-enter", item, worker.ProcessId);
            // The item enters SigningPrimary before the worker is called because OnProgress checks
            // each reported phase against the current state.
            owner.Transition(item, BatchItemState.SigningPrimary);
            var result = await worker.SignWithDiagnosticsAsync(item.Request.File.OriginalPath, stagedPath, item.Request.SigningPlanJson, item.Request.OperationId, item.Request.SdkFallback ?? WorkerSdkFallback.Disabled, phase => owner.OnProgress(item, plan.EffectiveMode == SigningMode.Dual, phase), timeout, cancellationToken).ConfigureAwait(false);
            var response = result.Response;
            // Result and Response are stored before any check, so the verifier, PublishItemAsync
            // and the thrown exceptions can all read them even when signing fails.
            Result = result;
            Response = response;
            if (response.Success
                && response.Outcome == WorkerSigningOutcome.Signed
                && response.Route == WorkerExecutionRoute.StagedFilePath)
            {
                // Accepted Staged-Path signing must prove the exported execution
                // request contract. Fail closed only for the actual accepted-receipt
                // shape so conclusive failures keep their existing diagnostics.
                try { WorkerProtocol.ValidateResponse(response); }
                catch (WorkerProtocolException) { throw new BatchWorkerFailureException(result, true); }
            }
            // Any one of three skip signals enters this branch, but only a fully consistent skip
            // throws BatchWorkerSkipException; every other shape fails as a misleading success.
            if (response.Outcome == WorkerSigningOutcome.FileSkipped
                || response.Route == WorkerExecutionRoute.SkippedExistingSignature
                || string.Equals(response.Code, "skipped_existing_signature", StringComparison.Ordinal))
            {
                // Both files are hashed so the skip can be proven: the staged copy must be
                // byte-identical to the original and both hashes must match the receipt.
                var originalHash = await HashFileAsync(item.Request.File.OriginalPath, cancellationToken).ConfigureAwait(false);
                var skippedStagedHash = await HashFileAsync(stagedPath, cancellationToken).ConfigureAwait(false);
                if (response.Success
                    && string.Equals(response.Code, "skipped_existing_signature", StringComparison.Ordinal)
                    && response.HResult is { } skipHResult
                    && skipHResult >= 0
                    && response.ProtocolVersion == WorkerProtocol.ProtocolVersion
                    && contract.Matches(response)
                    && response.Outcome == WorkerSigningOutcome.FileSkipped
                    && response.Route == WorkerExecutionRoute.SkippedExistingSignature
                    && response.Failure is null
                    && response.LegacyFallbackAttempted == false
                    && item.State == BatchItemState.SigningPrimary
                    && string.Equals(response.OriginalSha256, originalHash, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(response.StagedSha256, skippedStagedHash, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(originalHash, skippedStagedHash, StringComparison.Ordinal))
                    throw new BatchWorkerSkipException(result);
                throw new BatchWorkerFailureException(result, true);
            }
            // A signed result also needs the item to have reached Verifying through OnProgress; a
            // worker that never reported that phase fails here.
            if (!response.Success
                || string.Equals(response.Code, "signed", StringComparison.Ordinal) is false
                || response.HResult is not { } hResult
                || hResult < 0
                || !IsSha256(response.OriginalSha256)
                || !IsSha256(response.StagedSha256)
                || response.ProtocolVersion != WorkerProtocol.ProtocolVersion
                || !contract.Matches(response)
                || item.State != BatchItemState.Verifying)
                throw new BatchWorkerFailureException(result, response.Success || contract.Matches(response) is false);
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; null fails because the null-conditional
        /// length is not 64.
        /// </summary>
        private static bool IsSha256(string? value) => value?.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F' or >= 'a' and <= 'f');
    }

    private sealed class SessionReceiptVerifier(string originalPath, SessionSigner signer) : IStagedFileVerifier
    {
        public async Task VerifyAsync(string stagedPath, CancellationToken cancellationToken)
        {
            // Verification depends on SignAsync having run first; without a stored response it
            // fails as an invalid frame.
            var response = signer.Response ?? throw new WorkerProtocolException("invalid_frame", "The worker returned no signing receipt.");
            var originalHash = await HashAsync(originalPath, cancellationToken).ConfigureAwait(false);
            var stagedHash = await HashAsync(stagedPath, cancellationToken).ConfigureAwait(false);
            // Comparison ignores case because Convert.ToHexString gives uppercase while the
            // receipt may use lowercase hex.
            if (!string.Equals(response.OriginalSha256, originalHash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(response.StagedSha256, stagedHash, StringComparison.OrdinalIgnoreCase))
                throw new BatchWorkerFailureException(signer.Result ?? new BatchWorkerSigningResult(response), true);
        }

        private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }
    }

    private sealed class BatchWorkerFailureException(BatchWorkerSigningResult result, bool isMisleadingSuccess) : Exception("The worker returned a typed signing failure.")
    {
        public BatchWorkerSigningResult Result { get; } = result;
        public WorkerResponse Response => Result.Response;
        /// <summary>
        /// True for responses that claimed or resembled success but did not hold up, false for a
        /// conclusive worker failure.
        /// </summary>
        public bool IsMisleadingSuccess { get; } = isMisleadingSuccess;
    }
    private sealed class BatchWorkerSkipException(BatchWorkerSigningResult result) : Exception("The Worker reported an authoritative existing-signature skip.")
    {
        public BatchWorkerSigningResult Result { get; } = result;
        public WorkerResponse Response => Result.Response;
    }

    private void OnProgress(BatchItem item, bool isDual, BatchWorkerPhase phase)
    {
        // Allowed moves: a repeated primary phase is ignored, SigningSecondary only follows
        // SigningPrimary in dual mode, and Verifying follows the last signing phase; anything else
        // throws.
        switch (phase)
        {
            case BatchWorkerPhase.SigningPrimary when item.State == BatchItemState.SigningPrimary:
                return;
            case BatchWorkerPhase.SigningSecondary when isDual && item.State == BatchItemState.SigningPrimary:
                ReportRuntimeEvent("signing-secondary-enter", item, worker?.ProcessId);
                Transition(item, BatchItemState.SigningSecondary);
                return;
            // The condition groups as (single and SigningPrimary) or (dual and SigningSecondary);
            // for example a dual plan reporting Verifying while still SigningPrimary falls to the
            // default and throws.
            case BatchWorkerPhase.Verifying when !isDual && item.State == BatchItemState.SigningPrimary || isDual && item.State == BatchItemState.SigningSecondary:
                ReportRuntimeEvent("verifying-enter", item, worker?.ProcessId);
                Transition(item, BatchItemState.Verifying);
                return;
            default:
                throw new WorkerProtocolException("invalid_frame", "The worker emitted an invalid signing phase transition.");
        }
    }

    private static bool TryValidateExecutableRequest(BatchItemRequest request, out SigningPlan? plan, out BatchResultCode error)
    {
        plan = null;
        // Checks run in order: the plan must parse, its subject must equal the intake subject, and
        // both paths must carry the planned extension.
        var parsed = SigningPlanJson.Parse(request.SigningPlanJson);
        if (!parsed.IsSuccess) { error = BatchResultCode.InvalidSigningPlan; return false; }
        var candidate = parsed.Value!;
        if (!MatchesSubject(request.File.Subject.PolicySubject, candidate.Subject))
        { error = BatchResultCode.InvalidSigningPlan; return false; }
        // Path extensions compare without regard to case, so a file ending in .EXE matches a
        // planned .exe, while MatchesSubject compares the extensions exactly.
        if (!MatchesPathExtension(request.File.OriginalPath, candidate.Subject.Extension)
            || !MatchesPathExtension(request.File.DestinationPath, candidate.Subject.Extension))
        { error = BatchResultCode.UnsupportedFileType; return false; }
        // On success error carries Published, and callers should read it only when the method
        // returns false.
        plan = candidate; error = BatchResultCode.Published; return true;
    }

    private static bool MatchesSubject(SigningSubject intake, SigningSubject planned) => intake.FormatFamily == planned.FormatFamily && intake.Capability == planned.Capability && string.Equals(intake.Extension, planned.Extension, StringComparison.Ordinal);

    private static bool MatchesPathExtension(string path, string expectedExtension) => string.Equals(Path.GetExtension(path), expectedExtension, StringComparison.OrdinalIgnoreCase);

    private void PrepareResume(SigningBatch batch, bool retryFailed)
    {
        foreach (var item in batch.Items)
            if (item.State is BatchItemState.PausedProvider or BatchItemState.PausedTimestamp || (retryFailed && item.State == BatchItemState.Failed))
                Transition(item, BatchItemState.Ready);
    }

    private void RecoverAbandonedStaging(SigningBatch batch)
    {
        var removed = 0;
        var skipped = 0;
        // Output roots are deduplicated without regard to case, so items sharing a root that
        // differs only in letter case trigger one recovery.
        foreach (var outputRoot in batch.Items.Select(item => item.Request.File.OutputRoot).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var receipt = TransactionalStaging.Recover(outputRoot);
            removed += receipt.RemovedAttemptCount;
            skipped += receipt.SkippedAttemptCount;
        }
        // The counts are summed across all roots and replace the previous receipt.
        LastRecoveryReceipt = new StagingRecoveryReceipt(removed, skipped);
    }

    private async Task CompleteWorkerAsync()
    {
        if (worker is null) return;
        var completed = worker;
        // The field is cleared before awaiting, so a cancel or dispose arriving meanwhile finds no
        // worker, and the session is disposed even if completion throws.
        worker = null;
        // CancellationToken.None lets an orderly completion finish instead of being cut short by
        // the run's token.
        try { await completed.CompleteAsync(CancellationToken.None).ConfigureAwait(false); }
        finally { await completed.DisposeAsync().ConfigureAwait(false); }
    }

    private async Task TerminateWorkerAsync()
    {
        if (worker is null) return;
        var terminated = worker;
        worker = null;
        // Same handoff as CompleteWorkerAsync, but the process is ended by force instead of asked
        // to finish.
        try { await terminated.TerminateAsync().ConfigureAwait(false); }
        finally { await terminated.DisposeAsync().ConfigureAwait(false); }
    }

    private void CancelNonTerminalItems(SigningBatch batch, BatchItem? activeItem = null, string? activeOriginalSha256 = null)
    {
        foreach (var item in batch.Items)
            if (item.State is not BatchItemState.Published and not BatchItemState.SkippedAlreadySigned and not BatchItemState.Failed and not BatchItemState.Cancelled && BatchItemStateMachine.CanTransition(item.State, BatchItemState.Cancelled))
                Finish(item, BatchItemState.Cancelled, BatchResultCode.Cancelled, ReferenceEquals(item, activeItem) ? activeOriginalSha256 : null);
    }

    private void Finish(BatchItem item, BatchItemState state, BatchResultCode code, string? originalSha256 = null, string? publishedSha256 = null, string? attemptId = null, int? workerProcessId = null, int? hResult = null, WorkerLaunchDiagnostic? launchDiagnostic = null, WorkerResponse? signingDiagnostic = null, string? workerStderrTail = null, bool workerStderrTruncated = false)
    {
        // The state changes first, then the receipt is recorded, then listeners are told, so
        // handlers see the receipt for the new state.
        item.Transition(state);
        item.Record(new BatchItemReceipt(item.Request.ItemId, state, code, item.Request.File.OriginalPath, item.Request.File.DestinationPath, originalSha256, publishedSha256, attemptId, workerProcessId, hResult, launchDiagnostic, signingDiagnostic, workerStderrTail, workerStderrTruncated));
        StateChanged?.Invoke(this, new BatchItemStateChangedEventArgs(item));
    }

    private void Transition(BatchItem item, BatchItemState state)
    {
        item.Transition(state);
        StateChanged?.Invoke(this, new BatchItemStateChangedEventArgs(item));
    }

    private void ReportRuntimeEvent(string runtimeEvent, BatchItem item, int? processId = null, WorkerLaunchDiagnostic? diagnostic = null)
    {
        runtimeEventSink?.Invoke(runtimeEvent, item.Request.ItemId, processId);
        diagnosticRuntimeEventSink?.Invoke(runtimeEvent, item.Request.ItemId, processId, diagnostic);
    }

    /// <summary>
    /// Provider and certificate problems pause an item, and so does a missing timestamp service;
    /// PrepareResume later returns both paused states to Ready, while unknown codes end as Failed.
    /// </summary>
    private static BatchItemState ClassifyFailureState(WorkerResponse response) => response.Code switch
    {
        "provider_cancelled" or "certificate_not_found" or "certificate_has_no_private_key" => BatchItemState.PausedProvider,
        "timestamp_unavailable" => BatchItemState.PausedTimestamp,
        "cancelled" => BatchItemState.Cancelled,
        _ => BatchItemState.Failed,
    };

    /// <summary>
    /// Pipeline errors without a specific result code are reported as WorkerFailure.
    /// </summary>
    private static BatchResultCode MapPipelineFailure(FilePipelineError error) => error switch
    {
        FilePipelineError.OriginalChanged => BatchResultCode.OriginalChanged,
        FilePipelineError.DestinationCollision => BatchResultCode.DestinationCollision,
        FilePipelineError.CleanupFailed => BatchResultCode.CleanupFailed,
        FilePipelineError.OutputSaveFailed => BatchResultCode.OutputSaveFailed,
        _ => BatchResultCode.WorkerFailure,
    };

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
