using System.Security.Cryptography.X509Certificates;
using CodeSigner.App.Services;
using CodeSigner.App.ViewModels;
using CodeSigner.Core.Worker;
using CodeSigner.Tests.Windows;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Tests.App;

/// <summary>
/// The app's jobs through the view model as ProductionComposition joins it: real admission,
/// planning, readiness probe, batch adapter and orchestrator, runtime event log and queue audit.
/// Fakes stand only for what the OS gives on Windows (the shell, the SIP and readiness facts that
/// are missing here, the installer launch) and for the worker process.
/// </summary>
public sealed class AppJobTests : IAsyncDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary tree. Diagnostics, inputs under in and outputs
    /// under out all live below it, so DisposeAsync removes everything with one delete.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("codesigner-app-").FullName;
    private readonly RecordingShell shell = new();
    /// <summary>
    /// One object serves as both session factory and session. The test sets failures and reads
    /// Calls and Fallback on the same instance the orchestrator uses.
    /// </summary>
    private readonly FakeWorker worker = new();
    private readonly FoundSdkSignTool sdk = new();
    private readonly SigningWorkbenchViewModel viewModel;
    private readonly SigningRuntimeEventLog log;

    public AppJobTests()
    {
        // The log writes under root/diagnostics, and the export test compares its file name with
        // what the shell received.
        log = new SigningRuntimeEventLog(Path.Combine(root, "diagnostics"));
        // This path is handed to the health service twice. The repair and start-failure tests
        // depend on what that service reports for it.
        var workerPath = Path.Combine(AppContext.BaseDirectory, "CodeSigner.Worker.exe");
        var batch = new SequentialBatchAdapter(new SequentialBatchOrchestrator(worker, TimeSpan.FromMinutes(1)), log);
        // The maintenance runner gets root as its folder and a launch delegate that completes with
        // 0 without starting any process. The repair test then expects Succeeded.
        var repair = new RepairService(new NsisMaintenance(() => root, _ => Task.FromResult(0)));
        // Arguments follow the view model's constructor. The lambda passed after the repair
        // service always answers true.
        viewModel = new SigningWorkbenchViewModel(
            new WindowsFactsReadiness(), new PolicyProbeIntake(), batch, shell,
            new ProductionWorkerHealthService(workerPath, workerPath, log), repair,
            _ => ValueTask.FromResult(true), sdk, new SigningRuntimeQueueAuditSink(log));
    }

    public async ValueTask DisposeAsync()
    {
        // The view model is disposed first, and only then is the tree holding its log and outputs
        // deleted.
        await viewModel.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Writes the test PE image under root/in, creating that folder on first use.
    /// </summary>
    private string WritePe(string name)
    {
        var path = Path.Combine(root, "in", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, WindowsFilesBatchTests.PeBytes());
        return path;
    }

    /// <summary>
    /// Brings the queue to the point where Sign can act. Refreshing readiness supplies the
    /// certificate, and output is planned into root/out before the row is selected.
    /// </summary>
    private async Task<QueueItemViewModel> ReadyRowAsync()
    {
        await viewModel.InitializeAsync();
        await viewModel.RefreshCommand.ExecuteAsync(null);
        await viewModel.AddFilesCommand.ExecuteAsync(new[] { WritePe("tool.exe") });
        var row = Assert.Single(viewModel.Rows);
        // Detection runs on a background task, so this polls at most 200 times with 10 ms pauses,
        // about two seconds. It returns after that bound whether or not detection has finished.
        for (var i = 0; i < 200 && row.DetectionState is QueueItemDetectionState.Pending or QueueItemDetectionState.Running; i++) await Task.Delay(10);
        // root/out does not exist yet; the sign test later finds the signed copy there.
        await viewModel.ReplanOutputRootAsync(Path.Combine(root, "out"));
        await viewModel.SetCurrentItemAsync(row.ItemId);
        return row;
    }

    [Fact]
    public async Task AddFilesDetectsTheFileAndShowsWhyAMissingPathWasRefused()
    {
        // This path is never written, so admission refuses it while the real file goes on to
        // detection.
        var missing = Path.Combine(root, "missing.exe");

        // Both paths go in one call, and only the existing file becomes a row.
        await viewModel.AddFilesCommand.ExecuteAsync(new[] { WritePe("tool.exe"), missing });
        var row = Assert.Single(viewModel.Rows);
        for (var i = 0; i < 200 && row.DetectionState is QueueItemDetectionState.Pending or QueueItemDetectionState.Running; i++) await Task.Delay(10);

        Assert.Equal(QueueItemDetectionState.Supported, row.DetectionState);
        // The refusal message names the file by its file name only, not its full path.
        Assert.Equal("签名文件不存在：missing.exe", viewModel.InputError);
        // Null here means the queue audit sink raised no blocker for this admission.
        Assert.Null(viewModel.AuditBlockerReasonCode);
    }

    [Fact]
    public async Task SignRunsTheBatchAdapterAndPublishesTheRow()
    {
        var row = await ReadyRowAsync();
        // The disabled reason is passed as the assertion message, so a failure shows why signing
        // was refused.
        Assert.True(viewModel.CanSignQueue, viewModel.QueueSignDisabledReason);

        await viewModel.SignCommand.ExecuteAsync(null);

        // One worker call is made for one row, and the row ends Published.
        Assert.Equal((1, BatchItemState.Published), (worker.Calls, row.State));
        Assert.Equal(WindowsFilesBatchTests.PeBytes().Length + 4, new FileInfo(Path.Combine(root, "out", "tool.exe")).Length);
    }

    [Fact]
    public async Task AnOutputFolderThatHoldsTheInputBlocksTheRowWithThePlannersReason()
    {
        var row = await ReadyRowAsync();

        // Moving the output root onto root/in, which holds tool.exe, makes the plan for this row
        // invalid.
        await viewModel.ReplanOutputRootAsync(Path.Combine(root, "in"));
        // The Blocked state arrives asynchronously, so the test polls for up to about two seconds.
        for (var i = 0; i < 200 && row.PreflightState != QueueItemPreflightState.Blocked; i++) await Task.Delay(10);

        Assert.Equal(QueueItemPreflightState.Blocked, row.PreflightState);
        Assert.Equal("签名文件不能位于输出目录内：tool.exe", row.PreflightIssue!.Message);
        // An invalidated plan keeps its output generation but is no plan for it.
        row.InvalidateOutputPlan();
        Assert.False(row.HasOutputPlan(row.OutputGeneration));
    }

    [Fact]
    public async Task SignCarriesTheSdkSignToolFallbackThatDiscoveryFound()
    {
        sdk.Found = new TrustedSdkSignToolCandidate(@"C:\Program Files (x86)\Windows Kits\10\bin\10.0.26100.0\x64\signtool.exe",
            new Version(10, 0, 26100, 0), new Version(10, 0, 26100, 1), "Microsoft", "Microsoft Corporation", "Windows SDK", new string('B', 64));
        await ReadyRowAsync();

        await viewModel.SignCommand.ExecuteAsync(null);

        Assert.True(viewModel.SdkSignToolFallbackEnabledForSession);
        // The hash goes in as 64 uppercase B and must reach the worker as 64 lowercase b.
        // SdkVersion is the candidate's first version, not its second.
        Assert.Equal((true, "10.0.26100.0", new string('b', 64)), (worker.Fallback!.Enabled, worker.Fallback.Candidate!.SdkVersion, worker.Fallback.Candidate.Sha256));
    }

    [Fact]
    public async Task CancelStopsTheRunningItemAndPublishesNothing()
    {
        var row = await ReadyRowAsync();
        var entered = new TaskCompletionSource();
        // The hook runs inside the worker's sign call and blocks until the token is cancelled,
        // which holds the item in its running state.
        worker.BeforeSigning = async token =>
        {
            // Signals the test that signing has started, so Cancel is sent while the item is
            // running.
            entered.SetResult();
            await Task.Delay(Timeout.Infinite, token);
        };

        // Not awaited yet, so the command keeps running while the test cancels it.
        var signing = viewModel.SignCommand.ExecuteAsync(null);
        // The ten-second limits keep a cancel path that never completes from hanging the test run.
        await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(viewModel.CancelCommand.CanExecute(null));
        await viewModel.CancelCommand.ExecuteAsync(null);
        await signing.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(BatchItemState.Cancelled, row.State);
        // The staged copy never reached root/out. IsBusy being false shows that the command
        // finished.
        Assert.False(File.Exists(Path.Combine(root, "out", "tool.exe")));
        Assert.False(viewModel.IsBusy);
    }

    [Fact]
    public async Task AWorkerThatCannotStartWhileSigningShowsWorkerRecovery()
    {
        var row = await ReadyRowAsync();
        // StartAsync now returns a faulted task, so the run fails before any SignAsync call.
        worker.StartFailure = new IOException("no worker");

        await viewModel.SignCommand.ExecuteAsync(null);

        // Before the run the health probe reported the missing worker executable; now the launch failure shows.
        Assert.Equal(BatchItemState.Failed, row.State);
        Assert.True(viewModel.IsWorkerRecoveryVisible);
        // launch-failure in the message is the reason code the view model shows for the
        // IOException raised at start.
        Assert.Equal("Worker 无法启动（launch-failure）", viewModel.WorkerRecoveryMessage);
    }

    [Fact]
    public async Task RefreshReadinessLoadsTheCertificatesAndStatuses()
    {
        await viewModel.InitializeAsync();
        // Initialize alone loads no certificates; they arrive with Refresh.
        Assert.Empty(viewModel.Certificates);

        await viewModel.RefreshCommand.ExecuteAsync(null);

        // The single certificate is the one WindowsFactsReadiness supplies, and it becomes the
        // primary one.
        Assert.Equal(new string('A', 40), Assert.Single(viewModel.Certificates).Thumbprint);
        Assert.Equal(viewModel.Certificates[0], viewModel.PrimaryCertificate);
        // The bridge status comes from the real probe, which the readiness override leaves
        // untouched.
        Assert.Equal("Windows PowerShell 5.1 签名桥不可用", viewModel.PowerShellBridgeStatus);
    }

    [Fact]
    public async Task ExportDiagnosticsWithARowSelectedWritesTheBundle()
    {
        await ReadyRowAsync();

        await viewModel.ExportDiagnosticsCommand.ExecuteAsync(null);

        var exported = shell.Exported!;
        Assert.Equal(Path.GetFileName(log.Path), exported["diagnosticLogFileName"]);
        Assert.Equal("unavailable", exported["powerShellBridgeAvailability"]);
        // Any of the three values is accepted because this key reflects the real SDK locator's
        // result on the machine running the test.
        Assert.Contains(exported["sdkSignToolPathStatus"], new object[] { "canonical_verified", "rejected", "not_found" });
        Assert.Equal("diagnostics.json", viewModel.LastDiagnosticsPath);
        Assert.Null(viewModel.AuditBlockerReasonCode);
    }

    [Fact]
    public async Task RepairWorkerRunsTheMaintenanceProgramAndReportsItsOutcome()
    {
        await ReadyRowAsync();
        // The worker's executable is not beside the tests, so the worker is unhealthy and repair is offered.
        Assert.True(viewModel.IsWorkerRepairOffered);

        // Runs NsisMaintenance with the stubbed launcher. The worker executable is still absent
        // afterwards, so the message reports that it still cannot start.
        await viewModel.RepairWorkerCommand.ExecuteAsync(null);

        Assert.Equal(WorkerRepairOutcome.Succeeded, viewModel.LastWorkerRepairOutcome);
        Assert.Equal("Worker 仍无法启动（修复结果：succeeded）", viewModel.WorkerRecoveryMessage);
        Assert.Null(viewModel.AuditBlockerReasonCode);
    }

    /// <summary>The Windows facts that this machine lacks: a supported workstation, mssign32 and one certificate.</summary>
    private sealed class WindowsFactsReadiness : IReadinessAdapter
    {
        /// <summary>
        /// The real probe fills every part of the snapshot that the override below does not
        /// replace.
        /// </summary>
        private readonly ReadinessProbe probe = new();

        public ReadinessSnapshot Probe(Uri timestampUri)
        {
            // A current-user certificate valid from yesterday until thirty days ahead. It has a
            // 40-character thumbprint of A and the code-signing EKU OID.
            var certificate = new EligibleCertificate(StoreLocation.CurrentUser, "My", new string('A', 40), "CN=Test", "CN=Test",
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), true, ["1.3.6.1.5.5.7.3.3"]);
            // The with-expression copies the real snapshot and swaps in a supported workstation, a
            // usable native API and a catalog holding only that certificate.
            return probe.Probe(timestampUri) with
            {
                Workstation = new WorkstationReadiness(WorkstationSupportStatus.Supported, "supported"),
                NativeApi = NativeApiAvailability.Usable,
                CertificateCatalog = new CertificateCatalog(CertificateAvailabilityStatus.Available, [certificate], []),
            };
        }
    }

    /// <summary>Real admission, output planning and integrity; detection classifies by content, as the SIP would.</summary>
    private sealed class PolicyProbeIntake : IIntakeAdapter
    {
        private readonly ProductionIntakeAdapter production = new();
        /// <summary>
        /// Detection goes through the planner with a content-based probe in place of the SIP one.
        /// </summary>
        private readonly IntakePlanner planner = new(new ContentProbe());

        public Task<QueuedSourceAdmissionResult> AdmitAsync(IReadOnlyCollection<string> inputs, bool recurseDirectories, CancellationToken cancellationToken) =>
            production.AdmitAsync(inputs, recurseDirectories, cancellationToken);

        public Task<QueuedSourceDetectionResult> DetectAsync(QueuedSource source, CancellationToken cancellationToken) =>
            Task.Run(() => planner.Detect(source, cancellationToken), cancellationToken);

        public Task<IntakeFile> PlanOutputAsync(DetectedQueuedSource detectedSource, string outputRoot, CancellationToken cancellationToken) =>
            production.PlanOutputAsync(detectedSource, outputRoot, cancellationToken);

        public Task<QueuedSourceDetectionResult> VerifyIntegrityAsync(DetectedQueuedSource detectedSource, CancellationToken cancellationToken) =>
            production.VerifyIntegrityAsync(detectedSource, cancellationToken);
    }

    private sealed class ContentProbe : ISignableSubjectProbe
    {
        /// <summary>
        /// Classifies by file content and passes an empty Guid and null for the SIP fields, because
        /// no SIP is consulted.
        /// </summary>
        public SignableSubject Probe(string path) => new(SignableSubjectContentClassifier.Classify(path).PolicySubject, Guid.Empty, null);
    }

    /// <summary>The SDK signtool on disk: the real locator unless a test says it found one.</summary>
    private sealed class FoundSdkSignTool : ISdkSignToolReadinessState
    {
        private readonly SdkSignToolReadinessState located = new(new TrustedSdkSignToolLocator());

        public TrustedSdkSignToolCandidate? Found { get; set; }

        /// <summary>
        /// With Found set, Current reports that candidate as available and never reads the real
        /// locator.
        /// </summary>
        public SdkSignToolDiscoveryResult Current => Found is null ? located.Current : SdkSignToolDiscoveryResult.Available(Found);

        /// <summary>
        /// Refresh reaches the locator only while Found is null; otherwise it returns the fixed
        /// result.
        /// </summary>
        public SdkSignToolDiscoveryResult Refresh() => Found is null ? located.Refresh() : Current;
    }

    private sealed class RecordingShell : IOperatorShell
    {
        public List<string> Opened { get; } = [];
        public IReadOnlyDictionary<string, object>? Exported { get; private set; }

        public void OpenFolder(string path) => Opened.Add(path);

        public Task<string> ExportDiagnosticsAsync(IReadOnlyDictionary<string, object> diagnostics, int retentionDays, CancellationToken cancellationToken)
        {
            // Keeps the exact dictionary for the assertions and writes no file.
            Exported = diagnostics;
            return Task.FromResult("diagnostics.json");
        }
    }

    private sealed class RepairService(NsisMaintenance runner) : IWorkerRepairService
    {
        public Task<WorkerRepairResult> RepairAsync(CancellationToken cancellationToken) => runner.RepairAsync(cancellationToken);

        public void Dispose() => runner.Dispose();
    }

    /// <summary>The worker process: it signs a stage by appending bytes and answers as the worker does.</summary>
    private sealed class FakeWorker : IBatchWorkerSessionFactory, IBatchWorkerSession
    {
        public Func<CancellationToken, Task>? BeforeSigning { get; set; }
        public Exception? StartFailure { get; set; }
        public int Calls { get; private set; }
        public WorkerSdkFallback? Fallback { get; private set; }
        public int ProcessId => 42;
        public bool IsRunning => true;

        /// <summary>
        /// Returns itself as the session unless StartFailure is set, in which case the start fails
        /// with that exception.
        /// </summary>
        public ValueTask<IBatchWorkerSession> StartAsync(CancellationToken cancellationToken) =>
            StartFailure is null ? ValueTask.FromResult<IBatchWorkerSession>(this) : ValueTask.FromException<IBatchWorkerSession>(StartFailure);

        public async Task<WorkerResponse> SignAsync(string originalPath, string stagedPath, string signingPlanJson, Action<BatchWorkerPhase> reportProgress, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Calls++;
            // The hook runs before any progress or append, so a hook that blocks leaves the staged
            // copy unchanged.
            if (BeforeSigning is not null) await BeforeSigning(cancellationToken);
            var contract = WorkerSigningContract.FromSigningPlanJson(signingPlanJson);
            reportProgress(BatchWorkerPhase.SigningPrimary);
            // Appends only to the staged copy. The original keeps its bytes, so the two hashes in
            // the response differ.
            await File.AppendAllTextAsync(stagedPath, "SIG!", cancellationToken);
            reportProgress(BatchWorkerPhase.Verifying);
            // Both hashes are computed from disk after the append.
            return WindowsFilesBatchTests.SignedResponse(originalPath, stagedPath, contract);
        }

        public Task<BatchWorkerSigningResult> SignWithDiagnosticsAsync(string originalPath, string stagedPath, string signingPlanJson, string? operationId,
            WorkerSdkFallback sdkFallback, Action<BatchWorkerPhase> reportProgress, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Records the fallback so the SDK test can inspect it, then signs through the
            // interface overload that takes no fallback. The class declares no such overload, so
            // the call goes through the interface type.
            Fallback = sdkFallback;
            return ((IBatchWorkerSession)this).SignWithDiagnosticsAsync(originalPath, stagedPath, signingPlanJson, operationId, reportProgress, timeout, cancellationToken);
        }

        public Task<int> CompleteAsync(CancellationToken cancellationToken) => Task.FromResult(0);

        public Task TerminateAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
