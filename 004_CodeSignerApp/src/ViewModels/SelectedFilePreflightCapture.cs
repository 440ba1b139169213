/*
 * An immutable positional record whose value equality compares the item id, all five generation
 * counters and the operation id together.
 */
namespace CodeSigner.App.ViewModels;

internal sealed record SelectedFilePreflightCapture(
    string ItemId,
    long RowGeneration,
    long ConfigGeneration,
    long OutputGeneration,
    long ReadinessGeneration,
    long ValidationGeneration,
    string OperationId);
