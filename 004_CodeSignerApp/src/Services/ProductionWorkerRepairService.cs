/*
 * Implements the repair service by delegating to one NsisMaintenance, so its single-repair gate
 * spans all calls and is disposed with this service.
 */
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

internal sealed class ProductionWorkerRepairService : IWorkerRepairService, IDisposable
{
    private readonly NsisMaintenance runner = new();

    public Task<WorkerRepairResult> RepairAsync(CancellationToken cancellationToken) =>
        runner.RepairAsync(cancellationToken);

    public void Dispose() => runner.Dispose();
}
