/*
 * Wraps one eligible certificate as display strings for a picker and turns it into a typed
 * certificate reference for signing. Every text property is recomputed on each read from the
 * wrapped certificate.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.ViewModels;

/// <summary>Represents one immediately revalidated code-signing certificate option.</summary>
public sealed class CertificateOptionViewModel
{
    /// <summary>Initializes the option from an eligible certificate selected by readiness enumeration.</summary>
    public CertificateOptionViewModel(EligibleCertificate certificate)
    {
        Certificate = certificate;
    }

    /// <summary>Gets the eligible Windows certificate represented by this option.</summary>
    public EligibleCertificate Certificate { get; }

    /// <summary>Gets the certificate subject.</summary>
    public string Subject => Certificate.Subject;

    /// <summary>Gets the certificate issuer.</summary>
    public string Issuer => Certificate.Issuer;

    /// <summary>Gets the certificate expiry in local time.</summary>
    public string Expiry => Certificate.NotAfter.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    /// <summary>Gets the complete store location and name.</summary>
    public string Store => $"{Certificate.StoreLocation}\\{Certificate.StoreName}";

    /// <summary>Gets the certificate thumbprint.</summary>
    public string Thumbprint => Certificate.Thumbprint;

    /// <summary>Gets the combo entry text; the complete thumbprint is shown in a sibling read-only field.</summary>
    public string DisplayName => $"{Subject}，到期 {Expiry.AsSpan(0, 10)}";

    /// <summary>Gets speech that names every field because the abridged row truncates the primary text.</summary>
    public string AutomationName
        => $"{Subject}；颁发者 {Issuer}；到期 {Expiry}；存储位置 {Store}；指纹 {Thumbprint}";

    /// <summary>Creates a typed certificate reference for execution preflight.</summary>
    public CertificateRef ToCertificateRef()
    {
        // StoreLocation has only these two members, so the throwing arm is reached only by a value
        // cast outside the enum.
        var location = Certificate.StoreLocation switch
        {
            StoreLocation.CurrentUser => CertificateStoreLocation.CurrentUser,
            StoreLocation.LocalMachine => CertificateStoreLocation.LocalMachine,
            _ => throw new InvalidOperationException("The certificate store location is unsupported.")
        };
        var parsed = CertificateRef.TryCreate(location, Certificate.StoreName, Certificate.Thumbprint);
        // On failure only the first validation error's message is carried into the exception.
        return parsed.IsSuccess ? parsed.Value : throw new InvalidOperationException(parsed.Errors[0].Message);
    }
}
