namespace CodeSigner.App.Services;

/// <summary>
/// Enumerates deterministic handling outcomes for a batch progress event.
/// </summary>
public enum ExecutionProgressDisposition
{
    /// <summary>
    /// Applies the update to the current queue item.
    /// </summary>
    Apply,

    /// <summary>
    /// Ignores an event bound to an older queue-item generation.
    /// </summary>
    IgnoreStaleGeneration,

    /// <summary>
    /// Ignores an event bound to a different start operation.
    /// </summary>
    IgnoreWrongOperation,

    /// <summary>
    /// Ignores an event after its active generation was completed.
    /// </summary>
    IgnoreCompleted,

    /// <summary>
    /// Ignores an event for an item removed from the queue.
    /// </summary>
    IgnoreTombstoned,

    /// <summary>
    /// Reports an adapter defect or impossible generation sequence.
    /// </summary>
    AdapterContractViolation
}
