/*
 * Counts of staging attempts removed and skipped.
 */
namespace CodeSigner.Windows.Files
{
    public sealed record StagingRecoveryReceipt(int RemovedAttemptCount, int SkippedAttemptCount);
}
