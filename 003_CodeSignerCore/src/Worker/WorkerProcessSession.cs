/*
 * Runs one worker process per session. Start checks the path, records the caller's identity,
 * starts the worker, assigns it to a job and checks it against the launch policy. SendAsync writes
 * one request to standard input and reads standard output until a response arrives, passing
 * progress updates on along the way. A semaphore lets only one SendAsync or CompleteAsync use the
 * pipes at a time. The stopped flag, set once by CompleteAsync or TerminateAsync, makes later
 * sends fail, and captured stderr travels with timeout and crash exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CodeSigner.Core.Worker;

/// <summary>
/// The public constructor carries no stderr tail, and a null response throws ArgumentNullException.
/// </summary>
public sealed record WorkerSessionResult
{
    public WorkerSessionResult(WorkerResponse response, int processId)
        : this(response, processId, WorkerStderrDiagnostic.Empty)
    {
    }

    internal WorkerSessionResult(WorkerResponse response, int processId, WorkerStderrDiagnostic stderr)
    {
        Response = response ?? throw new ArgumentNullException(nameof(response));
        ProcessId = processId;
        WorkerStderrTail = stderr.Tail;
        WorkerStderrTruncated = stderr.Truncated;
    }

    public WorkerResponse Response { get; }

    public int ProcessId { get; }

    public string? WorkerStderrTail { get; }

    public bool WorkerStderrTruncated { get; }
}

/// <summary>
/// The stopped and disposed flags hold 0 or 1 and are flipped with Interlocked.Exchange, so
/// termination and disposal do their main work only on the first call.
/// </summary>
public sealed class WorkerProcessSession : IAsyncDisposable
{
    private const uint WorkerFailureExitCode = WorkerJob.TimeoutExitCode;
    private readonly Process process;
    private readonly WorkerJob job;
    private readonly WorkerStderrTailCapture stderrCapture;
    private int stopped, disposed;
    private readonly CancellationTokenSource stderrCancellation = new();
    private readonly SemaphoreSlim sendGate = new(1, 1);

    private WorkerProcessSession(Process process, WorkerJob job)
    {
        this.process = process;
        this.job = job;
        stderrCapture = WorkerStderrTailCapture.Start(process.StandardError.BaseStream, stderrCancellation.Token);
    }

    public int ProcessId => process.Id;

    public bool IsRunning => Volatile.Read(ref stopped) == 0 && !process.HasExited;

    public static WorkerProcessSession Start(string workerPath) => Start(workerPath, WorkerProcessLaunchPolicy.Validate);

    /// <summary>
    /// Only fully qualified paths are accepted. GetFullPath then normalizes segments such as ..
    /// before the file is checked for existence.
    /// </summary>
    internal static WorkerProcessSession Start(string workerPath, Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workerPath);
        ArgumentNullException.ThrowIfNull(validateLaunchPolicy);
        if (!Path.IsPathFullyQualified(workerPath))
        {
            throw new ArgumentException("The worker path must be absolute.", nameof(workerPath));
        }

        var fullPath = Path.GetFullPath(workerPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The worker executable does not exist.", fullPath);
        }

        // The launcher identity is captured before the worker starts, so a failure here leaves no
        // process behind.
        using var launcher = Process.GetCurrentProcess();
        var launcherIdentity = WorkerProcessIdentity.Capture(launcher);
        var started = Process.Start(WorkerProcessClient.CreateStartInfo(fullPath))
            ?? throw new InvalidOperationException("The worker process did not start.");
        // The worker joins the job before the policy check so the catch can end it with
        // job.Terminate. A Terminate failure is swallowed so that the original exception is
        // rethrown.
        var job = WorkerJob.CreateKillOnClose();
        try
        {
            job.Assign(started);
            validateLaunchPolicy(launcherIdentity, WorkerProcessIdentity.Capture(started));
            return new(started, job);
        }
        catch
        {
            try
            {
                job.Terminate(WorkerFailureExitCode);
            }
            catch (Exception)
            {
            }

            started.Dispose();
            job.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The timeout covers the whole exchange, from writing the request to reading the response, not
    /// each message.
    /// </summary>
    public async Task<WorkerSessionResult> SendAsync(
        WorkerRequest request,
        TimeSpan timeout,
        Action<WorkerProgress>? onProgress,
        CancellationToken cancellationToken)
    {
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            using var timeoutSource = new CancellationTokenSource(timeout);
            using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
            WorkerSessionResult? result = null;
            IOException? ambiguousFailure = null;
            try
            {
                await WorkerProtocol.WriteJsonLineAsync(process.StandardInput, request, operation.Token).ConfigureAwait(false);
                // Messages with neither progress nor a response are skipped, and the first response
                // ends the loop. Progress callbacks run inline, so a slow callback delays reading.
                while (true)
                {
                    operation.Token.ThrowIfCancellationRequested();
                    var message = await WorkerProtocol.ReadSessionMessageAsync(process.StandardOutput, operation.Token).ConfigureAwait(false);
                    if (message.Progress is not null)
                    {
                        onProgress?.Invoke(message.Progress);
                        continue;
                    }

                    if (message.Response is not null)
                    {
                        result = new(message.Response, process.Id);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    job.Terminate(WorkerFailureExitCode);
                }
                catch (Exception)
                {
                }

                await TerminateAsync().ConfigureAwait(false);
                throw new WorkerProcessTimeoutException(stderrCapture.Snapshot());
            }
            catch (WorkerInvalidMessageException)
            {
                try
                {
                    job.Terminate(WorkerFailureExitCode);
                }
                catch (Exception)
                {
                }

                throw new WorkerProcessCrashedException(GetExitCode(), stderrCapture.Snapshot());
            }
            catch (WorkerEndOfStreamException)
            {
                ambiguousFailure = new WorkerProcessCrashedException(GetExitCode(), stderrCapture.Snapshot());
            }
            catch (WorkerProtocolException error) when (error.Message != "The worker returned multiple responses.")
            {
                ambiguousFailure = new WorkerProcessCrashedException(GetExitCode(), stderrCapture.Snapshot());
            }

            // End-of-stream and other protocol errors arrive here with no result, so the worker is
            // terminated and awaited before the crash is thrown. A timeout or an invalid message ends
            // the worker through the job first. Cancellation by the caller is not caught and
            // propagates without stopping the worker.
            if (result is null)
            {
                await TerminateAsync().ConfigureAwait(false);
                throw ambiguousFailure!;
            }

            return result;
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// A call after stop returns the exit code, or WorkerFailureExitCode if the process still runs.
    /// Closing standard input gives the worker end of input. The worker and the stderr capture then
    /// have five seconds together before the worker is terminated and a timeout is thrown.
    /// </summary>
    public async Task<int> CompleteAsync(CancellationToken cancellationToken = default)
    {
        await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Interlocked.Exchange(ref stopped, 1) != 0)
            {
                return process.HasExited ? process.ExitCode : unchecked((int)WorkerFailureExitCode);
            }

            process.StandardInput.Close();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
                await stderrCapture.Completion.WaitAsync(deadline.Token).ConfigureAwait(false);
                return process.ExitCode;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    job.Terminate(WorkerFailureExitCode);
                }
                catch (Exception)
                {
                }

                await TerminateAsync().ConfigureAwait(false);
                throw new WorkerProcessTimeoutException(stderrCapture.Snapshot());
            }
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Only the first stopper calls job.Terminate, and its exceptions are ignored only when the
    /// process has already exited. If the worker has not exited after five seconds,
    /// OperationCanceledException escapes. If the stderr capture runs past another five seconds, it
    /// is cancelled and a timeout exception is thrown.
    /// </summary>
    public async Task TerminateAsync()
    {
        if (Interlocked.Exchange(ref stopped, 1) == 0)
        {
            try
            {
                job.Terminate(WorkerFailureExitCode);
            }
            catch (Exception) when (process.HasExited)
            {
            }
        }

        if (!process.HasExited)
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }

        try
        {
            await stderrCapture.Completion.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            stderrCancellation.Cancel();
            await stderrCapture.Completion.ConfigureAwait(false);
            throw new WorkerProcessTimeoutException(stderrCapture.Snapshot());
        }
    }

    /// <summary>
    /// The finally block releases every resource even when termination or the stderr wait throws. A
    /// second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                await TerminateAsync().ConfigureAwait(false);
                return;
            }

            await stderrCapture.Completion.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        finally
        {
            stderrCancellation.Cancel();
            stderrCancellation.Dispose();
            sendGate.Dispose();
            process.Dispose();
            job.Dispose();
        }
    }

    /// <summary>
    /// GetExitCode returns null while the worker runs, so crashes reported before exit carry no
    /// code.
    /// </summary>
    private void ThrowIfUnavailable()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (Volatile.Read(ref stopped) != 0 || process.HasExited)
        {
            throw new WorkerProcessCrashedException(GetExitCode(), stderrCapture.Snapshot());
        }
    }

    private int? GetExitCode() => process.HasExited ? process.ExitCode : null;
}

/// <summary>
/// Deriving from IOException lets SendAsync keep this exception in its IOException variable.
/// </summary>
public sealed class WorkerProcessCrashedException : IOException
{
    public int? ExitCode { get; }

    public string? WorkerStderrTail { get; }

    public bool WorkerStderrTruncated { get; }

    public WorkerProcessCrashedException(int? exitCode = null)
        : this(exitCode, WorkerStderrDiagnostic.Empty)
    {
    }

    internal WorkerProcessCrashedException(int? exitCode, WorkerStderrDiagnostic stderr)
        : base("The signing worker exited before returning a complete typed response.")
    {
        ExitCode = exitCode;
        WorkerStderrTail = stderr.Tail;
        WorkerStderrTruncated = stderr.Truncated;
    }
}
