/*
 * Answers whether the certificate store that a reference names holds exactly the given
 * certificate: the same thumbprint and the same encoded bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Signing;

public sealed class WindowsCertificateStoreMembership : ICertificateStoreMembership
{
    public bool ContainsExact(CertificateReference reference, byte[] certificateDer)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(certificateDer);
        using var store = new X509Store(reference.StoreName, reference.StoreLocation);
        try
        {
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        }
        catch (CryptographicException)
        {
            return false;
        }

        X509Certificate2Collection found = store.Certificates.Find(
            X509FindType.FindByThumbprint, reference.Thumbprint, validOnly: false);
        try
        {
            return found.Any(certificate => certificate.RawData.AsSpan().SequenceEqual(certificateDer));
        }
        finally
        {
            foreach (X509Certificate2 certificate in found)
            {
                certificate.Dispose();
            }
        }
    }
}
