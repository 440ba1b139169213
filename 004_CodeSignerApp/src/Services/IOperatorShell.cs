namespace CodeSigner.App.Services;

/// <summary>
/// Provides explicit user actions that require shell integration.
/// </summary>
public interface IOperatorShell
{
    /// <summary>
    /// Opens a file system folder in the default operating-system shell.
    /// </summary>
    /// <param name="path">Folder path.</param>
    void OpenFolder(string path);

    /// <summary>
    /// Exports a diagnostic JSON bundle.
    /// </summary>
    /// <param name="diagnostics">Serializable diagnostics.</param>
    /// <param name="retentionDays">Local retention policy.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <returns>Exported file path.</returns>
    Task<string> ExportDiagnosticsAsync(
        IReadOnlyDictionary<string, object> diagnostics,
        int retentionDays,
        CancellationToken cancellationToken);
}
