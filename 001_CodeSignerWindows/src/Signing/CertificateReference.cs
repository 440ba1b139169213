/*
 * Holds a certificate's store location, store name and thumbprint, after checks. The constructor
 * is private, so callers must go through Create. Create rejects locations other than CurrentUser
 * and LocalMachine and blank store names, then passes the thumbprint to NormalizeThumbprint.
 */
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Signing;

public sealed record CertificateReference
{
    private CertificateReference(
        StoreLocation storeLocation,
        string storeName,
        string thumbprint)
    {
        StoreLocation = storeLocation;
        StoreName = storeName;
        Thumbprint = thumbprint;
    }

    public StoreLocation StoreLocation { get; }

    public string StoreName { get; }

    public string Thumbprint { get; }

    public static CertificateReference Create(
        StoreLocation storeLocation,
        string storeName,
        string thumbprint)
    {
        // StoreLocation is an enum, so an integer cast to it that has no named value is also
        // rejected here.
        if (storeLocation != StoreLocation.CurrentUser
            && storeLocation != StoreLocation.LocalMachine)
        {
            throw new ArgumentOutOfRangeException(nameof(storeLocation));
        }

        if (string.IsNullOrWhiteSpace(storeName))
        {
            throw new ArgumentException(
                "A certificate store name is required.",
                nameof(storeName));
        }

        var normalizedThumbprint = NormalizeThumbprint(thumbprint);
        return new CertificateReference(
            storeLocation,
            storeName,
            normalizedThumbprint);
    }

    internal static string NormalizeThumbprint(string thumbprint)
    {
        ArgumentNullException.ThrowIfNull(thumbprint);

        // Only spaces are stripped, so "ab cd…" becomes "ABCD…". Tabs, colons or dashes stay in
        // the string and then fail the length or hex check.
        var normalized = thumbprint
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        // Forty hex characters make 20 bytes. Checking the length first also ensures the hex parse
        // never sees an odd length.
        if (normalized.Length != 40)
        {
            throw new ArgumentException(
                "A full 20-byte certificate thumbprint is required.",
                nameof(thumbprint));
        }

        try
        {
            // The parse only validates the text. The bytes are discarded and the normalized string
            // is returned instead.
            _ = Convert.FromHexString(normalized);
        }
        catch (FormatException exception)
        {
            throw new ArgumentException(
                "The certificate thumbprint must contain hexadecimal characters only.",
                nameof(thumbprint),
                exception);
        }

        return normalized;
    }
}
