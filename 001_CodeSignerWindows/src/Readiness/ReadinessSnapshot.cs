/*
 * Bundles every per-area readiness result into one record, so two snapshots compare equal by
 * value.
 */
using CodeSigner.Windows.Signing;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// PowerShellBridge defaults to null, so callers may omit it and readers must handle its absence.
/// </summary>
public sealed record ReadinessSnapshot(
    WorkstationReadiness Workstation,
    NativeApiAvailability NativeApi,
    SimplySignInstallation SimplySign,
    CertificateCatalog CertificateCatalog,
    TimestampConfiguration Timestamp,
    ProviderAuthorizationStatus Authorization,
    WindowsPowerShellBridgeReadiness? PowerShellBridge = null);
