/*
 * Holds a run's exit code, failure kind, captured output bytes, standard error byte count and
 * cap-overrun flags.
 */
namespace CodeSigner.Windows.Signing;

internal sealed record WindowsPowerShellProcessResult(
    int ExitCode,
    WindowsPowerShellProcessStartFailure StartFailure = WindowsPowerShellProcessStartFailure.None,
    byte[]? StandardOutput = null,
    bool StandardOutputLimitExceeded = false,
    int StandardErrorBytes = 0,
    bool StandardErrorLimitExceeded = false,
    string? StandardErrorDiagnostic = null);
