/*
 * Groups a certificate availability status with the eligible certificates and per-store
 * diagnostics it was derived from.
 */
using CodeSigner.Windows.Signing;

namespace CodeSigner.Windows.Readiness;

public sealed record CertificateCatalog(CertificateAvailabilityStatus Status, IReadOnlyList<EligibleCertificate> Certificates, IReadOnlyList<CertificateStoreDiagnostic> Stores);
