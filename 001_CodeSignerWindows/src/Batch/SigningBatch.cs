/*
 * Tracks a non-empty batch of signing requests, one BatchItem per request, each holding its
 * current state, the states it has passed through and the receipts recorded for it. SigningBatch
 * checks requests on creation, reports whether any item is paused or all have finished, and
 * converts items to snapshots and back. Restore first requires every finished or paused snapshot
 * to end in a receipt that matches it, then rebuilds the items and resets any other state to
 * Pending. On a live item, Transition must reach a state before Record can store a receipt for it.
 */
using System.Collections.ObjectModel;
using CodeSigner.Core.Worker;

namespace CodeSigner.Windows.Batch;

public sealed class BatchItem
{
    /// <summary>
    /// States in the order they were entered; new items start with Pending, and Transition appends.
    /// </summary>
    private readonly List<BatchItemState> stateHistory;
    private readonly List<BatchItemReceipt> receipts;

    /// <summary>
    /// A new item starts Pending, with no receipts and a history holding only Pending.
    /// </summary>
    internal BatchItem(BatchItemRequest request)
        : this(request, BatchItemState.Pending, [], [BatchItemState.Pending])
    {
    }

    private BatchItem(
        BatchItemRequest request,
        BatchItemState state,
        IEnumerable<BatchItemReceipt> receipts,
        IEnumerable<BatchItemState> stateHistory)
    {
        Request = request ?? throw new ArgumentNullException(nameof(request));
        State = state;
        this.receipts = receipts.ToList();
        this.stateHistory = stateHistory.ToList();
    }

    public BatchItemRequest Request { get; }

    public BatchItemState State { get; private set; }

    /// <summary>
    /// Null until the first receipt is recorded, then always the most recently added one.
    /// </summary>
    public BatchItemReceipt? Receipt => receipts.Count == 0 ? null : receipts[^1];

    /// <summary>
    /// Wraps the live list rather than copying it, so a view taken earlier also shows receipts
    /// recorded later.
    /// </summary>
    public IReadOnlyList<BatchItemReceipt> Receipts =>
        new ReadOnlyCollection<BatchItemReceipt>(receipts);

    public IReadOnlyList<BatchItemState> StateHistory =>
        new ReadOnlyCollection<BatchItemState>(stateHistory);

    /// <summary>
    /// A finished or paused state is kept as saved. Any other state, Pending included, comes back
    /// as Pending, and the saved state stays first in the history. A snapshot saved in Pending
    /// yields the history Pending, Pending. Receipts carry over unchecked here;
    /// SigningBatch.Restore validates them first.
    /// </summary>
    internal static BatchItem Restore(BatchItemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var restoredState = snapshot.State is BatchItemState.Published or
            BatchItemState.SkippedAlreadySigned or
            BatchItemState.PausedProvider or BatchItemState.PausedTimestamp or
            BatchItemState.Cancelled or
            BatchItemState.Failed
            ? snapshot.State
            : BatchItemState.Pending;
        return new BatchItem(
            snapshot.Request,
            restoredState,
            snapshot.Receipts,
            restoredState == BatchItemState.Pending
                ? [snapshot.State, BatchItemState.Pending]
                : [restoredState]);
    }

    internal void Transition(BatchItemState next)
    {
        // BatchItemStateMachine decides which moves are allowed; a refused move leaves State and
        // the history unchanged.
        if (!BatchItemStateMachine.CanTransition(State, next))
            throw new InvalidOperationException(
                $"The batch transition {State} -> {next} is not allowed.");
        State = next;
        stateHistory.Add(next);
    }

    internal void Record(BatchItemReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // The receipt must carry this item's identifier, compared case-sensitively, and the state
        // the item is in now, so Transition to that state has to come first.
        if (!string.Equals(receipt.ItemId, Request.ItemId, StringComparison.Ordinal) ||
            receipt.State != State)
        {
            throw new InvalidOperationException(
                "The receipt does not match the current batch item state.");
        }
        receipts.Add(receipt);
    }
}

public sealed class SigningBatch
{
    private readonly IReadOnlyList<BatchItem> items;

    /// <summary>
    /// Rejects an empty sequence, a null request, a blank identifier or signing plan, a missing
    /// file, and repeated identifiers; under ordinal comparison "a1" and "A1" are distinct.
    /// </summary>
    public SigningBatch(IEnumerable<BatchItemRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        var values = requests.ToArray();
        if (values.Length == 0 || values.Any(item =>
                item is null ||
                string.IsNullOrWhiteSpace(item.ItemId) ||
                item.File is null ||
                string.IsNullOrWhiteSpace(item.SigningPlanJson)) ||
            values.Select(item => item.ItemId).Distinct(StringComparer.Ordinal).Count()
                != values.Length)
        {
            throw new ArgumentException(
                "Batch item identifiers, files, and signing plans must be present and unique.",
                nameof(requests));
        }
        items = new ReadOnlyCollection<BatchItem>(
            values.Select(request => new BatchItem(request)).ToArray());
    }

    private SigningBatch(IEnumerable<BatchItem> restoredItems)
    {
        items = new ReadOnlyCollection<BatchItem>(restoredItems.ToArray());
    }

    public IReadOnlyList<BatchItem> Items => items;

    /// <summary>
    /// True once any single item is PausedProvider or PausedTimestamp.
    /// </summary>
    public bool IsPaused => items.Any(item =>
        item.State is BatchItemState.PausedProvider or BatchItemState.PausedTimestamp);

    /// <summary>
    /// Only the four final states count, so one Pending or paused item keeps this false.
    /// </summary>
    public bool IsComplete => items.All(item =>
        item.State is BatchItemState.Published or BatchItemState.Failed or
            BatchItemState.SkippedAlreadySigned or BatchItemState.Cancelled);

    /// <summary>
    /// Receipts are copied into new arrays, so the snapshot does not change when receipts are
    /// recorded later.
    /// </summary>
    public IReadOnlyList<BatchItemSnapshot> Snapshot() => items
        .Select(item => new BatchItemSnapshot(
            item.Request,
            item.State,
            item.Receipts.ToArray()))
        .ToArray();

    /// <summary>
    /// Receipts are checked before any item is built, so one bad snapshot rejects the whole batch.
    /// An empty sequence passes the loop and is refused by the length check below.
    /// </summary>
    public static SigningBatch Restore(IEnumerable<BatchItemSnapshot> snapshots)
    {
        ArgumentNullException.ThrowIfNull(snapshots);
        var values = snapshots.ToArray();
        foreach (var snapshot in values) ValidateProtectedStateReceipt(snapshot);
        var restored = values.Select(BatchItem.Restore).ToArray();
        if (restored.Length == 0 ||
            restored.Select(item => item.Request.ItemId)
                .Distinct(StringComparer.Ordinal).Count() != restored.Length)
        {
            throw new ArgumentException(
                "A restored batch must contain unique item identifiers.", nameof(snapshots));
        }
        return new SigningBatch(restored);
    }

    /// <summary>
    /// States outside the six finished or paused ones return at once without a receipt. For those
    /// six, only the last receipt counts. It must name the same state and the same item, compared
    /// case-sensitively, and the same original and destination paths, compared case-insensitively.
    /// Its code must suit the state, and WorkerLaunchFailed also needs a launch diagnostic.
    /// </summary>
    private static void ValidateProtectedStateReceipt(BatchItemSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.State is not (BatchItemState.Published or
            BatchItemState.SkippedAlreadySigned or BatchItemState.PausedProvider or
            BatchItemState.PausedTimestamp or BatchItemState.Failed or BatchItemState.Cancelled))
        {
            return;
        }
        var receipt = snapshot.Receipts.Count == 0 ? null : snapshot.Receipts[^1];
        if (receipt is null || receipt.State != snapshot.State ||
            !string.Equals(receipt.ItemId, snapshot.Request.ItemId, StringComparison.Ordinal) ||
            !string.Equals(receipt.OriginalPath, snapshot.Request.File.OriginalPath,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(receipt.DestinationPath, snapshot.Request.File.DestinationPath,
                StringComparison.OrdinalIgnoreCase) ||
            !HasCompatibleCode(snapshot.State, receipt.Code) ||
            (receipt.Code == BatchResultCode.WorkerLaunchFailed &&
             receipt.LaunchDiagnostic is null))
        {
            throw new ArgumentException(
                "A terminal or paused batch snapshot must contain an exact matching receipt.",
                nameof(snapshot));
        }
    }

    /// <summary>
    /// Each state accepts one code, except Failed, which accepts any listed failure code. So Failed
    /// with WorkerTimedOut passes, while Cancelled with AlreadySigned fails; other states give
    /// false.
    /// </summary>
    private static bool HasCompatibleCode(BatchItemState state, BatchResultCode code) => state switch
    {
        BatchItemState.Published => code == BatchResultCode.Published,
        BatchItemState.SkippedAlreadySigned => code == BatchResultCode.AlreadySigned,
        BatchItemState.PausedProvider => code == BatchResultCode.ProviderUnavailable,
        BatchItemState.PausedTimestamp => code == BatchResultCode.TimestampUnavailable,
        BatchItemState.Cancelled => code == BatchResultCode.Cancelled,
        BatchItemState.Failed => code is
            BatchResultCode.UnsupportedFileType or BatchResultCode.InvalidSigningPlan or
            BatchResultCode.WorkerFailure or BatchResultCode.WorkerLaunchFailed or
            BatchResultCode.WorkerCrashed or BatchResultCode.WorkerTimedOut or
            BatchResultCode.WorkerProtocolFailure or BatchResultCode.MisleadingWorkerSuccess or
            BatchResultCode.OriginalChanged or BatchResultCode.DestinationCollision or
            BatchResultCode.CleanupFailed or BatchResultCode.OutputSaveFailed,
        _ => false,
    };
}
