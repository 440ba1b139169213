/*
 * Exposes ReadinessProbe through IReadinessAdapter, passing the timestamp address to one reused
 * probe instance.
 */
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

internal sealed class ProductionReadinessAdapter : IReadinessAdapter
{
    private readonly ReadinessProbe probe = new();

    public ReadinessSnapshot Probe(Uri timestampUri) => probe.Probe(timestampUri);
}
