/*
 * Describes one installed product by code, name, publisher, version and install state.
 */
using CodeSigner.Core;

namespace CodeSigner.Windows.Readiness;

internal sealed record WindowsInstallerProductRegistration(
    string ProductCode,
    string ProductName,
    string Publisher,
    string Version,
    WindowsInstallerInstallState InstallState = WindowsInstallerInstallState.Default)
{
    /// <summary>
    /// Casts the enum to its underlying integer, giving callers the numeric install-state code.
    /// </summary>
    public int InstallStateCode => (int)InstallState;
}
