/*
 * Declares what the UI needs from a batch signing backend: a progress event, start, resume, prune
 * and cancel operations, and runtime-event properties that default to null. The two
 * default-implemented overloads let the caller supply its own ExecutionAttemptContext. Each calls
 * the plain overload the implementation provides, then rewraps the returned update with the
 * caller's context, keeping its State and Receipt. The returned update therefore carries the
 * generation and operation id the registry holds for that row.
 */
using CodeSigner.Windows.Batch;

namespace CodeSigner.App.Services;

/// <summary>
/// Defines the batch queue adapter used by the WPF UI.
/// </summary>
public interface IBatchAdapter : IAsyncDisposable
{
    /// <summary>
    /// Occurs when worker progress updates an item.
    /// </summary>
    event EventHandler<BatchProgressChangedEventArgs>? ProgressChanged;

    /// <summary>
    /// Enqueues a request and starts processing.
    /// </summary>
    /// <param name="request">Batch item request.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <returns>The initial attempt-bound queue update.</returns>
    Task<BatchProgressUpdate> RunAsync(
        BatchItemRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Enqueues a request with a caller-owned attempt identity.
    /// </summary>
    public async Task<BatchProgressUpdate> RunAsync(
        BatchItemRequest request,
        ExecutionAttemptContext attempt,
        CancellationToken cancellationToken)
    {
        // Checked before anything is enqueued, so a null attempt never starts work.
        ArgumentNullException.ThrowIfNull(attempt);
        // Ordinal match, the same comparison the registry keys on. A context for another item
        // would tie this row's update to the wrong generation.
        if (!string.Equals(
            request.ItemId,
            attempt.ItemId,
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The execution attempt must match the request item.",
                nameof(attempt));
        }

        // As default interface members, these overloads are reachable only through a reference
        // typed as IBatchAdapter.
        BatchProgressUpdate update = await RunAsync(
            request,
            cancellationToken).ConfigureAwait(false);
        // Only the returned update is rewrapped; updates raised through ProgressChanged do not
        // pass through this method.
        return new BatchProgressUpdate(attempt, update.State, update.Receipt);
    }

    /// <summary>
    /// Resumes processing.
    /// </summary>
    /// <param name="itemId">Optional batch item identifier for a targeted
    /// source-change retry.</param>
    /// <param name="retryFailed">Whether to retry failed items.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <returns>The initial attempt-bound queue update.</returns>
    Task<BatchProgressUpdate> ResumeAsync(
        string? itemId,
        bool retryFailed,
        CancellationToken cancellationToken);

    /// <summary>
    /// Resumes one caller-owned queue-item attempt.
    /// </summary>
    public async Task<BatchProgressUpdate> ResumeAsync(
        ExecutionAttemptContext attempt,
        bool retryFailed,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // Passing attempt.ItemId always selects the targeted single-item form of the plain
        // overload, never the null form.
        BatchProgressUpdate update = await ResumeAsync(
            attempt.ItemId,
            retryFailed,
            cancellationToken).ConfigureAwait(false);
        // As in RunAsync, the state and receipt come from the implementation and the attempt comes
        // from the caller.
        return new BatchProgressUpdate(attempt, update.State, update.Receipt);
    }

    /// <summary>
    /// Retains only current queue items while preserving terminal
    /// completed/failed/cancelled receipts.
    /// </summary>
    /// <param name="itemIds">Current queue item identifiers.</param>
    void PruneItems(IReadOnlyCollection<string> itemIds);

    /// <summary>
    /// Cancels a batch item.
    /// </summary>
    /// <param name="itemId">Batch item identifier.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    Task CancelAsync(string itemId, CancellationToken cancellationToken);

    /// <summary>
    /// Gets the path of the live runtime event log when the adapter
    /// provides one; otherwise <see langword="null"/>.
    /// </summary>
    string? RuntimeEventLogPath => null;

    /// <summary>
    /// Gets the newest SDK or worker runtime event observed across runs.
    /// </summary>
    SigningRuntimeEvent? LastRuntimeEvent => null;

    /// <summary>
    /// Gets only the newest direct-SDK runtime event observed across runs.
    /// </summary>
    SigningRuntimeEvent? LastDiagnosticRuntimeEvent => null;
}
