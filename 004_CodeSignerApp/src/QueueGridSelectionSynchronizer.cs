/*
 * Keeps a WPF DataGrid's multi-selection, the view model's current item and each row's IsSelected
 * flag in agreement. SynchronizeAsync handles changes that start in the grid: it copies membership
 * to the rows, and unless Ctrl or Shift is held it asks the view model to make the grid's selected
 * row current. It then snaps the grid back to whatever the view model accepted.
 * SynchronizeCurrentItem goes the other way, pushing the view model's current item into the grid
 * while keeping the rest of the batch selected. The two methods share a generation counter, which
 * lets an older async call notice it was overtaken, and a restoring flag, which silences the
 * selection events raised by this class's own writes.
 */
using System.Windows.Input;
using CodeSigner.App.ViewModels;

namespace CodeSigner.App;

/// <summary>
/// Reconciles the queue grid's multi-selection with the authoritative current workflow item.
/// Unknown selection projections are discarded before one canonical candidate resolves currentness.
/// </summary>
internal sealed class QueueGridSelectionSynchronizer
{
    private readonly System.Windows.Controls.DataGrid queueGrid;
    private readonly SigningWorkbenchViewModel viewModel;
    /// <summary>
    /// Both entry points increment this. An async call compares its captured value after its await
    /// and drops its restore step if any newer synchronization started in between.
    /// </summary>
    private long selectionGeneration;
    /// <summary>
    /// True only while this class writes the grid's selection. Selection-changed handlers that call
    /// back in during that time return at once instead of recursing.
    /// </summary>
    private bool isRestoringSelection;

    public QueueGridSelectionSynchronizer(
        System.Windows.Controls.DataGrid queueGrid,
        SigningWorkbenchViewModel viewModel)
    {
        this.queueGrid = queueGrid;
        this.viewModel = viewModel;
    }

    /// <summary>
    /// Reprojects one externally supplied current row while retaining known batch membership.
    /// This synchronous path is for bounded deterministic external current selections.
    /// </summary>
    internal void SynchronizeCurrentItem()
    {
        if (isRestoringSelection)
        {
            return;
        }

        // Bumping the generation makes any SynchronizeAsync still awaiting SetCurrentItemAsync
        // discard its outcome.
        Interlocked.Increment(ref this.selectionGeneration);
        var intendedCurrent = this.viewModel.CurrentItem;
        if (ReferenceEquals(this.queueGrid.SelectedItem, intendedCurrent)
            && ReferenceEquals(this.queueGrid.CurrentItem, intendedCurrent))
        {
            return;
        }

        // Snapshot taken before SelectedItem is assigned, because assigning SelectedItem on a
        // multi-select grid replaces the whole selection. Rows that are no longer in
        // viewModel.Rows are left out so they are not re-added.
        var intendedSelection = this.queueGrid.SelectedItems
            .OfType<QueueItemViewModel>()
            .Where(this.viewModel.Rows.Contains)
            .ToArray();

        this.isRestoringSelection = true;
        try
        {
            this.queueGrid.SelectedItem = intendedCurrent;
            this.queueGrid.CurrentItem = intendedCurrent;
            // When the current item is null, no row is re-added, so the grid ends with nothing
            // selected and SynchronizeMembership clears IsSelected on every row.
            if (intendedCurrent is not null)
            {
                foreach (var row in intendedSelection)
                {
                    if (!ReferenceEquals(row, intendedCurrent)
                        && !this.queueGrid.SelectedItems.Contains(row))
                    {
                        this.queueGrid.SelectedItems.Add(row);
                    }
                }
            }

            this.SynchronizeMembership();
        }
        finally
        {
            this.isRestoringSelection = false;
        }
    }

    /// <summary>
    /// Preserves plain and Ctrl batch membership without perturbing checkbox/programmatic selection.
    /// </summary>
    internal async Task SynchronizeAsync(ModifierKeys modifiers)
    {
        if (this.isRestoringSelection)
        {
            return;
        }

        var generation = Interlocked.Increment(ref this.selectionGeneration);
        this.SynchronizeMembership();
        // A Ctrl or Shift click only edits batch membership and leaves the current item alone.
        if (IsMembershipOnly(modifiers))
        {
            return;
        }

        // Borrow the grid's constrained last-selected value without retaining it beyond this stack
        // frame.
        var intendedCurrent = this.queueGrid.SelectedItem as QueueItemViewModel;
        // With no selected queue row, null is passed as the id.
        await this.viewModel.SetCurrentItemAsync(intendedCurrent?.ItemId);
        if (generation != Volatile.Read(ref this.selectionGeneration))
        {
            return;
        }

        // If the view model accepted the grid's choice, only the grid's current row needs
        // aligning. Otherwise the grid is reset to the item the view model kept or chose.
        if (ReferenceEquals(this.viewModel.CurrentItem, intendedCurrent))
        {
            this.queueGrid.CurrentItem = intendedCurrent;
            return;
        }

        this.isRestoringSelection = true;
        try
        {
            this.queueGrid.SelectedItem = this.viewModel.CurrentItem;
            this.queueGrid.CurrentItem = this.viewModel.CurrentItem;
            this.SynchronizeMembership();
        }
        finally
        {
            this.isRestoringSelection = false;
        }
    }

    private void SynchronizeMembership()
    {
        foreach (var row in this.viewModel.Rows)
        {
            // Each row mirrors the grid exactly. A row missing from the grid's selection gets
            // false.
            row.IsSelected = this.queueGrid.SelectedItems.Contains(row);
        }

        // Remove's availability depends on these flags, so it is re-queried after every membership
        // pass.
        this.viewModel.RemoveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Any set Ctrl or Shift bit counts. For example, Ctrl+Shift gives true and Alt alone gives
    /// false.
    /// </summary>
    internal static bool IsMembershipOnly(ModifierKeys modifiers)
        => (modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
}
