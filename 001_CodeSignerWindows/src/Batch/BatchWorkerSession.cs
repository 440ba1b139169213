/*
 * Runs the signing of one file in a worker process and returns the worker's reply with its
 * diagnostics. The factory starts one worker process per session. A signing call builds a request
 * from the signing plan, the absolute file paths and the current process's identity, then sends
 * it. Each progress report is checked against the plan's contract before its phase is mapped for
 * the caller. The interface's default methods let other session types return results without
 * stderr and refuse an enabled SDK fallback.
 */
using System.Diagnostics;
using System.IO;
using CodeSigner.Core.Worker;

namespace CodeSigner.Windows.Batch;

/// <summary>
/// Holds the worker's response, the tail of its stderr, and whether that tail was cut short; the
/// default interface methods leave the tail null and the flag false.
/// </summary>
public sealed record BatchWorkerSigningResult(
    WorkerResponse Response,
    string? WorkerStderrTail = null,
    bool WorkerStderrTruncated = false);

public interface IBatchWorkerSession : IAsyncDisposable
{
    int ProcessId { get; }
    bool IsRunning { get; }
    Task<WorkerResponse> SignAsync(
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        Action<BatchWorkerPhase> reportProgress,
        TimeSpan timeout,
        CancellationToken cancellationToken);
    Task<int> CompleteAsync(CancellationToken cancellationToken);
    Task TerminateAsync();

    /// <summary>
    /// Default for sessions that implement only SignAsync; operationId is ignored and no stderr is
    /// reported.
    /// </summary>
    async Task<BatchWorkerSigningResult> SignWithDiagnosticsAsync(
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        string? operationId,
        Action<BatchWorkerPhase> reportProgress,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var response = await SignAsync(
                originalPath,
                stagedPath,
                signingPlanJson,
                reportProgress,
                timeout,
                cancellationToken)
            .ConfigureAwait(false);
        return new BatchWorkerSigningResult(response, null, false);
    }

    /// <summary>
    /// A session using this default runs only with the fallback disabled and no candidate; anything
    /// else throws before signing starts.
    /// </summary>
    async Task<BatchWorkerSigningResult> SignWithDiagnosticsAsync(
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        string? operationId,
        WorkerSdkFallback sdkFallback,
        Action<BatchWorkerPhase> reportProgress,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sdkFallback);
        if (sdkFallback.Enabled || sdkFallback.Candidate is not null)
            throw new InvalidOperationException(
                "This Worker session implementation cannot carry an enabled SDK fallback snapshot.");
        return await SignWithDiagnosticsAsync(
            originalPath,
            stagedPath,
            signingPlanJson,
            operationId,
            reportProgress,
            timeout,
            cancellationToken)
            .ConfigureAwait(false);
    }
}

public sealed class ProcessBatchWorkerSessionFactory : IBatchWorkerSessionFactory
{
    private readonly string workerPath;

    public ProcessBatchWorkerSessionFactory(string workerPath)
    {
        // Resolved once, against the current directory at construction, so later directory changes
        // do not alter which worker starts.
        this.workerPath = Path.GetFullPath(
            workerPath ?? throw new ArgumentNullException(nameof(workerPath)));
    }

    public ValueTask<IBatchWorkerSession> StartAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the start. Start is called synchronously, so the
        // returned ValueTask is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<IBatchWorkerSession>(
            new ProcessBatchWorkerSession(WorkerProcessSession.Start(workerPath)));
    }

    private sealed class ProcessBatchWorkerSession : IBatchWorkerSession
    {
        private readonly WorkerProcessSession session;

        public ProcessBatchWorkerSession(WorkerProcessSession session)
        {
            this.session = session;
        }

        public int ProcessId => session.ProcessId;
        public bool IsRunning => session.IsRunning;

        /// <summary>
        /// Each overload delegates to the next. The chain passes a null operation id and
        /// WorkerSdkFallback.Disabled where the caller supplied none.
        /// </summary>
        public async Task<WorkerResponse> SignAsync(
            string originalPath,
            string stagedPath,
            string signingPlanJson,
            Action<BatchWorkerPhase> reportProgress,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            var result = await SignWithDiagnosticsAsync(
                    originalPath,
                    stagedPath,
                    signingPlanJson,
                    operationId: null,
                    reportProgress,
                    timeout,
                    cancellationToken)
                .ConfigureAwait(false);
            return result.Response;
        }

        public async Task<BatchWorkerSigningResult> SignWithDiagnosticsAsync(
            string originalPath,
            string stagedPath,
            string signingPlanJson,
            string? operationId,
            Action<BatchWorkerPhase> reportProgress,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            return await SignWithDiagnosticsAsync(
                    originalPath,
                    stagedPath,
                    signingPlanJson,
                    operationId,
                    WorkerSdkFallback.Disabled,
                    reportProgress,
                    timeout,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<BatchWorkerSigningResult> SignWithDiagnosticsAsync(
            string originalPath,
            string stagedPath,
            string signingPlanJson,
            string? operationId,
            WorkerSdkFallback sdkFallback,
            Action<BatchWorkerPhase> reportProgress,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(reportProgress);
            ArgumentNullException.ThrowIfNull(sdkFallback);
            // Disposed when the method returns; only its id and start time are read, and both go
            // into the request.
            using var owner = Process.GetCurrentProcess();
            // The plan's subject, capability, engine and verification go into the request and are
            // later used to check each progress report.
            var contract = WorkerSigningContract.FromSigningPlanJson(signingPlanJson);
            var request = new WorkerRequest(
                WorkerProtocol.ProtocolVersion,
                "sign_batch",
                Path.GetFullPath(originalPath),
                Path.GetFullPath(stagedPath),
                signingPlanJson,
                owner.Id,
                new DateTimeOffset(
                    owner.StartTime.ToUniversalTime(), TimeSpan.Zero),
                operationId,
                contract.Subject,
                contract.Capability,
                contract.Engine,
                contract.Verification,
                sdkFallback);
            var signingResult = await session.SendAsync(
                    request,
                    timeout,
                    progress =>
                    {
                        // A progress report whose contract differs from the plan raises a protocol
                        // error coded subject_capability_mismatch instead of being passed on.
                        if (!contract.Matches(progress))
                            throw new WorkerProtocolException(
                                "subject_capability_mismatch",
                                "The worker progress contract does not match the signing plan.",
                                null);
                        // Map throws on an unknown phase, so reportProgress only ever sees the
                        // three known phases.
                        reportProgress(Map(progress));
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return new BatchWorkerSigningResult(
                signingResult.Response,
                signingResult.WorkerStderrTail,
                signingResult.WorkerStderrTruncated);
        }

        public Task<int> CompleteAsync(CancellationToken cancellationToken)
        {
            return session.CompleteAsync(cancellationToken);
        }

        public Task TerminateAsync() => session.TerminateAsync();

        public ValueTask DisposeAsync() => session.DisposeAsync();

        /// <summary>
        /// Phase text is compared exactly and case-sensitively, so any other spelling or casing
        /// throws invalid_frame.
        /// </summary>
        private static BatchWorkerPhase Map(WorkerProgress progress) => progress.Phase switch
        {
            "signing_primary" => BatchWorkerPhase.SigningPrimary,
            "signing_secondary" => BatchWorkerPhase.SigningSecondary,
            "verifying" => BatchWorkerPhase.Verifying,
            _ => throw new WorkerProtocolException(
                "invalid_frame",
                "The worker emitted an unknown progress phase.",
                null),
        };
    }
}
