/*
 * The outcome of one worker repair through the installer's maintenance program, as the
 * maintenance runner reports it and the workbench formats it. The runner's names are aliases of
 * the workbench's where they mean the same thing.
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

    Completed = Succeeded,
    InProgress = Busy,
    UacDenied = UacCancelled,
    WorkerUnavailable = SourceUnavailable,
    MaintenanceInProgress = InstallerBusy,
    Failed = Fatal,
    InstallationNotFound = ProductNotInstalled,
    InstallationInvalid = MalformedProduct,
}

/// <summary>One repair: its outcome, the installation it ran for and what the launch reported.</summary>
public sealed record WorkerRepairResult(
    WorkerRepairOutcome Outcome,
    CodeSignerInstallation Installation,
    string? DiagnosticCode,
    int? ExitCode,
    int? NativeErrorCode,
    bool Started);
