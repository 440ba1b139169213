/*
 * Issues attempt contexts whose generations rise per item, and decides whether an incoming
 * progress update still belongs to the item's current attempt. The factory's Next keeps a per-item
 * count under a lock and pairs each new count with a fresh random operation id. The registry keeps
 * one entry per item holding the active context and Completed and Tombstoned flags. Callers
 * register an item once with RegisterLiveItem, call Begin with each new context, call Complete
 * when that attempt ends, and call Tombstone when the item leaves the queue. Classify then maps
 * each BatchProgressUpdate to a disposition without changing any state.
 */
namespace CodeSigner.App.Services;

/// <summary>
/// Creates monotonically ordered attempt contexts for queue items.
/// </summary>
public sealed class ExecutionAttemptContextFactory
{
    /// <summary>
    /// Serializes Next, so two concurrent calls for the same item cannot read the same count and
    /// issue equal generations.
    /// </summary>
    private readonly object sync = new();
    private readonly Dictionary<string, long> generations =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Creates the next per-queue-item attempt context.
    /// </summary>
    public ExecutionAttemptContext Next(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        lock (sync)
        {
            // For an unseen item TryGetValue leaves current at 0, so its first context gets
            // generation 1.
            generations.TryGetValue(itemId, out long current);
            // checked makes an overflow past long.MaxValue throw OverflowException rather than
            // wrap to a negative generation.
            long next = checked(current + 1);
            generations[itemId] = next;
            // The "N" format gives 32 lowercase hex digits, which is exactly what the context
            // constructor demands.
            return new ExecutionAttemptContext(
                itemId,
                Guid.NewGuid().ToString("N"),
                next);
        }
    }
}

/// <summary>
/// Tracks per-item execution generations and classifies progress events
/// against them.
/// </summary>
public sealed class ExecutionAttemptRegistry
{
    /// <summary>
    /// Keyed by ordinal item id. No method removes entries, so a tombstoned id stays known and its
    /// late updates classify as IgnoreTombstoned rather than as a contract violation.
    /// </summary>
    private readonly Dictionary<string, AttemptRegistration> registrations =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Registers one live queue item.
    /// </summary>
    public void RegisterLiveItem(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        // TryAdd fails for any existing entry, tombstoned ones included, so a removed id can never
        // be registered again.
        if (!registrations.TryAdd(itemId, new AttemptRegistration()))
        {
            throw new InvalidOperationException(
                "The execution item is already registered.");
        }
    }

    /// <summary>
    /// Activates one operator-or-automation intention and supersedes the prior generation.
    /// </summary>
    public void Begin(ExecutionAttemptContext attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        AttemptRegistration registration = GetLive(attempt.ItemId);
        // The first Begin on an item accepts any generation, but later calls must raise it
        // strictly. For example, with active generation 3, a context at 3 or 2 throws and a
        // context at 4 or 7 is accepted.
        if (registration.Active is not null &&
            attempt.ExecutionGeneration <= registration.Active.ExecutionGeneration)
        {
            throw new InvalidOperationException(
                "Execution generations must increase for each row.");
        }

        registration.Active = attempt;
        // Clearing the flag lets the new generation's updates Apply even though the previous
        // attempt had completed.
        registration.Completed = false;
    }

    /// <summary>
    /// Marks a generation complete so its trailing operation event is stale.
    /// </summary>
    public void Complete(ExecutionAttemptContext attempt)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        AttemptRegistration registration = GetLive(attempt.ItemId);
        // This is record value equality, so a separate instance with the same item, operation id
        // and generation still matches, while a superseded context throws.
        if (!Equals(registration.Active, attempt))
        {
            throw new InvalidOperationException(
                "Only the active execution attempt can be completed.");
        }

        registration.Completed = true;
    }

    /// <summary>
    /// Removes one item while preserving its last generation tombstone for
    /// late callback suppression.
    /// </summary>
    public void Tombstone(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        // Tombstoning an id that was never registered creates its entry, so its later updates are
        // ignored instead of being reported as violations; tombstoning twice changes nothing.
        if (!registrations.TryGetValue(itemId, out AttemptRegistration? registration))
        {
            registration = new AttemptRegistration();
            registrations.Add(itemId, registration);
        }

        registration.Tombstoned = true;
    }

    /// <summary>
    /// Classifies one adapter observation against the latest queue-item
    /// generation.
    /// </summary>
    public ExecutionProgressDisposition Classify(BatchProgressUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // No entry at all means the adapter reported an id that was never registered here.
        if (!registrations.TryGetValue(update.ItemId, out AttemptRegistration? registration))
        {
            return ExecutionProgressDisposition.AdapterContractViolation;
        }

        if (registration.Tombstoned)
        {
            return ExecutionProgressDisposition.IgnoreTombstoned;
        }

        ExecutionAttemptContext? active = registration.Active;
        // Registered but never begun, so no attempt exists that could have produced this update.
        if (active is null)
        {
            return ExecutionProgressDisposition.AdapterContractViolation;
        }

        // With active generation 5, an update at 4 is stale and ignored, an update at 6 claims an
        // attempt never begun and counts as a violation, and an update at 5 goes on to the
        // operation check.
        if (update.Attempt.ExecutionGeneration < active.ExecutionGeneration)
        {
            return ExecutionProgressDisposition.IgnoreStaleGeneration;
        }

        if (update.Attempt.ExecutionGeneration > active.ExecutionGeneration)
        {
            return ExecutionProgressDisposition.AdapterContractViolation;
        }

        // Same generation but a different id. One case is an update from the single-run
        // BatchProgressUpdate constructor: it always uses generation 1 with a random id, so
        // against an active generation 1 it lands here.
        if (!string.Equals(
            update.Attempt.OperationId,
            active.OperationId,
            StringComparison.Ordinal))
        {
            return ExecutionProgressDisposition.IgnoreWrongOperation;
        }

        // Completed is consulted only after the update matches the active attempt exactly, and a
        // tombstone outranks every other outcome.
        return registration.Completed
            ? ExecutionProgressDisposition.IgnoreCompleted
            : ExecutionProgressDisposition.Apply;
    }

    private AttemptRegistration GetLive(string itemId)
    {
        // Begin and Complete throw for a tombstoned item even though its entry is kept.
        if (!registrations.TryGetValue(itemId, out AttemptRegistration? registration) ||
            registration.Tombstoned)
        {
            throw new InvalidOperationException(
                "The execution item is not registered as live.");
        }

        return registration;
    }

    /// <summary>
    /// Mutable per-item state; only the registry's own methods change it.
    /// </summary>
    private sealed class AttemptRegistration
    {
        /// <summary>
        /// Gets or sets the currently accepted attempt context.
        /// </summary>
        public ExecutionAttemptContext? Active { get; set; }

        /// <summary>
        /// Gets or sets whether the active generation has completed.
        /// </summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Gets or sets whether the row has been removed.
        /// </summary>
        public bool Tombstoned { get; set; }
    }
}
