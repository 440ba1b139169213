/*
 * Checks that the signing worker can start and answer: it launches the worker the way a signing
 * session does, sends one probe request and expects "ready". Each way this can fail becomes a
 * launch diagnostic: the worker file (or its assembly beside it) missing, the .NET runtime missing
 * (the host's exit codes for a missing framework), or any other launch failure with its codes.
 */
using System.ComponentModel;

namespace CodeSigner.Core.Worker;

/// <summary>
/// Launches the worker as a signing session would, sends one probe request, and turns the launch
/// and protocol failures it catches into a WorkerLaunchDiagnostic instead of an exception.
/// </summary>
public sealed class WorkerHealthProbe
{
    /// <summary>
    /// A worker crash with either of these exit codes is reported as MissingDotnet rather than
    /// LaunchFailure.
    /// </summary>
    private const int FrameworkMissingExitCode = unchecked((int)0x80008096);
    private const int HostLibraryMissingExitCode = unchecked((int)0x80008083);
    /// <summary>
    /// Bounds the wait for the probe's answer; an answer that comes later ends in
    /// WorkerProcessTimeoutException.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);
    private readonly string workerPath;

    /// <summary>A relative worker path is taken from the application's folder.</summary>
    public WorkerHealthProbe(string applicationPath, string workerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workerPath);
        // Example: application "C:\App\app.exe" and worker "sub\w.exe" give "C:\App\sub\w.exe"; a
        // fully qualified worker path is kept as given.
        this.workerPath = Path.IsPathFullyQualified(workerPath)
            ? workerPath
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(applicationPath)) ?? string.Empty, workerPath);
    }

    public async Task<WorkerLaunchDiagnostic> ProbeAsync(CancellationToken cancellationToken)
    {
        // The assembly sits beside the worker with ".exe" swapped for ".dll": "C:\App\w.exe"
        // checks "C:\App\w.dll", while a path without ".exe", such as "w", becomes "w.dll".
        string assembly = (workerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? workerPath[..^4] : workerPath) + ".dll";
        // Checked before launching, so a missing file is reported as MissingWorkerAssembly and not
        // as a generic launch failure.
        if (!File.Exists(workerPath) || !File.Exists(assembly))
        {
            return WorkerLaunchDiagnosticMapper.ForReason(WorkerLaunchReason.MissingWorkerAssembly);
        }

        WorkerProcessSession session;
        try
        {
            session = WorkerProcessSession.Start(workerPath);
        }
        catch (Win32Exception exception)
        {
            // Only a Win32Exception carries a native error code, so only this branch reports one.
            return new WorkerLaunchDiagnostic(WorkerLaunchReason.LaunchFailure, exception.HResult, exception.NativeErrorCode, null, WorkerStderrDiagnostic.Empty);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            return new WorkerLaunchDiagnostic(WorkerLaunchReason.LaunchFailure, exception.HResult, null, null, WorkerStderrDiagnostic.Empty);
        }

        // Disposing the session when the block ends stops the worker, whichever return is taken.
        await using (session.ConfigureAwait(false))
        {
            try
            {
                // The probe sends no payload, only the protocol version and the operation name.
                var request = new WorkerRequest(WorkerProtocol.ProtocolVersion, "probe", string.Empty);
                WorkerSessionResult result = await session.SendAsync(request, ProbeTimeout, null, cancellationToken).ConfigureAwait(false);
                // Anything but a successful answer with code "ready" counts as a launch failure,
                // reported without codes.
                return result.Response.Success && result.Response.Code == "ready"
                    ? WorkerLaunchDiagnosticMapper.ForReason(WorkerLaunchReason.None)
                    : WorkerLaunchDiagnosticMapper.ForReason(WorkerLaunchReason.LaunchFailure);
            }
            catch (WorkerProcessCrashedException exception)
            {
                WorkerLaunchReason reason = exception.ExitCode is FrameworkMissingExitCode or HostLibraryMissingExitCode
                    ? WorkerLaunchReason.MissingDotnet
                    : WorkerLaunchReason.LaunchFailure;
                // Keeps the exit code and the redacted stderr tail, so the diagnostic shows why
                // the worker ended.
                return new WorkerLaunchDiagnostic(reason, exception.HResult, null, exception.ExitCode, new WorkerStderrDiagnostic(exception.WorkerStderrTail, exception.WorkerStderrTruncated));
            }
            catch (WorkerProcessTimeoutException exception)
            {
                return new WorkerLaunchDiagnostic(WorkerLaunchReason.LaunchFailure, exception.HResult, null, null, new WorkerStderrDiagnostic(exception.WorkerStderrTail, exception.WorkerStderrTruncated));
            }
            catch (Exception exception) when (exception is WorkerProtocolException or IOException or InvalidOperationException)
            {
                // OperationCanceledException is not among the caught types, so a cancelled probe
                // reaches the caller as an exception.
                return new WorkerLaunchDiagnostic(WorkerLaunchReason.LaunchFailure, exception.HResult, null, null, WorkerStderrDiagnostic.Empty);
            }
        }
    }
}
