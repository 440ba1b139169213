/*
 * Lists each state a batch item can hold, from pending through signing to settled or paused
 * outcomes.
 */
namespace CodeSigner.Windows.Batch;

/// <summary>Lifecycle state of a single batch item.</summary>
public enum BatchItemState
{
    Pending = 0,
    Ready = 1,
    SigningPrimary = 2,
    SigningSecondary = 3,
    Verifying = 4,
    Published = 5,
    SkippedAlreadySigned = 6,
    Failed = 7,
    PausedProvider = 8,
    PausedTimestamp = 9,
    Cancelled = 10,
    Indeterminate = 11,
}
