/*
 * Runs the worker health probe against the app path beside the test binaries. The built worker
 * must be reported ready on Windows and a launch failure elsewhere. A missing worker file must be
 * reported as MissingWorkerAssembly and marked eligible for repair.
 */
using CodeSigner.Core.Worker;

namespace CodeSigner.Tests.Worker;

public sealed class WorkerHealthProbeTests
{
    private static readonly string App = Path.Combine(AppContext.BaseDirectory, "CodeSigner.App.exe");

    [Fact]
    public async Task ProbeFindsTheBuiltWorkerReadyAndReportsAMissingOne()
    {
        // The worker binary carries the .exe suffix only on Windows, so the name is picked per
        // platform to find the real build output.
        var worker = OperatingSystem.IsWindows() ? "CodeSigner.Worker.exe" : "CodeSigner.Worker";

        var ready = await new WorkerHealthProbe(App, worker).ProbeAsync(CancellationToken.None);
        var missing = await new WorkerHealthProbe(App, "Missing.Worker.exe").ProbeAsync(CancellationToken.None);

        // Off Windows the launch stops at the process-token check (advapi32), a launch failure.
        Assert.Equal(OperatingSystem.IsWindows() ? WorkerLaunchReason.None : WorkerLaunchReason.LaunchFailure, ready.Reason);
        Assert.Equal(WorkerLaunchReason.MissingWorkerAssembly, missing.Reason);
        Assert.True(missing.RepairEligible);
    }
}
