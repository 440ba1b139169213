using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

/// <summary>
/// Provides access to side-effect-free readiness probes.
/// </summary>
public interface IReadinessAdapter
{
    /// <summary>
    /// Probes worker and RFC 3161 readiness.
    /// </summary>
    /// <param name="timestampUri">Timestamp endpoint.</param>
    /// <returns>Readiness snapshot.</returns>
    ReadinessSnapshot Probe(Uri timestampUri);
}
