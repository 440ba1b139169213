/*
 * Carries one certificate's identity, validity window, private-key presence and enhanced key usage
 * OIDs as an immutable value.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Readiness;

internal sealed record CertificateCandidate(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool HasPrivateKey,
    IReadOnlyList<string> EnhancedKeyUsageOids);
