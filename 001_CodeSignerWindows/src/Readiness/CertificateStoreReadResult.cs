/*
 * Reports the outcome of reading one certificate store, with the certificates found and a failure
 * detail that defaults to None.
 */
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Readiness;

internal sealed record CertificateStoreReadResult(
    StoreLocation StoreLocation,
    string StoreName,
    CertificateStoreReadStatus Status,
    IReadOnlyList<CertificateCandidate> Certificates,
    CertificateStoreFailureDetail FailureDetail = CertificateStoreFailureDetail.None);
