/*
 * Decides whether an uninstall registry entry of the desktop client stands for a real
 * installation: it needs a publisher, a version and an install folder that holds an executable
 * whose trusted Authenticode signer is the client's observed publisher.
 */
namespace CodeSigner.Windows.Readiness;

internal sealed partial class SimplySignInstallerProductSource
{
    private bool IsVerifiedExeRegistration(SimplySignExeRegistration registration)
    {
        if (registration.Publisher is null
            || registration.Version is null
            || string.IsNullOrWhiteSpace(registration.InstallLocation)
            || !Path.IsPathFullyQualified(registration.InstallLocation)
            || !Directory.Exists(registration.InstallLocation))
        {
            return false;
        }

        try
        {
            return Directory.EnumerateFiles(registration.InstallLocation, "*.exe").Any(path =>
            {
                SdkSignToolExecutableMetadata metadata = executableInspector.Inspect(path);
                return metadata.SignatureTrusted && string.Equals(
                    metadata.Publisher,
                    SimplySignInstallationProbe.ObservedAuthenticodePublisher,
                    StringComparison.Ordinal);
            });
        }
        catch (Exception exception) when (IsUnavailable(exception))
        {
            return false;
        }
    }
}
