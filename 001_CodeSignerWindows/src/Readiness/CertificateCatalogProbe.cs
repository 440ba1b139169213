/*
 * Builds a catalog of usable code-signing certificates from the CurrentUser and LocalMachine
 * personal stores. Probe reads each store through a store source and records one diagnostic per
 * store whatever the outcome. It keeps only certificates from successful reads that have a private
 * key, are valid at a single observation time and list the code-signing EKU. It also removes
 * duplicates and sorts the result. The Windows source turns access-denied and cryptographic
 * failures into status values. Its sessions open an existing store and turn each certificate into
 * a candidate record, disposing the certificate afterwards.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// Aggregates code-signing certificates from both Windows personal stores.
/// </summary>
public sealed class CertificateCatalogProbe
{
    public const string CodeSigningEkuOid = "1.3.6.1.5.5.7.3.3";

    /// <summary>
    /// The array order sets the diagnostics order: CurrentUser first, then LocalMachine.
    /// </summary>
    private static readonly (StoreLocation Location, StoreName Name)[] Stores =
    [
        (StoreLocation.CurrentUser, StoreName.My),
        (StoreLocation.LocalMachine, StoreName.My)
    ];
    private readonly ICertificateStoreSource storeSource;

    public CertificateCatalogProbe()
        : this(new WindowsCertificateStoreSource())
    {
    }

    internal CertificateCatalogProbe(ICertificateStoreSource storeSource)
    {
        this.storeSource = storeSource ?? throw new ArgumentNullException(nameof(storeSource));
    }

    public CertificateCatalog Probe()
    {
        return Probe(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Taking the time as a parameter means every certificate in one probe is judged against the
    /// same instant.
    /// </summary>
    internal CertificateCatalog Probe(DateTimeOffset observedAt)
    {
        var eligible = new List<EligibleCertificate>();
        var diagnostics = new List<CertificateStoreDiagnostic>();
        // Location is part of the key, so the same thumbprint in both stores yields two entries.
        var identities = new HashSet<(StoreLocation, string, string)>();
        foreach (var store in Stores)
        {
            var result = storeSource.Read(store.Location, store.Name);
            // The diagnostic is added before the status check, so failed stores still appear in
            // the catalog.
            diagnostics.Add(new CertificateStoreDiagnostic(
                store.Location,
                store.Name.ToString(),
                result.Status,
                result.FailureDetail));
            if (result.Status != CertificateStoreReadStatus.Success)
            {
                continue;
            }
            AddEligibleCertificates(result, observedAt, identities, eligible);
        }

        // StoreLocation.CurrentUser has a lower enum value than LocalMachine, so user certificates
        // sort first; the name and thumbprint tiebreakers make the order independent of store
        // enumeration.
        var ordered = eligible
            .OrderBy(certificate => certificate.StoreLocation)
            .ThenBy(certificate => certificate.StoreName, StringComparer.Ordinal)
            .ThenBy(certificate => certificate.Thumbprint, StringComparer.Ordinal)
            .ToArray();
        // NoEligibleCertificate is returned both when the stores were read but nothing qualified
        // and when no store could be read; only the diagnostics tell these cases apart.
        return new CertificateCatalog(
            ordered.Length == 0
                ? CertificateAvailabilityStatus.NoEligibleCertificate
                : CertificateAvailabilityStatus.Available,
            ordered,
            diagnostics.ToArray());
    }

    private static void AddEligibleCertificates(
        CertificateStoreReadResult result,
        DateTimeOffset observedAt,
        HashSet<(StoreLocation, string, string)> identities,
        List<EligibleCertificate> output)
    {
        foreach (var candidate in result.Certificates)
        {
            // The validity window is inclusive at both ends: NotBefore or NotAfter equal to
            // observedAt passes. A candidate with no EKU list entries is excluded.
            if (!candidate.HasPrivateKey ||
                candidate.NotBefore > observedAt ||
                candidate.NotAfter < observedAt ||
                !candidate.EnhancedKeyUsageOids.Contains(CodeSigningEkuOid, StringComparer.Ordinal))
            {
                continue;
            }
            string thumbprint;
            try
            {
                // The stored thumbprint is the one CertificateReference.Create returns, not the
                // raw candidate value; candidates it rejects are skipped without a diagnostic.
                thumbprint = CertificateReference.Create(
                    result.StoreLocation,
                    result.StoreName,
                    candidate.Thumbprint).Thumbprint;
            }
            catch (ArgumentException)
            {
                continue;
            }
            // When the same identity appears twice, the first occurrence is kept.
            if (!identities.Add((result.StoreLocation, result.StoreName, thumbprint)))
            {
                continue;
            }
            output.Add(new EligibleCertificate(
                result.StoreLocation,
                result.StoreName,
                thumbprint,
                candidate.Subject,
                candidate.Issuer,
                candidate.NotBefore,
                candidate.NotAfter,
                candidate.HasPrivateKey,
                candidate.EnhancedKeyUsageOids.ToArray()));
        }
    }
}

/// <summary>
/// Reads the two Windows personal certificate stores into isolated status values.
/// </summary>
internal sealed class WindowsCertificateStoreSource : ICertificateStoreSource
{
    /// <summary>
    /// The value 5 is compared both against HResult and against a Win32Exception's NativeErrorCode.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    private const int HResultAccessDenied = unchecked((int)0x80070005);
    private readonly ICertificateStoreSessionFactory sessionFactory;

    public WindowsCertificateStoreSource()
        : this(new WindowsCertificateStoreSessionFactory())
    {
    }

    internal WindowsCertificateStoreSource(ICertificateStoreSessionFactory sessionFactory)
    {
        this.sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
    }

    /// <summary>
    /// Reading happens inside the try and the using, so failures while enumerating are classified
    /// as well, and the session is disposed after the candidates are read. Exception types not
    /// caught below reach the caller.
    /// </summary>
    public CertificateStoreReadResult Read(StoreLocation storeLocation, StoreName storeName)
    {
        try
        {
            using var session = sessionFactory.Open(storeLocation, storeName);
            return new CertificateStoreReadResult(
                storeLocation,
                storeName.ToString(),
                CertificateStoreReadStatus.Success,
                session.ReadCandidates(),
                CertificateStoreFailureDetail.None);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or SecurityException)
        {
            return AccessDenied(storeLocation, storeName);
        }
        catch (CryptographicException exception) when (IsAccessDenied(exception))
        {
            return AccessDenied(storeLocation, storeName);
        }
        catch (CryptographicException)
        {
            return new CertificateStoreReadResult(
                storeLocation,
                storeName.ToString(),
                CertificateStoreReadStatus.Unavailable,
                Array.Empty<CertificateCandidate>(),
                CertificateStoreFailureDetail.CryptographicFailure);
        }
    }

    private static CertificateStoreReadResult AccessDenied(
        StoreLocation storeLocation,
        StoreName storeName)
    {
        return new CertificateStoreReadResult(
            storeLocation,
            storeName.ToString(),
            CertificateStoreReadStatus.AccessDenied,
            Array.Empty<CertificateCandidate>(),
            CertificateStoreFailureDetail.AccessDenied);
    }

    /// <summary>
    /// Walks the whole InnerException chain. For example, a CryptographicException wrapping a
    /// Win32Exception with NativeErrorCode 5 counts as access denied.
    /// </summary>
    private static bool IsAccessDenied(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException ||
                current.HResult == HResultAccessDenied ||
                current.HResult == ErrorAccessDenied ||
                (current is Win32Exception win32Exception && win32Exception.NativeErrorCode == ErrorAccessDenied))
            {
                return true;
            }
        }
        return false;
    }
}

internal sealed class WindowsCertificateStoreSessionFactory : ICertificateStoreSessionFactory
{
    public ICertificateStoreSession Open(StoreLocation storeLocation, StoreName storeName)
    {
        return new WindowsCertificateStoreSession(storeLocation, storeName);
    }
}

internal sealed class WindowsCertificateStoreSession : ICertificateStoreSession
{
    private readonly X509Store store;

    /// <summary>
    /// OpenExistingOnly makes a missing store fail instead of being created. On failure the store
    /// is disposed before rethrowing, because the caller never receives an object to dispose.
    /// </summary>
    public WindowsCertificateStoreSession(StoreLocation storeLocation, StoreName storeName)
    {
        store = new X509Store(storeName, storeLocation);
        try
        {
            store.Open(OpenFlags.OpenExistingOnly);
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    public IReadOnlyList<CertificateCandidate> ReadCandidates()
    {
        var candidates = new List<CertificateCandidate>();
        // Each candidate holds only values taken from the certificate, so the certificate is
        // disposed right after conversion.
        foreach (var certificate in store.Certificates)
        {
            using (certificate)
            {
                candidates.Add(CreateCandidate(certificate));
            }
        }
        return candidates;
    }

    public void Dispose()
    {
        store.Dispose();
    }

    /// <summary>
    /// OIDs from every EKU extension are merged, nulls dropped, duplicates removed and the rest
    /// sorted ordinally. Dates are converted to UTC to compare against the UTC observation time.
    /// </summary>
    private static CertificateCandidate CreateCandidate(X509Certificate2 certificate)
    {
        var enhancedUsageOids = certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany<X509EnhancedKeyUsageExtension, Oid>(@extension => @extension.EnhancedKeyUsages.Cast<Oid>())
            .Select(oid => oid.Value)
            .Where(value => value is not null)
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        return new CertificateCandidate(
            certificate.Thumbprint,
            certificate.Subject,
            certificate.Issuer,
            certificate.NotBefore.ToUniversalTime(),
            certificate.NotAfter.ToUniversalTime(),
            certificate.HasPrivateKey,
            enhancedUsageOids);
    }
}
