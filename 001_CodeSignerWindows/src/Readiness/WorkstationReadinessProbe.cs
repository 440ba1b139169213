/*
 * Reports whether this workstation can sign at all: a 64-bit Windows operating system.
 */
namespace CodeSigner.Windows.Readiness;

internal sealed class WorkstationReadinessProbe
{
    public WorkstationReadiness Probe()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            return new WorkstationReadiness(WorkstationSupportStatus.UnsupportedOperatingSystem, "WindowsRequired");
        }

        return Environment.Is64BitOperatingSystem
            ? new WorkstationReadiness(WorkstationSupportStatus.Supported, "None")
            : new WorkstationReadiness(WorkstationSupportStatus.UnsupportedArchitecture, "Requires64BitWindows");
    }
}
