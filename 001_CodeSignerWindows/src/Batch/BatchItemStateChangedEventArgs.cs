/*
 * Event data carrying the batch item whose state changed.
 */
namespace CodeSigner.Windows.Batch;

public sealed class BatchItemStateChangedEventArgs : EventArgs
{
    public BatchItemStateChangedEventArgs(BatchItem item)
    {
        Item = item;
    }

    public BatchItem Item { get; }
}
