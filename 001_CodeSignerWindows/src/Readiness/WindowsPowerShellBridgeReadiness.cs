/*
 * Holds the bridge status, an executable path that may be null, and non-nullable version and
 * diagnostic strings.
 */
namespace CodeSigner.Windows.Readiness;

public sealed record WindowsPowerShellBridgeReadiness(
    WindowsPowerShellBridgeStatus Status,
    string? ExecutablePath,
    string Version,
    string DiagnosticCode);
