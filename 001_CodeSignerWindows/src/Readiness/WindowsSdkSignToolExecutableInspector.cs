/*
 * Reads an executable's version resources and its Authenticode signer: the product version,
 * company and product names, the signer's simple name, and whether WinVerifyTrust trusts the
 * signature. Outside Windows no signature can be read, so the publisher is null and the signature
 * is not trusted.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Windows.Readiness;

internal sealed class WindowsSdkSignToolExecutableInspector : ISdkSignToolExecutableInspector
{
    public SdkSignToolExecutableMetadata Inspect(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        Version? productVersion = info.ProductMajorPart == 0 && info.ProductMinorPart == 0
            && info.ProductBuildPart == 0 && info.ProductPrivatePart == 0
            ? null
            : new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart, info.ProductPrivatePart);
        string? publisher = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                publisher = signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            }
            catch (CryptographicException)
            {
                publisher = null;
            }
        }

        bool trusted = WinTrustInterop.Verify(path, null, out _, out _) == 0;
        return new SdkSignToolExecutableMetadata(productVersion, info.CompanyName, info.ProductName, publisher, trusted);
    }
}
