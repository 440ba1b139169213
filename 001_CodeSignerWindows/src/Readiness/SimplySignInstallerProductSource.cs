/*
 * Merges two sources of registrations for the desktop client: the Windows Installer enumeration
 * and uninstall entries read from the registry. An installer failure is held back rather than
 * thrown. When the requested upgrade code is the probe's, the uninstall keys in both hives and
 * both views are then scanned for the exact display name. The held failure is rethrown with its
 * original stack only when neither source produced a registration. Registry-derived entries use
 * the uninstall subkey name as their product code and the Default install state.
 */
using System.Runtime.ExceptionServices;
using Microsoft.Win32;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// Raw values from one uninstall subkey. Publisher and Version are null when the value is missing
/// or is not a string.
/// </summary>
internal sealed record SimplySignExeRegistration(
    string ProductCode,
    string ProductName,
    string? Publisher,
    string? Version,
    string? InstallLocation);

/// <summary>
/// Combines the Windows Installer registrations with matching uninstall registry entries of the
/// SimplySign Desktop application. Registry entries are added only when they pass verification.
/// </summary>
internal sealed partial class SimplySignInstallerProductSource : IWindowsInstallerProductSource
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private readonly IWindowsInstallerProductSource msiSource;
    /// <summary>
    /// Injected per hive and view, so the scan can run without touching the real registry.
    /// </summary>
    private readonly Func<RegistryHive, RegistryView, IReadOnlyList<SimplySignExeRegistration>> registrySource;
    private readonly ISdkSignToolExecutableInspector executableInspector;

    public SimplySignInstallerProductSource()
        : this(
            new WindowsInstallerProductSource(),
            ReadRegistrations,
            new WindowsSdkSignToolExecutableInspector())
    {
    }

    internal SimplySignInstallerProductSource(
        IWindowsInstallerProductSource msiSource,
        Func<RegistryHive, RegistryView, IReadOnlyList<SimplySignExeRegistration>> registrySource,
        ISdkSignToolExecutableInspector executableInspector)
    {
        this.msiSource = msiSource;
        this.registrySource = registrySource;
        this.executableInspector = executableInspector;
    }

    public IReadOnlyList<WindowsInstallerProductRegistration> FindRelatedProducts(string upgradeCode)
    {
        var registrations = new List<WindowsInstallerProductRegistration>();
        Exception? firstFailure = null;
        try
        {
            registrations.AddRange(msiSource.FindRelatedProducts(upgradeCode));
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            // Held back so that registry entries can still be returned when the installer API is
            // unavailable.
            firstFailure = exception;
        }

        // Every registry hive and registry view is evaluated; an unreadable one is skipped.
        if (StringComparer.Ordinal.Equals(
            upgradeCode,
            SimplySignInstallationProbe.ObservedUpgradeCode))
        {
            // Scans four combinations, LocalMachine 64 and 32, then CurrentUser 64 and 32. An
            // entry visible through both views is added once per view, and the probe's tie rule
            // then picks one.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    IReadOnlyList<SimplySignExeRegistration> exeRegistrations;
                    try
                    {
                        exeRegistrations = registrySource(hive, view);
                    }
                    catch (Exception exception) when (IsUnavailable(exception))
                    {
                        // An inaccessible hive or view is skipped and the remaining combinations
                        // are still read.
                        continue;
                    }

                    foreach (var registration in exeRegistrations)
                    {
                        if (IsVerifiedExeRegistration(registration))
                        {
                            // Entries added here still pass through the probe's own checks on
                            // braced code, name, publisher and minimum version.
                            registrations.Add(new WindowsInstallerProductRegistration(
                                registration.ProductCode,
                                registration.ProductName,
                                registration.Publisher!,
                                registration.Version!,
                                WindowsInstallerInstallState.Default));
                        }
                    }
                }
            }
        }

        if (registrations.Count == 0 && firstFailure is not null)
        {
            // ExceptionDispatchInfo keeps the original stack trace. The probe catches
            // Win32Exception and the DLL errors, so it then reports the installer as unavailable.
            ExceptionDispatchInfo.Capture(firstFailure).Throw();
        }

        return registrations;
    }

    private static IReadOnlyList<SimplySignExeRegistration> ReadRegistrations(RegistryHive hive, RegistryView view)
    {
        var registrations = new List<SimplySignExeRegistration>();
        // As with the installer source, a host that is not Windows has no registry to scan.
        if (!OperatingSystem.IsWindows())
        {
            return registrations;
        }

        // An explicit view reads the 64-bit or 32-bit registry regardless of the process bitness.
        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
        using var uninstallKey = baseKey.OpenSubKey(UninstallKey);
        if (uninstallKey is null)
        {
            // A missing uninstall key means no entries, not a failure.
            return registrations;
        }

        foreach (var productCode in uninstallKey.GetSubKeyNames())
        {
            try
            {
                using var productKey = uninstallKey.OpenSubKey(productCode);
                // An entry is skipped when its key cannot be opened, its DisplayName is missing or
                // not a string, or the name differs in any character.
                if (productKey?.GetValue("DisplayName") is not string productName ||
                    !StringComparer.Ordinal.Equals(
                        productName,
                        SimplySignInstallationProbe.ObservedProductName))
                {
                    continue;
                }

                registrations.Add(new SimplySignExeRegistration(
                    productCode,
                    productName,
                    productKey.GetValue("Publisher") as string,
                    productKey.GetValue("DisplayVersion") as string,
                    productKey.GetValue("InstallLocation") as string));
            }
            catch (Exception exception) when (IsUnavailable(exception))
            {
                // Skip one unreadable subkey.
            }
        }

        return registrations;
    }

    /// <summary>
    /// Only I/O and access failures count as unavailable. Any other exception propagates out of the
    /// scan.
    /// </summary>
    private static bool IsUnavailable(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException;
}
