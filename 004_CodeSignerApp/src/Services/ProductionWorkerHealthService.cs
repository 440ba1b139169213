/*
 * Wraps WorkerHealthProbe for the given application and worker paths and records each probe in the
 * optional runtime event log. It writes a start event, then a success event when the diagnostic's
 * reason is None or a failure event otherwise, with the diagnostic attached. Without a log, the
 * probe result is simply returned.
 */
using CodeSigner.Core.Worker;

namespace CodeSigner.App.Services;

internal sealed class ProductionWorkerHealthService : IWorkerHealthService
{
    private readonly WorkerHealthProbe probe;
    private readonly SigningRuntimeEventLog? runtimeEventLog;

    public ProductionWorkerHealthService(
        string applicationPath,
        string workerPath,
        SigningRuntimeEventLog? runtimeEventLog = null)
    {
        probe = new WorkerHealthProbe(applicationPath, workerPath);
        this.runtimeEventLog = runtimeEventLog;
    }

    public async Task<WorkerLaunchDiagnostic> ProbeAsync(CancellationToken cancellationToken)
    {
        runtimeEventLog?.Write("worker-probe-start");
        WorkerLaunchDiagnostic diagnostic = await probe
            .ProbeAsync(cancellationToken)
            .ConfigureAwait(false);
        runtimeEventLog?.Write(
            diagnostic.Reason == WorkerLaunchReason.None
                ? "worker-probe-succeeded"
                : "worker-probe-failed",
            diagnostic: diagnostic);
        return diagnostic;
    }
}
