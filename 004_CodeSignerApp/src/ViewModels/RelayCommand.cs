/*
 * Holds two ICommand types. RelayCommand runs a synchronous delegate. AsyncCommand awaits an
 * asynchronous delegate and reports itself unavailable while it runs, which disables bound
 * controls and blocks a second start. Neither type hooks CommandManager, so owners must call
 * RaiseCanExecuteChanged after changing state that the predicate reads.
 */
using System.Windows.Input;

namespace CodeSigner.App.ViewModels;

/// <summary>Represents a synchronous command for surfaces that only drive local chrome.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool>? canExecute;

    /// <summary>Initializes the command from a synchronous action and optional predicate.</summary>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => this.canExecute?.Invoke(parameter) ?? true;

    /// <inheritdoc />
    public void Execute(object? parameter) => this.execute(parameter);

    /// <summary>Raises CanExecuteChanged after command-driving state changes.</summary>
    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncCommand : IAsyncCommand
{
    private readonly Func<object?, Task> execute;
    private readonly Func<object?, bool>? canExecute;
    /// <summary>
    /// True from just before the delegate starts until it finishes or throws.
    /// </summary>
    private bool isExecuting;

    /// <summary>Initializes the command from an asynchronous delegate and optional predicate.</summary>
    /// <param name="execute">Delegate invoked by <see cref="Execute"/> or <see cref="ExecuteAsync"/>.</param>
    /// <param name="canExecute">Optional Application-owned availability predicate.</param>
    public AsyncCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter)
        => !this.isExecuting && (this.canExecute?.Invoke(parameter) ?? true);

    /// <inheritdoc />
    public async void Execute(object? parameter)
        => await this.ExecuteAsync(parameter);

    /// <inheritdoc />
    public async Task ExecuteAsync(object? parameter)
    {
        // A second call while one is running returns at once without invoking the delegate.
        if (!CanExecute(parameter))
        {
            return;
        }

        this.isExecuting = true;
        // Raised before the await so bound controls disable for the whole run.
        this.RaiseCanExecuteChanged();

        try
        {
            await this.execute(parameter);
        }
        finally
        {
            // Reset in finally so a throwing delegate does not leave the command disabled. The
            // exception still propagates from ExecuteAsync.
            this.isExecuting = false;
            this.RaiseCanExecuteChanged();
        }
    }

    /// <inheritdoc />
    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
