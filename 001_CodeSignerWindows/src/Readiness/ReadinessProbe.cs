/*
 * Builds a readiness snapshot by calling five injected probe delegates and validating the
 * configured timestamp address. The public constructor wires in the real probes. The internal
 * constructors let callers substitute delegates, and the four-argument form supplies a fixed
 * "NotProbed" bridge result. Every Probe call runs each delegate again, and provider authorization
 * is always reported as unknown.
 */
using CodeSigner.Windows.Signing;

namespace CodeSigner.Windows.Readiness;

public sealed class ReadinessProbe
{
    private readonly Func<WorkstationReadiness> workstationProbe;
    private readonly Func<NativeApiAvailability> nativeApiProbe;
    private readonly Func<SimplySignInstallation> simplySignProbe;
    private readonly Func<CertificateCatalog> certificateCatalogProbe;
    private readonly Func<WindowsPowerShellBridgeReadiness> powerShellBridgeProbe;

    /// <summary>
    /// Blocks synchronously on the asynchronous bridge probe with no cancellation, so Probe waits
    /// until it completes.
    /// </summary>
    public ReadinessProbe()
        : this(
            () => new WorkstationReadinessProbe().Probe(),
            Mssign32AvailabilityProbe.Probe,
            () => new SimplySignInstallationProbe().Probe(),
            () => new CertificateCatalogProbe().Probe(),
            () => new WindowsPowerShellBridgeReadinessProbe()
                .ProbeAsync(CancellationToken.None)
                .GetAwaiter()
                .GetResult())
    {
    }

    /// <summary>
    /// Skips the real bridge probe and reports Unavailable with reason "NotProbed" instead.
    /// </summary>
    internal ReadinessProbe(
        Func<WorkstationReadiness> workstationProbe,
        Func<NativeApiAvailability> nativeApiProbe,
        Func<SimplySignInstallation> simplySignProbe,
        Func<CertificateCatalog> certificateCatalogProbe)
        : this(
            workstationProbe,
            nativeApiProbe,
            simplySignProbe,
            certificateCatalogProbe,
            () => new WindowsPowerShellBridgeReadiness(
                WindowsPowerShellBridgeStatus.Unavailable,
                null,
                null,
                "NotProbed"))
    {
    }

    internal ReadinessProbe(
        Func<WorkstationReadiness> workstationProbe,
        Func<NativeApiAvailability> nativeApiProbe,
        Func<SimplySignInstallation> simplySignProbe,
        Func<CertificateCatalog> certificateCatalogProbe,
        Func<WindowsPowerShellBridgeReadiness> powerShellBridgeProbe)
    {
        // Each delegate is checked once here, so Probe can call them without null tests.
        this.workstationProbe = workstationProbe ?? throw new ArgumentNullException(nameof(workstationProbe));
        this.nativeApiProbe = nativeApiProbe ?? throw new ArgumentNullException(nameof(nativeApiProbe));
        this.simplySignProbe = simplySignProbe ?? throw new ArgumentNullException(nameof(simplySignProbe));
        this.certificateCatalogProbe = certificateCatalogProbe ?? throw new ArgumentNullException(nameof(certificateCatalogProbe));
        this.powerShellBridgeProbe = powerShellBridgeProbe ?? throw new ArgumentNullException(nameof(powerShellBridgeProbe));
    }

    public ReadinessSnapshot Probe(Uri configuredTimestampUri)
    {
        ArgumentNullException.ThrowIfNull(configuredTimestampUri);

        var validScheme = configuredTimestampUri.IsAbsoluteUri
            && (string.Equals(configuredTimestampUri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
                || string.Equals(configuredTimestampUri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal));

        var timestamp = configuredTimestampUri.IsAbsoluteUri && validScheme
            ? new TimestampConfiguration(TimestampConfigurationStatus.Configured, configuredTimestampUri)
            : new TimestampConfiguration(TimestampConfigurationStatus.Invalid, null);

        // Probes run in argument order on every call and nothing is cached. An exception from any
        // delegate propagates, and no partial snapshot is returned.
        return new ReadinessSnapshot(
            workstationProbe(),
            nativeApiProbe(),
            simplySignProbe(),
            certificateCatalogProbe(),
            timestamp,
            ProviderAuthorizationStatus.AuthorizationUnknown,
            powerShellBridgeProbe());
    }
}
