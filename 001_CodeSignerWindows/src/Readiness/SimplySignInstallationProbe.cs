/*
 * Finds the newest verified registration of one desktop client among the Windows Installer
 * products related to a fixed upgrade code. The probe asks a product source for related
 * registrations, filters them by braced product code, exact name, exact publisher and a minimum
 * version, and returns the best match or a not-installed result that carries a diagnostic code.
 * The native source pages through related products by index, reads three properties per product
 * with a size-then-fetch pattern and queries the install state. It throws Win32Exception on any
 * unexpected status. The installer API sits behind an interface, so the paging and parsing can run
 * against a fake.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// Detects the installed SimplySign Desktop product family by its upgrade code, exact product name,
/// exact publisher and a minimum version. When several registrations qualify, the highest version wins;
/// a version tie goes to the ordinally lowest product code.
/// </summary>
public sealed class SimplySignInstallationProbe
{
    public const string ObservedUpgradeCode = "{541ED859-5757-467F-8331-8A69C410A6AF}";
    public const string ObservedProductName = "proCertum SmartSign SimplySign Desktop";
    public const string ObservedPublisher = "Certum";
    public const string ObservedAuthenticodePublisher = "Asseco Data Systems S.A.";
    public const string ObservedVersion = "9.2.14.61";

    private static readonly Version MinimumObservedVersion = Version.Parse(ObservedVersion);

    private readonly IWindowsInstallerProductSource productSource;

    /// <summary>
    /// The default path uses the combined source, which merges installer registrations with
    /// verified uninstall registry entries.
    /// </summary>
    public SimplySignInstallationProbe()
        : this(new SimplySignInstallerProductSource())
    {
    }

    internal SimplySignInstallationProbe(IWindowsInstallerProductSource productSource)
    {
        this.productSource = productSource ?? throw new ArgumentNullException(nameof(productSource));
    }

    public SimplySignInstallation Probe()
    {
        IReadOnlyList<WindowsInstallerProductRegistration> registrations;
        try
        {
            registrations = productSource.FindRelatedProducts(ObservedUpgradeCode);
        }
        catch (Exception exception) when (
            exception is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            // Failure to load or call the installer API becomes a not-installed result with its
            // own diagnostic code. Any other exception type still escapes to the caller.
            return NotInstalled("WindowsInstallerUnavailable");
        }

        WindowsInstallerProductRegistration? selected = null;
        Version? selectedVersion = null;
        foreach (var registration in registrations)
        {
            if (!IsVerifiedFamilyRegistration(registration, out var version))
            {
                continue;
            }

            var replacesSelection = selectedVersion is null || version > selectedVersion;
            // On equal versions the ordinally smaller product code wins. Because of this, the
            // selection does not depend on the order in which the source listed the products.
            var deterministicTie = selected is not null &&
                version == selectedVersion &&
                string.CompareOrdinal(
                    registration.ProductCode,
                    selected.ProductCode) < 0;
            if (!replacesSelection && !deterministicTie)
            {
                continue;
            }

            selected = registration;
            selectedVersion = version;
        }

        // The reported version is the registration's raw string, not the parsed Version used for
        // ranking.
        return selected is null
            ? NotInstalled("VerifiedRegistrationNotFound")
            : new SimplySignInstallation(
                SimplySignInstallationStatus.Installed,
                ObservedUpgradeCode,
                selected.ProductCode,
                selected.ProductName,
                selected.Publisher,
                selected.Version,
                "None");
    }

    /// <summary>
    /// The checks short-circuit from left to right, so the out version stays null when an earlier
    /// check fails. Name and publisher must match ordinally, so a difference in case or an extra
    /// space rejects the entry. The version must parse as 2 to 4 numeric parts; "9.3" parses and
    /// ranks above the minimum.
    /// </summary>
    private static bool IsVerifiedFamilyRegistration(
        WindowsInstallerProductRegistration registration,
        out Version? version)
    {
        version = null;
        // The "B" format demands a braced GUID of 38 characters, so an uninstall subkey with any
        // other name fails here.
        if (!Guid.TryParseExact(registration.ProductCode, "B", out _) ||
            !StringComparer.Ordinal.Equals(registration.ProductName, ObservedProductName) ||
            !StringComparer.Ordinal.Equals(registration.Publisher, ObservedPublisher) ||
            !Version.TryParse(registration.Version, out version) ||
            version < MinimumObservedVersion)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every product field is null, but the searched upgrade code is still reported alongside the
    /// diagnostic code.
    /// </summary>
    private static SimplySignInstallation NotInstalled(string diagnosticCode) =>
        new(
            SimplySignInstallationStatus.NotInstalled,
            ObservedUpgradeCode,
            ProductCode: null,
            ProductName: null,
            Publisher: null,
            Version: null,
            diagnosticCode);
}

/// <summary>
/// Uses the public Windows Installer enumeration functions and never executes an installer or Certum helper.
/// The API boundary lets the parsing and pagination be exercised without touching the host.
/// Only products whose name, publisher and version string can all be read are reported.
/// </summary>
internal sealed class WindowsInstallerProductSource : IWindowsInstallerProductSource
{
    private const uint ErrorSuccess = 0;
    private const uint ErrorMoreData = 234;
    private const uint ErrorNoMoreItems = 259;

    private readonly IWindowsInstallerApi windowsInstallerApi;

    public WindowsInstallerProductSource()
        : this(new NativeWindowsInstallerApi())
    {
    }

    internal WindowsInstallerProductSource(IWindowsInstallerApi windowsInstallerApi)
    {
        this.windowsInstallerApi = windowsInstallerApi ?? throw new ArgumentNullException(nameof(windowsInstallerApi));
    }

    public IReadOnlyList<WindowsInstallerProductRegistration> FindRelatedProducts(string upgradeCode)
    {
        // Hosts that are not Windows report no products and never call into msi.dll.
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<WindowsInstallerProductRegistration>();
        }

        var registrations = new List<WindowsInstallerProductRegistration>();
        uint productIndex = 0;
        while (true)
        {
            // A braced GUID is 38 characters, plus 1 for the terminator. A fresh buffer per index
            // keeps characters from the previous product out of this one.
            var buffer = new char[39];
            var result = windowsInstallerApi.EnumRelatedProducts(
                upgradeCode,
                reserved: 0,
                productIndex,
                buffer);
            if (result == ErrorNoMoreItems)
            {
                break;
            }

            if (result != ErrorSuccess)
            {
                // Any other status stops the whole enumeration. The combined source and the probe
                // both catch Win32Exception.
                throw new Win32Exception(unchecked((int)result));
            }

            var nullTerminator = Array.IndexOf(buffer, '\0');
            // When no terminator is present, the whole buffer is taken as the code.
            var productCodeLength = nullTerminator >= 0 ? nullTerminator : buffer.Length;
            var productCode = new string(buffer, 0, productCodeLength);
            var productName = ReadProductProperty(productCode, "ProductName");
            var publisher = ReadProductProperty(productCode, "Publisher");
            var version = ReadProductProperty(productCode, "VersionString");
            // A product with any unreadable property is skipped, but the index still advances so
            // the paging continues.
            if (productName is not null && publisher is not null && version is not null)
            {
                var installState = (WindowsInstallerInstallState)
                    windowsInstallerApi.QueryProductState(productCode);
                registrations.Add(new WindowsInstallerProductRegistration(
                    productCode,
                    productName,
                    publisher,
                    version,
                    installState));
            }

            productIndex++;
        }

        return registrations;
    }

    /// <summary>
    /// Returns null rather than throwing, so one unreadable property only drops that product.
    /// </summary>
    private string? ReadProductProperty(string productCode, string propertyName)
    {
        uint valueLength = 0;
        // With no buffer and a length of 0, this call only reports the needed length in
        // characters.
        var result = windowsInstallerApi.GetProductInfo(productCode, propertyName, value: null, ref valueLength);
        switch (result)
        {
            case ErrorSuccess:
            case ErrorMoreData:
                // The reported length excludes the null terminator, so the second pass asks for it too.
                var buffer = new char[checked((int)valueLength) + 1];
                valueLength++;
                result = windowsInstallerApi.GetProductInfo(productCode, propertyName, buffer, ref valueLength);
                // Any status other than success on the second pass, such as ERROR_MORE_DATA, makes
                // the property count as unreadable.
                return result == ErrorSuccess
                    ? new string(buffer, 0, checked((int)valueLength))
                    : null;
            default:
                // Malformed or opaque property data is not evidence that the verified fields exist.
                return null;
        }
    }
}

/// <summary>
/// Mirrors the three msi.dll calls, so the source can be tested with a fake that returns chosen
/// status codes and buffers.
/// </summary>
internal interface IWindowsInstallerApi
{
    uint EnumRelatedProducts(string upgradeCode, uint reserved, uint productIndex, char[] productCode);

    uint GetProductInfo(string productCode, string propertyName, char[]? value, ref uint valueLength);

    /// <summary>
    /// This default implementation lets fakes skip the state query; they then report the Default
    /// state.
    /// </summary>
    int QueryProductState(string productCode) =>
        (int)WindowsInstallerInstallState.Default;
}

/// <summary>
/// Thin P/Invoke wrappers over the Unicode entry points. A missing DLL or export surfaces as
/// DllNotFoundException or EntryPointNotFoundException when a method is first called.
/// </summary>
internal sealed class NativeWindowsInstallerApi : IWindowsInstallerApi
{
    /// <summary>
    /// The [Out] char array is marshalled as a writable UTF-16 buffer that the native call fills.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiEnumRelatedProducts(
        string upgradeCode,
        uint reserved,
        uint productIndex,
        [Out] char[] productCode);

    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint MsiGetProductInfo(
        string productCode,
        string propertyName,
        [Out] char[]? value,
        ref uint valueLength);

    [DllImport("msi.dll", EntryPoint = "MsiQueryProductStateW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MsiQueryProductState(string productCode);

    public uint EnumRelatedProducts(
        string upgradeCode,
        uint reserved,
        uint productIndex,
        char[] productCode) =>
        MsiEnumRelatedProducts(upgradeCode, reserved, productIndex, productCode);

    public uint GetProductInfo(string productCode, string propertyName, char[]? value, ref uint valueLength) =>
        MsiGetProductInfo(productCode, propertyName, value, ref valueLength);

    public int QueryProductState(string productCode) =>
        MsiQueryProductState(productCode);
}
