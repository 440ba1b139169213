using System.Windows;

namespace CodeSigner.App.Services;

/// <summary>
/// Provides exact executable file and folder selection.
/// </summary>
public interface IWorkbenchDialogs
{
    /// <summary>
    /// Selects exact executables. Folders are not accepted.
    /// </summary>
    /// <param name="owner">Dialog owner.</param>
    /// <returns>Selected executable paths in deterministic order.</returns>
    IReadOnlyList<string> PickExeFiles(Window owner);

    /// <summary>
    /// Selects one explicit source folder.
    /// </summary>
    /// <param name="owner">Dialog owner.</param>
    /// <returns>Selected folder path or null.</returns>
    string? PickInputFolder(Window owner);

    /// <summary>
    /// Selects one explicit output root.
    /// </summary>
    /// <param name="owner">Dialog owner.</param>
    /// <param name="currentOutputRoot">Current root shown to the operator.</param>
    /// <returns>Selected output folder path or null.</returns>
    string? PickOutputRoot(Window owner, string currentOutputRoot);
}
