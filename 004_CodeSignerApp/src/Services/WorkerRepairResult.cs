/*
 * The outcome of one worker repair through the installer's maintenance program, as the
 * maintenance runner reports it and the workbench formats it.
 */
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

public enum WorkerRepairOutcome
{
    Succeeded,
    SucceededRestartRequired,
    Busy,
    ConfirmationDeclined,
    UacCancelled,
    SourceUnavailable,
    InstallerBusy,
    Fatal,
    UnknownExitCode,
    ProductNotInstalled,
    AmbiguousProduct,
    ProductAdvertised,
    MalformedProduct,
    WindowsInstallerUnavailable,
    Cancelled,
    LaunchFailed,
}

/// <summary>One repair: its outcome, the installation it ran for and what the launch reported.</summary>
public sealed record WorkerRepairResult(
    WorkerRepairOutcome Outcome,
    CodeSignerInstallation Installation,
    string? DiagnosticCode,
    int? ExitCode,
    int? NativeErrorCode,
    bool Started);
