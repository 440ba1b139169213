using CodeSigner.Windows.Batch;

namespace CodeSigner.App.Services;

/// <summary>
/// Represents one attempt-bound batch item transition.
/// </summary>
/// <param name="Attempt">Queue-item execution generation.</param>
/// <param name="State">Current item state.</param>
/// <param name="Receipt">Worker or adapter receipt envelope.</param>
public sealed record BatchProgressUpdate(
    ExecutionAttemptContext Attempt,
    BatchItemState State,
    BatchItemReceipt Receipt)
{
    /// <summary>
    /// Creates a single-run update over a fresh anonymous attempt context.
    /// </summary>
    public BatchProgressUpdate(
        string itemId,
        BatchItemState state,
        BatchItemReceipt receipt)
        : this(
            new ExecutionAttemptContext(itemId, Guid.NewGuid().ToString("N"), 1),
            state,
            receipt)
    {
    }

    /// <summary>
    /// Gets the queue item identifier.
    /// </summary>
    public string ItemId => Attempt.ItemId;
}

/// <summary>
/// Carries one progress update through the app abstraction boundary.
/// </summary>
/// <param name="update">Progress update.</param>
public sealed class BatchProgressChangedEventArgs(BatchProgressUpdate update)
    : EventArgs
{
    /// <summary>
    /// Gets the progress update.
    /// </summary>
    public BatchProgressUpdate Update { get; } = update;
}

/// <summary>
/// Identifies an item-context limitation in a batch adapter.
/// </summary>
public enum BatchAdapterItemContextError
{
    /// <summary>
    /// The supplied identifier does not satisfy queue-ID constraints.
    /// </summary>
    InvalidItemId,

    /// <summary>
    /// The identifier does not name a known worker batch item.
    /// </summary>
    UnknownItem,

    /// <summary>
    /// The identifier is already present in the adapter snapshot.
    /// </summary>
    DuplicateItem,

    /// <summary>
    /// The identifier names an item in a terminal lifecycle state.
    /// </summary>
    InactiveItem,

    /// <summary>
    /// An independent per-item operation is already running.
    /// </summary>
    OperationActive,
}

/// <summary>
/// Throws for malformed or unknown batch item context.
/// </summary>
/// <param name="error">Stable error category.</param>
/// <param name="message">Human-readable diagnostic.</param>
public sealed class BatchAdapterItemContextException(
    BatchAdapterItemContextError error,
    string message)
    : InvalidOperationException(message)
{
    /// <summary>
    /// Gets the stable error category.
    /// </summary>
    public BatchAdapterItemContextError Error { get; } = error;
}
