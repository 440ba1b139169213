using CodeSigner.Core.Worker;

namespace CodeSigner.App.Services;

/// <summary>
/// Performs bounded, redacted worker health diagnostics.
/// </summary>
public interface IWorkerHealthService
{
    /// <summary>
    /// Probes the worker boundary without importing certificate material or
    /// starting a signing operation.
    /// </summary>
    /// <param name="cancellationToken">Cancellation signal.</param>
    /// <returns>A deterministic, redacted health diagnostic.</returns>
    Task<WorkerLaunchDiagnostic> ProbeAsync(CancellationToken cancellationToken);
}
