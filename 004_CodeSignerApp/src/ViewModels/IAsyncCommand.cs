using System.Windows.Input;

namespace CodeSigner.App.ViewModels;

/// <summary>
/// Defines a command that owns asynchronous lifecycle state.
/// </summary>
public interface IAsyncCommand : ICommand
{
    /// <summary>
    /// Runs the command.
    /// </summary>
    /// <param name="parameter">Optional command parameter.</param>
    Task ExecuteAsync(object? parameter);

    void RaiseCanExecuteChanged();
}
