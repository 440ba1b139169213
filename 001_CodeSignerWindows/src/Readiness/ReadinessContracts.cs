/*
 * The statuses that a readiness snapshot is made of, and the seams through which its probes read
 * the certificate stores, the Windows Installer products and the SDK signtool candidates.
 */
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Readiness;

public enum WorkstationSupportStatus { Supported, UnsupportedOperatingSystem, UnsupportedArchitecture }

public enum SimplySignInstallationStatus { Installed, NotInstalled }

public enum CodeSignerInstallationStatus { Installed, NotInstalled }

public enum CertificateAvailabilityStatus { Available, NoEligibleCertificate }

public enum CertificateStoreReadStatus { Success, AccessDenied, Unavailable }

public enum CertificateStoreFailureDetail { None, AccessDenied, CryptographicFailure }

public enum TimestampConfigurationStatus { Configured, Invalid, Valid = Configured }

public enum ProviderAuthorizationStatus { AuthorizationUnknown }

public enum WindowsPowerShellBridgeStatus { Available, Unavailable, ExecutionPolicyBlocked, UnsupportedVersion, ExecutionDenied = ExecutionPolicyBlocked }

/// <summary>The INSTALLSTATE values that MsiQueryProductState returns.</summary>
public enum WindowsInstallerInstallState { Unknown = -1, Advertised = 1, Absent = 2, Local = 3, Source = 4, Default = 5 }

public enum SdkSignToolDiscoveryStatus { Available, Unavailable, Rejected, Verified = Available }

public enum SdkSignToolRejectionReason
{
    None,
    NoCanonicalCandidate,
    NonStandardKitsPath,
    OutsideCanonicalHierarchy,
    InvalidPlatformPath,
    MalformedSdkVersion,
    ReparsePoint,
    ReparsePointPath,
    ArchitectureMismatch,
    VersionMetadataMissing,
    IdentityMetadataMismatch,
    ProductMetadataMismatch,
    CompanyMetadataMismatch,
    PublisherMetadataMismatch,
    TrustVerificationFailed,
    MetadataIdentityChanged,
    CandidateChanged,
    ProbeFailed,
}

/// <summary>Reads one certificate store into a status value.</summary>
internal interface ICertificateStoreSource
{
    CertificateStoreReadResult Read(StoreLocation storeLocation, StoreName storeName);
}

internal interface ICertificateStoreSessionFactory
{
    ICertificateStoreSession Open(StoreLocation storeLocation, StoreName storeName);
}

/// <summary>An opened certificate store.</summary>
internal interface ICertificateStoreSession : IDisposable
{
    IReadOnlyList<CertificateCandidate> ReadCandidates();
}

/// <summary>Lists the installed products related to an upgrade code.</summary>
internal interface IWindowsInstallerProductSource
{
    IReadOnlyList<WindowsInstallerProductRegistration> FindRelatedProducts(string upgradeCode);
}

public interface ITrustedSdkSignToolLocator
{
    SdkSignToolDiscoveryResult Discover();
}

/// <summary>The latest SDK signtool discovery, refreshed on demand.</summary>
public interface ISdkSignToolReadinessState
{
    SdkSignToolDiscoveryResult Current { get; }

    SdkSignToolDiscoveryResult Refresh();
}

/// <summary>A located signtool held open against writers while it is launched.</summary>
internal interface ITrustedSdkSignToolLaunchLease : IDisposable
{
    TrustedSdkSignToolCandidate Candidate { get; }

    StableFileIdentity Identity { get; }

    string Sha256 { get; }
}

internal interface ITrustedSdkSignToolLaunchLeaseProvider
{
    SdkSignToolLaunchLeaseResult AcquireLaunchLease(TrustedSdkSignToolCandidate candidate);
}

/// <summary>The file-system queries of the signtool locator.</summary>
internal interface ITrustedSdkSignToolFileSystem
{
    string ProgramFilesX86 { get; }

    string GetFullPath(string path);

    bool DirectoryExists(string path);

    bool FileExists(string path);

    IEnumerable<string> EnumerateDirectories(string path);

    FileAttributes GetAttributes(string path);
}

/// <summary>Checks the metadata and trust of a canonical signtool candidate.</summary>
internal interface ITrustedSdkSignToolCandidateValidator
{
    TrustedSdkSignToolCandidateValidation Validate(string candidatePath, Version sdkVersion);
}

/// <summary>The version resources and Authenticode signer of an executable file.</summary>
internal sealed record SdkSignToolExecutableMetadata(
    Version? ProductVersion,
    string CompanyName,
    string ProductName,
    string Publisher,
    bool SignatureTrusted);

internal interface ISdkSignToolExecutableInspector
{
    SdkSignToolExecutableMetadata Inspect(string path);
}
