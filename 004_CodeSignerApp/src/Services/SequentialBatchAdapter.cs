/*
 * Runs one signing item at a time through a sequential orchestrator and keeps each item's batch
 * afterwards, so the same item can later be resumed, cancelled while active, or pruned. Run and
 * resume first register the item as the single active operation under a lock, then run the
 * orchestrator inside a wrapper that logs start and outcome events and watches for stalls, and
 * finally clear the active state. Orchestrator state changes come back through OnStateChanged,
 * which checks them against the active attempt, logs any failure diagnostic and raises
 * ProgressChanged. The most recent diagnostic event is kept in volatile fields that each run
 * clears at its start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CodeSigner.Windows.Batch;

namespace CodeSigner.App.Services;

internal sealed class SequentialBatchAdapter : IBatchAdapter, IAsyncDisposable
{
    public SequentialBatchAdapter(string workerPath, SigningRuntimeEventLog? runtimeEventLog = null, TimeSpan? stallThreshold = null)
    {
        _runtimeEventLog = runtimeEventLog;
        _stallThreshold = stallThreshold ?? DefaultStallThreshold;
        // Zero, negative and infinite thresholds are rejected here, before any orchestrator is
        // created.
        if (_stallThreshold <= TimeSpan.Zero || _stallThreshold == Timeout.InfiniteTimeSpan) throw new ArgumentOutOfRangeException(nameof(stallThreshold));
        // The diagnostic callback is wired only when a runtime log exists, so without one the
        // orchestrator gets null and worker launch diagnostics are not recorded here.
        _orchestrator = new SequentialBatchOrchestrator(
            new ProcessBatchWorkerSessionFactory(workerPath),
            TimeSpan.FromMinutes(5),
            null,
            runtimeEventLog is null ? null : WriteRuntimeDiagnosticEvent);
        _orchestrator.StateChanged += OnStateChanged;
    }

    /// <summary>
    /// Accepts an already built orchestrator and an optional callback that runs after a run
    /// operation is registered and before the orchestrator starts.
    /// </summary>
    internal SequentialBatchAdapter(SequentialBatchOrchestrator orchestrator, SigningRuntimeEventLog? runtimeEventLog = null, TimeSpan? stallThreshold = null, Action? operationPublished = null)
    {
        _orchestrator = orchestrator ?? throw new ArgumentNullException(nameof(orchestrator));
        _runtimeEventLog = runtimeEventLog;
        _operationPublished = operationPublished;
        _stallThreshold = stallThreshold ?? DefaultStallThreshold;
        if (_stallThreshold <= TimeSpan.Zero || _stallThreshold == Timeout.InfiniteTimeSpan) throw new ArgumentOutOfRangeException(nameof(stallThreshold));
        _orchestrator.StateChanged += OnStateChanged;
    }

    public event EventHandler<BatchProgressChangedEventArgs>? ProgressChanged;
    public string? RuntimeEventLogPath => _runtimeEventLog?.Path;
    public SigningRuntimeEvent? LastRuntimeEvent => _runtimeEventLog?.LastEvent;
    public SigningRuntimeEvent? LastDiagnosticRuntimeEvent
    {
        // Read without the lock, so it pairs with the volatile writes in OnStateChanged,
        // WriteRuntimeDiagnosticEvent and RunObservedAsync.
        get => Volatile.Read(ref _lastDiagnosticRuntimeEvent);
    }

    public async Task<BatchProgressUpdate> RunAsync(BatchItemRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateItemId(request.ItemId, nameof(request));
        // A fresh attempt gets a 32-digit hex id from the "N" format and attempt number 1.
        var attempt = new ExecutionAttemptContext(request.ItemId, Guid.NewGuid().ToString("N"), 1);
        return await RunAsync(request, attempt, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BatchProgressUpdate> RunAsync(BatchItemRequest request, ExecutionAttemptContext attempt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(attempt);
        ValidateItemId(request.ItemId, nameof(request));
        EnsureAttemptMatchesItem(attempt, request.ItemId);
        // Registers the new batch as retained and active; the finally block clears only the active
        // state, so the batch stays retained for ResumeAsync or PruneItems.
        var batch = BeginRunOperation(request, attempt);
        try
        {
            // Runs after registration, so the item is already active and CancelAsync can find it.
            _operationPublished?.Invoke();
            await RunObservedAsync(() => _orchestrator.RunAsync(batch, cancellationToken), batch, cancellationToken).ConfigureAwait(false);
            // Throws if the retained entry for the item was replaced or removed while the
            // operation ran.
            EnsureRetainedBatch(request.ItemId, batch);
            return LastUpdate(batch, attempt);
        }
        finally { ExitBatchOperation(); }
    }

    public async Task<BatchProgressUpdate> ResumeAsync(string itemId, bool retryFailed, CancellationToken cancellationToken)
    {
        ValidateItemId(itemId, nameof(itemId));
        var attempt = new ExecutionAttemptContext(itemId, Guid.NewGuid().ToString("N"), 1);
        return await ResumeAsync(attempt, retryFailed, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BatchProgressUpdate> ResumeAsync(ExecutionAttemptContext attempt, bool retryFailed, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        var itemId = attempt.ItemId;
        ValidateItemId(itemId, nameof(itemId));
        // Resume reuses the batch retained by an earlier run and throws UnknownItem when there is
        // none.
        var batch = BeginResumeOperation(attempt);
        try
        {
            await RunObservedAsync(() => _orchestrator.ResumeAsync(batch, retryFailed, cancellationToken), batch, cancellationToken).ConfigureAwait(false);
            EnsureRetainedBatch(itemId, batch);
            return LastUpdate(batch, attempt);
        }
        finally { ExitBatchOperation(); }
    }

    public void PruneItems(IReadOnlyCollection<string> itemIds)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        if (itemIds.Count == 0) return;
        // Duplicates show up as a smaller set: for ["a","a"] the set holds 1 entry against a count
        // of 2, which raises InvalidItemId.
        var ids = new HashSet<string>(itemIds, StringComparer.Ordinal);
        if (ids.Count != itemIds.Count || ids.Any(string.IsNullOrWhiteSpace))
            throw ItemContextError(BatchAdapterItemContextError.InvalidItemId, "Pruned batch item identifiers must be present and unique.");
        lock (_batchStateSync)
        {
            ThrowIfBatchOperationActive();
            // Every id is checked before any is removed, so pruning removes all requested items or
            // none.
            if (ids.Any(itemId => !_retainedBatches.ContainsKey(itemId)))
                throw ItemContextError(BatchAdapterItemContextError.UnknownItem, "No retained signing context exists for every item requested for pruning.");
            foreach (var itemId in ids) _retainedBatches.Remove(itemId);
        }
    }

    public async Task CancelAsync(string itemId, CancellationToken cancellationToken)
    {
        ValidateItemId(itemId, nameof(itemId));
        cancellationToken.ThrowIfCancellationRequested();
        SigningBatch batch;
        lock (_batchStateSync)
        {
            // Only the item of the operation running now can be cancelled; the batch is looked up
            // under the lock, but the orchestrator is awaited outside it.
            if (!string.Equals(_activeItemId, itemId, StringComparison.Ordinal))
                throw ItemContextError(BatchAdapterItemContextError.InactiveItem, $"Item '{itemId}' is not the active signing operation.");
            batch = GetRetainedBatchLocked(itemId);
        }
        await _orchestrator.CancelAsync(batch).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing before disposal means no state change raised while the orchestrator shuts
        // down reaches ProgressChanged.
        _orchestrator.StateChanged -= OnStateChanged;
        await _orchestrator.DisposeAsync().ConfigureAwait(false);
    }

    private void OnStateChanged(object? sender, BatchItemStateChangedEventArgs e)
    {
        // Each state change must match the active attempt and an item of its retained batch;
        // otherwise the exception is thrown from the orchestrator's event raising.
        var attempt = GetActiveAttempt(e.Item.Request.ItemId);
        if (!GetRetainedBatch(e.Item.Request.ItemId).Items.Contains(e.Item))
            throw new InvalidOperationException($"Batch progress referenced item '{e.Item.Request.ItemId}' outside the retained batch.");
        // Diagnostic precedence: the worker's signing diagnostic, then a launch diagnostic, then
        // an OutputSaveFailed result code, otherwise none.
        var diagnostic = e.Item.Receipt?.SigningDiagnostic is { } response
            ? SigningRuntimeDiagnostic.FromWorkerResponse(response, e.Item.Receipt.WorkerStderrTail, e.Item.Receipt.WorkerStderrTruncated, e.Item.Request.SigningPlanJson)
            : e.Item.Receipt?.LaunchDiagnostic is { } launchDiagnostic
                ? SigningRuntimeDiagnostic.FromWorkerLaunchDiagnostic(launchDiagnostic, e.Item.Request.OperationId)
                : e.Item.Receipt?.Code == BatchResultCode.OutputSaveFailed
                    ? SigningRuntimeDiagnostic.FromOutputSaveFailure(e.Item.Receipt.HResult, e.Item.Request.OperationId)
                : null;
        if (diagnostic is not null && _runtimeEventLog is not null)
        {
            var existing = Volatile.Read(ref _lastDiagnosticRuntimeEvent);
            var launch = e.Item.Receipt?.LaunchDiagnostic;
            // A launch failure that matches the previous worker-start-failed event for the same
            // item (reason, HResult, native error and exit code) writes no extra batch-failed
            // entry and keeps the earlier event as the last diagnostic.
            if (launch is not null && existing?.Event == "worker-start-failed"
                && string.Equals(Volatile.Read(ref _lastDiagnosticRuntimeEventItemId), e.Item.Request.ItemId, StringComparison.Ordinal)
                && string.Equals(existing.Reason, launch.ReasonCode, StringComparison.Ordinal)
                && existing.HResult == launch.HResult && existing.NativeErrorCode == launch.NativeErrorCode && existing.ExitCode == launch.ExitCode)
            {
                Volatile.Write(ref _lastDiagnosticRuntimeEvent, existing);
            }
            else if (_runtimeEventLog.Write("batch-failed", e.Item.Request.ItemId, e.Item.Receipt?.WorkerProcessId, signingDiagnostic: diagnostic))
            {
                Volatile.Write(ref _lastDiagnosticRuntimeEventItemId, e.Item.Request.ItemId);
                Volatile.Write(ref _lastDiagnosticRuntimeEvent, _runtimeEventLog.LastEvent);
            }
        }
        // Progress is raised for every state change, with or without a diagnostic.
        ProgressChanged?.Invoke(this, new BatchProgressChangedEventArgs(new BatchProgressUpdate(attempt, e.Item.State, e.Item.Receipt)));
    }

    private void EnsureRetainedBatch(string itemId, SigningBatch expected)
    {
        lock (_batchStateSync)
        {
            // Compares by reference, so a different batch stored under the same id still fails the
            // check.
            if (!_retainedBatches.TryGetValue(itemId, out var batch) || !ReferenceEquals(batch, expected))
                throw new InvalidOperationException("The retained signing context changed during the adapter operation.");
        }
    }

    private SigningBatch GetRetainedBatch(string itemId)
    {
        lock (_batchStateSync) return GetRetainedBatchLocked(itemId);
    }

    private SigningBatch GetRetainedBatchLocked(string itemId)
        => _retainedBatches.TryGetValue(itemId, out var batch)
            ? batch
            : throw ItemContextError(BatchAdapterItemContextError.UnknownItem, $"There is no retained signing context for item '{itemId}'.");

    /// <summary>
    /// A second run for an item that is still retained fails with DuplicateItem; the caller must
    /// resume it or prune it first.
    /// </summary>
    private SigningBatch BeginRunOperation(BatchItemRequest request, ExecutionAttemptContext attempt)
    {
        lock (_batchStateSync)
        {
            ThrowIfBatchOperationActive();
            if (_retainedBatches.ContainsKey(request.ItemId)) throw ItemContextError(BatchAdapterItemContextError.DuplicateItem, $"A retained signing context already exists for item '{request.ItemId}'.");
            var batch = new SigningBatch([request]);
            _retainedBatches.Add(request.ItemId, batch);
            _batchOperationActive = true;
            _activeItemId = request.ItemId;
            _activeAttempt = attempt;
            return batch;
        }
    }

    private SigningBatch BeginResumeOperation(ExecutionAttemptContext attempt)
    {
        lock (_batchStateSync)
        {
            ThrowIfBatchOperationActive();
            var itemId = attempt.ItemId;
            var batch = GetRetainedBatchLocked(itemId);
            _batchOperationActive = true;
            _activeItemId = itemId;
            _activeAttempt = attempt;
            return batch;
        }
    }

    private void ExitBatchOperation()
    {
        lock (_batchStateSync)
        {
            _activeItemId = null;
            _activeAttempt = null;
            _batchOperationActive = false;
        }
    }

    /// <summary>
    /// Callers must already hold _batchStateSync.
    /// </summary>
    private void ThrowIfBatchOperationActive()
    {
        if (_batchOperationActive)
        {
            throw ItemContextError(BatchAdapterItemContextError.OperationActive, "The retained signing contexts cannot change while an adapter operation is active.");
        }
    }

    private static void ValidateItemId(string itemId, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(itemId)) throw ItemContextError(BatchAdapterItemContextError.InvalidItemId, $"Parameter '{parameterName}' must contain an item identifier.");
    }

    private static void EnsureAttemptMatchesItem(ExecutionAttemptContext attempt, string itemId)
    {
        if (!string.Equals(attempt.ItemId, itemId, StringComparison.Ordinal)) throw new ArgumentException("The execution attempt must match the request item.", nameof(attempt));
    }

    private ExecutionAttemptContext GetActiveAttempt(string itemId)
    {
        lock (_batchStateSync)
        {
            if (_activeAttempt is null || !string.Equals(_activeAttempt.ItemId, itemId, StringComparison.Ordinal)) throw new InvalidOperationException("Batch progress did not match the active execution attempt.");
            return _activeAttempt;
        }
    }

    private static BatchAdapterItemContextException ItemContextError(BatchAdapterItemContextError error, string message)
        => new(error, message);

    private async Task RunObservedAsync(Func<Task<SigningBatch>> operation, SigningBatch batch, CancellationToken cancellationToken)
    {
        // Clearing these per operation means LastDiagnosticRuntimeEvent describes only the current
        // run.
        Volatile.Write(ref _lastDiagnosticRuntimeEvent, null);
        Volatile.Write(ref _lastDiagnosticRuntimeEventItemId, null);
        _runtimeEventLog?.Write("batch-start");
        // The linked source stops the stall monitor when either the caller cancels or the finally
        // block runs.
        using var stallCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var stallMonitor = _runtimeEventLog?.MonitorForStallAsync(_stallThreshold, stallCancellation.Token);
        try
        {
            await operation().ConfigureAwait(false);
            RecordBatchOutcome(batch);
        }
        catch (OperationCanceledException)
        {
            _runtimeEventLog?.Write("batch-cancelled");
            throw;
        }
        catch
        {
            // Any exception other than cancellation is logged as batch-failed and then rethrown
            // unchanged.
            _runtimeEventLog?.Write("batch-failed");
            throw;
        }
        finally
        {
            // The monitor is cancelled and awaited so it never outlives the operation; its own
            // cancellation exception is absorbed.
            stallCancellation.Cancel();
            if (stallMonitor is not null)
            {
                try { await stallMonitor.ConfigureAwait(false); }
                catch (OperationCanceledException) when (stallCancellation.IsCancellationRequested) { }
            }
        }
    }

    private void RecordBatchOutcome(SigningBatch batch)
    {
        // Cancellation outranks failure: one Cancelled item and one Failed item give
        // batch-cancelled; any other state counts as completed.
        var runtimeEvent = batch.Items.Any(item => item.State == BatchItemState.Cancelled)
            ? "batch-cancelled"
            : batch.Items.Any(item => item.State is BatchItemState.Failed)
                ? "batch-failed" : "batch-completed";
        _runtimeEventLog?.Write(runtimeEvent);
    }

    /// <summary>
    /// Receives launch diagnostics from the orchestrator and records them as the last diagnostic
    /// only if the write succeeded.
    /// </summary>
    private void WriteRuntimeDiagnosticEvent(string runtimeEvent, string itemId, int? processId, CodeSigner.Core.Worker.WorkerLaunchDiagnostic diagnostic)
    {
        if (_runtimeEventLog?.Write(runtimeEvent, itemId, processId, null, diagnostic) == true)
        {
            Volatile.Write(ref _lastDiagnosticRuntimeEventItemId, itemId);
            Volatile.Write(ref _lastDiagnosticRuntimeEvent, _runtimeEventLog.LastEvent);
        }
    }

    private static BatchProgressUpdate LastUpdate(SigningBatch batch, ExecutionAttemptContext attempt)
    {
        // Takes the last item; batches created here hold exactly one request.
        var item = batch.Items[^1];
        return new BatchProgressUpdate(attempt, item.State, item.Receipt);
    }

    private static readonly TimeSpan DefaultStallThreshold = TimeSpan.FromSeconds(30);
    private readonly SequentialBatchOrchestrator _orchestrator;
    private readonly SigningRuntimeEventLog? _runtimeEventLog;
    private readonly TimeSpan _stallThreshold;
    private readonly Action? _operationPublished;
    private bool _batchOperationActive;
    private string? _activeItemId;
    private ExecutionAttemptContext? _activeAttempt;
    /// <summary>
    /// Written and read only through Volatile, outside _batchStateSync.
    /// </summary>
    private SigningRuntimeEvent? _lastDiagnosticRuntimeEvent;
    private string? _lastDiagnosticRuntimeEventItemId;
    /// <summary>
    /// Guards the active-operation fields and _retainedBatches.
    /// </summary>
    private readonly object _batchStateSync = new();
    /// <summary>
    /// Retained batches survive between operations until PruneItems removes them; keys compare
    /// ordinally, so case matters.
    /// </summary>
    private readonly Dictionary<string, SigningBatch> _retainedBatches = new(StringComparer.Ordinal);
}
