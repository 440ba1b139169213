using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

/// <summary>
/// Performs the in-application worker repair lifecycle.
/// </summary>
public interface IWorkerRepairService : IDisposable
{
    /// <summary>
    /// Repairs the worker and reports the outcome.
    /// </summary>
    /// <param name="cancellationToken">Cancellation signal.</param>
    Task<WorkerRepairResult> RepairAsync(CancellationToken cancellationToken);
}
