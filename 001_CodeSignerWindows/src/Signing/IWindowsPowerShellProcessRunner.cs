/*
 * Abstracts launching a process with optional piped standard input so callers can substitute the
 * runner. The overload without input forwards with a null payload.
 */
using System.Diagnostics;

namespace CodeSigner.Windows.Signing;

internal interface IWindowsPowerShellProcessRunner
{
    Task<WindowsPowerShellProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        CancellationToken cancellationToken)
    {
        return RunAsync(startInfo, null, cancellationToken);
    }

    /// <summary>
    /// Starts a process, optionally writes the text to its redirected standard
    /// input stream, and reads standard streams until either exit or cancellation.
    /// </summary>
    Task<WindowsPowerShellProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        string? standardInput,
        CancellationToken cancellationToken);
}
