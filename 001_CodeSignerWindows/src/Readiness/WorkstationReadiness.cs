/*
 * Immutable records that carry the results of a workstation readiness check: an overall status
 * with a diagnostic code, details of two installed products, the certificates that qualify, and
 * the outcome of reading each certificate store. Being records, they compare by value.
 */
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Readiness;

public sealed record WorkstationReadiness(
    WorkstationSupportStatus Status,
    string DiagnosticCode);

public sealed record SimplySignInstallation(
    SimplySignInstallationStatus Status,
    string UpgradeCode,
    string ProductCode,
    string ProductName,
    string Publisher,
    string Version,
    string DiagnosticCode = "None");

/// <summary>
/// When omitted, DiagnosticCode is the literal string "None" rather than null.
/// </summary>
public sealed record CodeSignerInstallation(
    CodeSignerInstallationStatus Status,
    string UpgradeCode,
    string ProductCode,
    string ProductName,
    string Publisher,
    string Version,
    string DiagnosticCode = "None")
{
    /// <summary>
    /// True only for the Installed status; any other status value gives false.
    /// </summary>
    public bool IsInstalled => Status == CodeSignerInstallationStatus.Installed;
}

public sealed record EligibleCertificate(
    StoreLocation StoreLocation,
    string StoreName,
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool HasPrivateKey,
    IReadOnlyList<string> EnhancedKeyUsageOids);

/// <summary>
/// FailureDetail defaults to None, so a diagnostic built without it carries no failure detail.
/// </summary>
public sealed record CertificateStoreDiagnostic(
    StoreLocation StoreLocation,
    string StoreName,
    CertificateStoreReadStatus Status,
    CertificateStoreFailureDetail FailureDetail = CertificateStoreFailureDetail.None);
