/*
 * Worker health, repair and SDK signtool readiness of the workbench. Each probe or repair opens a
 * new observation; only the latest observation may change the health state, so a slow probe that
 * finishes after a newer one is ignored. Repair asks for confirmation, runs the installer's
 * maintenance repair, records its result and probes the worker again.
 */
using CodeSigner.App.Services;
using CodeSigner.Core.Worker;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel
{
    private long StartWorkerObservation()
    {
        lock (workerObservationSync)
        {
            latestWorkerObservationId = ++nextWorkerObservationId;
            return latestWorkerObservationId;
        }
    }

    private bool IsLatestWorkerObservation(long observationId)
    {
        lock (workerObservationSync)
        {
            return observationId == latestWorkerObservationId;
        }
    }

    /// <summary>Changes the health state only for the latest observation.</summary>
    private bool TrySetWorkerHealth(long observationId, WorkerHealthState state, WorkerLaunchDiagnostic? diagnostic)
    {
        if (!IsLatestWorkerObservation(observationId))
        {
            return false;
        }

        workerHealthState = state;
        workerDiagnostic = diagnostic;
        OnPropertyChanged(nameof(WorkerHealthState));
        OnPropertyChanged(nameof(WorkerDiagnostic));
        NotifyWorkerRecoveryPresentationChanged();
        return true;
    }

    private Task<WorkerLaunchDiagnostic> ProbeWorkerAsync(CancellationToken cancellationToken) =>
        workerHealthService.ProbeAsync(cancellationToken);

    /// <summary>A diagnostic with no launch failure means a healthy worker.</summary>
    private void ApplyWorkerDiagnostic(long observationId, WorkerLaunchDiagnostic diagnostic) =>
        TrySetWorkerHealth(
            observationId,
            diagnostic.Reason == WorkerLaunchReason.None ? WorkerHealthState.Healthy : WorkerHealthState.Unhealthy,
            diagnostic);

    private void NotifyWorkerRecoveryPresentationChanged()
    {
        OnPropertyChanged(nameof(IsWorkerRecoveryVisible));
        OnPropertyChanged(nameof(IsWorkerRepairOffered));
        OnPropertyChanged(nameof(WorkerRecoveryMessage));
        OnPropertyChanged(nameof(WorkerRecoveryAutomationName));
        OnPropertyChanged(nameof(WorkerRecoveryHelpText));
        OnPropertyChanged(nameof(CanRepairWorker));
        OnPropertyChanged(nameof(CanRefreshWorker));
        OnPropertyChanged(nameof(CanClose));
        RepairWorkerCommand?.RaiseCanExecuteChanged();
    }

    private string FormatWorkerRecoveryMessage() => workerHealthState switch
    {
        WorkerHealthState.Repairing => "正在修复 Worker 组件",
        WorkerHealthState.Unhealthy when LastWorkerRepairOutcome is { } outcome =>
            $"Worker 仍无法启动（修复结果：{FormatWorkerRepairOutcome(outcome)}）",
        WorkerHealthState.Unhealthy => $"Worker 无法启动（{workerDiagnostic?.ReasonCode ?? "launch-failure"}）",
        _ => string.Empty,
    };

    private string FormatWorkerRecoveryHelpText() => IsWorkerRepairOffered
        ? "可修复 Worker 组件，修复后会重新检查 Worker。"
        : "请重新检查 Worker；若仍无法启动，请导出诊断信息。";

    /// <summary>
    /// Runs only when repair is offered and no other worker operation holds the gate; a declined
    /// confirmation changes nothing but the recorded outcome. The queue audit contract names no
    /// repair action, so the repair is not audited.
    /// </summary>
    private async Task RepairWorkerAsync()
    {
        if (!CanRepairWorker || !workerOperationGate.Wait(0, CancellationToken.None))
        {
            return;
        }

        try
        {
            if (!await workerRepairConfirmation(CancellationToken.None))
            {
                LastWorkerRepairOutcome = WorkerRepairOutcome.ConfirmationDeclined;
                return;
            }

            long observationId = StartWorkerObservation();
            TrySetWorkerHealth(observationId, WorkerHealthState.Repairing, workerDiagnostic);
            WorkerRepairResult result = await workerRepairService.RepairAsync(CancellationToken.None);
            LastWorkerRepairResult = result;
            LastWorkerRepairOutcome = result.Outcome;
            TrySetWorkerHealth(observationId, WorkerHealthState.Checking, workerDiagnostic);
            ApplyWorkerDiagnostic(observationId, await ProbeWorkerAsync(CancellationToken.None));
        }
        finally
        {
            workerOperationGate.Release();
        }
    }

    /// <summary>
    /// Locates the SDK signtool again and takes the fallback that signing requests carry from it;
    /// without a readiness state nothing changes.
    /// </summary>
    private Task RefreshSdkSignToolReadinessAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sdkSignToolReadinessState is not null)
        {
            sdkSignToolDiscovery = sdkSignToolReadinessState.Refresh();
            sdkSignToolFallback = CreateSdkSignToolFallback(sdkSignToolDiscovery);
            OnPropertyChanged(nameof(SdkSignToolFallbackEnabledForSession));
            OnPropertyChanged(nameof(SdkSignToolAvailable));
            OnPropertyChanged(nameof(SdkSignToolCandidate));
            OnPropertyChanged(nameof(SdkSignToolStatusText));
        }

        return Task.CompletedTask;
    }
}
