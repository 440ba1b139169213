using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Tests.Core;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using CodeSigner.Windows.Signing;
using CodeSigner.Worker;

namespace CodeSigner.Tests.Windows;

public sealed class WindowsFilesBatchTests : IDisposable
{
    /// <summary>
    /// Every test works under this folder, which Dispose deletes recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("codesigner-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>A small PE32 image: 512 bytes of headers and one 512-byte section.</summary>
    internal static byte[] PeBytes()
    {
        // 1024 zero bytes, in which only the header fields a PE reader needs are set; everything
        // else stays zero.
        var bytes = new byte[1024];
        bytes[0] = (byte)'M';
        bytes[1] = (byte)'Z';
        // e_lfanew at 0x3C points to offset 64, where the PE signature is written.
        BitConverter.GetBytes(64).CopyTo(bytes, 0x3C);
        "PE\0\0"u8.CopyTo(bytes.AsSpan(64));
        // The COFF header starts at 68. It holds the machine field at 68, one section at 70 and an
        // optional-header size of 224 at 84 (68 + 16).
        BitConverter.GetBytes((ushort)0x14C).CopyTo(bytes, 68);
        BitConverter.GetBytes((ushort)1).CopyTo(bytes, 70);
        BitConverter.GetBytes((ushort)224).CopyTo(bytes, 84);
        // The optional header starts at 88. Its magic comes first, SizeOfHeaders 0x200 sits at 88
        // + 60 and 16 data directories are set at 88 + 92.
        BitConverter.GetBytes((ushort)0x10B).CopyTo(bytes, 88);
        BitConverter.GetBytes(0x200).CopyTo(bytes, 88 + 60);
        BitConverter.GetBytes(16).CopyTo(bytes, 88 + 92);
        // The section table begins at 88 + 224 = 312. The single section's raw size and file
        // offset are both 0x200, so it fills bytes 512 to 1023.
        BitConverter.GetBytes(0x200).CopyTo(bytes, 312 + 16);
        BitConverter.GetBytes(0x200).CopyTo(bytes, 312 + 20);
        return bytes;
    }

    /// <summary>
    /// Writes content at a path relative to root, creating its parent folders.
    /// </summary>
    private string Write(string relativePath, byte[] content)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    private IntakeFile Intake(string name, string outputRoot)
    {
        // Runs the real admission on one fresh file, so the source carries its canonical path and
        // identity.
        var source = QueuedSourceAdmission.Admit([Write(Path.Combine("in", name), PeBytes())], false, CancellationToken.None).Sources.Single();
        // The destination is outputRoot plus the same name. The subject is fixed as a PE with an
        // empty Guid, so no probe runs.
        return new IntakeFile(source.CanonicalPath, name, Path.Combine(outputRoot, name), outputRoot, source.Identity,
            new SignableSubject(SignableFileType.PortableExecutable, Guid.Empty));
    }

    [Fact]
    public async Task IntakeAdmitsSignableFilesOfAFolderAndRefusesWhatItCannotSign()
    {
        Write("in/tool.exe", PeBytes());
        Write("in/setup.ps1", "Write-Output 1\r\n"u8.ToArray());
        Write("in/notes.txt", "text"u8.ToArray());
        var missing = Path.Combine(root, "missing.exe");
        var link = Path.Combine(root, "link.exe");
        // A symbolic link to tool.exe, which admission must refuse.
        File.CreateSymbolicLink(link, Path.Combine(root, "in", "tool.exe"));

        // Recursion is on, so the folder is expanded into its files.
        var admission = QueuedSourceAdmission.Admit([Path.Combine(root, "in"), missing, link], true, CancellationToken.None);

        // notes.txt appears in neither the sources nor the failures, so unsignable files inside a
        // folder are skipped without a failure entry.
        Assert.Equal(["setup.ps1", "tool.exe"], admission.Sources.Select(source => Path.GetFileName(source.CanonicalPath)).Order());
        // Failures keep the order of the inputs.
        Assert.Equal([missing, link], admission.Failures.Select(failure => failure.Path));
        Assert.Equal(QueuedSourceAdmissionError.ReparsePoint, admission.Failures[1].Error);
        // The planner joins admission to the SIP probe, which on this system reports no SIP.
        var planner = new IntakePlanner(new CryptSipSignableSubjectProbe());
        var refused = await Assert.ThrowsAsync<IntakeValidationException>(() =>
            planner.CreateAsync([Path.Combine(root, "in")], true, Path.Combine(root, "out"), CancellationToken.None));
        // The expected error differs by operating system.
        Assert.Equal(OperatingSystem.IsWindows() ? IntakeError.DestinationExists : IntakeError.SipUnavailable, refused.Error);
    }

    [Fact]
    public void ScriptProfileDetectsEncodingNewlinesAndTheSignatureBlock()
    {
        var plain = SignableSubjectContentClassifier.Classify(Write("a.ps1", "\uFEFFa\r\nb\r\n"u8.ToArray()));
        // Two LF endings followed by CRLFs give Mixed, and the marker line sets the
        // signature-block flag.
        var signed = SignableSubjectContentClassifier.Classify(Write("b.ps1", "a\nb\n\r\n# SIG # Begin signature block\r\n# x\r\n"u8.ToArray()));
        // Classified by content, so the .bin extension still yields a PE image.
        var pe = SignableSubjectContentClassifier.Classify(Write("c.bin", PeBytes()));

        Assert.Equal(new ScriptContentProfile(ScriptEncodingKind.Utf8Bom, ScriptNewlineKind.CrLf, false, false), plain.ScriptProfile);
        Assert.Equal(new ScriptContentProfile(ScriptEncodingKind.Ascii, ScriptNewlineKind.Mixed, true, false), signed.ScriptProfile);
        Assert.Equal(SigningFormatFamily.PeImage, pe.PolicySubject.FormatFamily);
        var unsupported = Assert.Throws<SignableSubjectProbeException>(() => SignableSubjectContentClassifier.Classify(Write("d.txt", "x"u8.ToArray())));
        Assert.Equal(SignableSubjectProbeError.UnsupportedExtension, unsupported.Error);
    }

    [Fact]
    public async Task PublisherMovesTheSignedCopyToItsDestinationAndRefusesToOverwrite()
    {
        var output = Path.Combine(root, "out");
        var file = Intake("tool.exe", output);
        // Signing appends SIG! and verification always passes, so only the publisher's own moves
        // and checks are under test.
        var publisher = new TransactionalFilePublisher(new AppendingSigner(), new PassingVerifier());

        var receipt = await publisher.PublishAsync(file, CancellationToken.None);

        Assert.Equal(PublishStatus.Published, receipt.Status);
        // The receipt hash is the uppercase hex of the file now at the destination.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.DestinationPath))), receipt.PublishedSha256);
        Assert.Equal(PeBytes().Length + 4, new FileInfo(file.DestinationPath).Length);
        // Publishing the same intake again meets the existing file and fails instead of replacing
        // it.
        var collision = await Assert.ThrowsAsync<FilePipelineException>(() => publisher.PublishAsync(file, CancellationToken.None));
        Assert.Equal(FilePipelineError.DestinationCollision, collision.Error);
        // Only the published file remains, and no staging folder is left in the output.
        Assert.Equal(["tool.exe"], Directory.GetFileSystemEntries(output).Select(Path.GetFileName));
    }

    [Fact]
    public void StagingAcceptsOnlyFilesOfAnAttemptOwnedByALiveProcess()
    {
        var output = Path.Combine(root, "out");
        // The attempt directory lives inside the output root, and its name is reused below to
        // place the staged file.
        var attempt = TransactionalStaging.CreateAttemptDirectory(output);
        var staged = Write(Path.Combine("out", Path.GetFileName(attempt), "payload.exe"), PeBytes());
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        // The owner is checked by process id plus start time, so the start time is converted to
        // UTC here.
        var start = new DateTimeOffset(self.StartTime.ToUniversalTime(), TimeSpan.Zero);

        Assert.Equal(staged, TransactionalStaging.EnsureActiveOwnedStagedFile(staged, self.Id, start));
        // A start time that differs from the live process's is refused even though the id matches.
        Assert.Throws<FilePipelineException>(() => TransactionalStaging.EnsureActiveOwnedStagedFile(staged, self.Id, start.AddMinutes(-5)));
        // A file outside any attempt directory is refused.
        Assert.Throws<FilePipelineException>(() => TransactionalStaging.EnsureActiveOwnedStagedFile(Write("loose.exe", PeBytes()), self.Id, start));
        // Overwrites the owner record, an id line followed by a start time, with values that match
        // no live process.
        File.WriteAllText(Path.Combine(attempt, ".owner"), "999999999\n2000-01-01T00:00:00.0000000+00:00");
        // Recovery returns a receipt of 1 and 0 and removes that attempt directory.
        Assert.Equal(new StagingRecoveryReceipt(1, 0), TransactionalStaging.Recover(output));
        Assert.False(Directory.Exists(attempt));
    }

    [Fact]
    public async Task BatchPublishesEachItemAndRecordsAFailingOne()
    {
        var output = Path.Combine(root, "out");
        var plan = CoreJobTests.DualPeImagePlanJson();
        // Items 1 to 3 use the dual .exe plan. Item 4 pairs an .exe intake with a single plan
        // built for .ps1.
        var batch = new SigningBatch([
            new BatchItemRequest("1", Intake("a.exe", output), plan),
            new BatchItemRequest("2", Intake("b.exe", output), plan),
            new BatchItemRequest("3", Intake("c.exe", output), plan),
            new BatchItemRequest("4", Intake("d.exe", output), SigningPlanJson.Serialize(SigningPlan.TryCreateSingle(CoreJobTests.Certificate(), ".ps1").Value!))]);
        // b.exe gets a failure response; every other file is signed.
        var session = new FakeSession(failOn: "b.exe");
        await using var orchestrator = new SequentialBatchOrchestrator(new FakeFactory(session), TimeSpan.FromMinutes(1));

        await orchestrator.RunAsync(batch, CancellationToken.None);

        Assert.Equal([BatchItemState.Published, BatchItemState.Failed, BatchItemState.Published, BatchItemState.Failed], batch.Items.Select(item => item.State));
        // Failures do not stop the batch. Item 3 still publishes after item 2 fails, and item 4's
        // plan is rejected as an invalid signing plan.
        Assert.Equal([BatchResultCode.Published, BatchResultCode.WorkerFailure, BatchResultCode.Published, BatchResultCode.InvalidSigningPlan], batch.Items.Select(item => item.Receipt!.Code));
        // Each phase the session reports becomes one state, in order, after Pending and Ready.
        Assert.Equal([BatchItemState.Pending, BatchItemState.Ready, BatchItemState.SigningPrimary, BatchItemState.SigningSecondary, BatchItemState.Verifying, BatchItemState.Published], batch.Items[0].StateHistory);
        Assert.True(File.Exists(Path.Combine(output, "a.exe")) && File.Exists(Path.Combine(output, "c.exe")));
        Assert.False(File.Exists(Path.Combine(output, "b.exe")));
        // Completed shows that the orchestrator closed the session normally after the run.
        Assert.True(session.Completed);
        Assert.Equal(["a.exe", "c.exe"], Directory.GetFileSystemEntries(output).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task CancelledBatchCancelsTheActiveAndTheRemainingItems()
    {
        var output = Path.Combine(root, "out");
        var plan = CoreJobTests.DualPeImagePlanJson();
        var batch = new SigningBatch([new BatchItemRequest("1", Intake("a.exe", output), plan), new BatchItemRequest("2", Intake("b.exe", output), plan)]);
        using var cancellation = new CancellationTokenSource();
        // Cancelling from inside the first sign call makes the session throw at its token check,
        // in the middle of the item.
        var session = new FakeSession(failOn: null) { OnSign = cancellation.Cancel };
        await using var orchestrator = new SequentialBatchOrchestrator(new FakeFactory(session), TimeSpan.FromMinutes(1));

        await orchestrator.RunAsync(batch, cancellation.Token);

        // Both the active item and the one not yet started end Cancelled.
        Assert.All(batch.Items, item => Assert.Equal(BatchItemState.Cancelled, item.State));
        // A cancelled run terminates the worker session.
        Assert.True(session.Terminated);
        // Either the output folder was never created or it is empty.
        Assert.False(Directory.Exists(output) && Directory.EnumerateFileSystemEntries(output).Any());
    }

    [Fact]
    public async Task AMissingCertificateReachesTheBatchAsAProviderPause()
    {
        var output = Path.Combine(root, "out");
        var original = Write("tool.exe", PeBytes());
        // Stages a copy inside a fresh attempt directory before the real executor runs on it.
        var staged = Path.Combine(TransactionalStaging.CreateAttemptDirectory(output), "tool.exe");
        File.Copy(original, staged);
        // A thumbprint of 40 c that no store entry has. The timestamp URL uses the reserved
        // .invalid domain, so it cannot resolve.
        var plan = SigningPlan.TryCreateSingle(CoreJobTests.Certificate('c'), ".exe", "http://timestamp.invalid/").Value!;
        // CurrentUser\My always exists on Windows; a new machine's .NET store makes it when a certificate is first added.
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        using (var placeholder = WindowsSigningTests.SelfSigned("CodeSigner test store", "1.3.6.1.5.5.7.3.3"))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(placeholder);
            store.Remove(placeholder);
        }

        // The real executor runs in this process against the staged copy, and the resulting
        // receipt is turned into a worker response below.
        var receipt = await ProductionSigningExecutor.CreateForCurrentSession().ExecuteAsync(original, staged, plan, CancellationToken.None);
        // The receipt becomes the worker response that the command handler builds, tied to this
        // plan's contract.
        var response = ProductionSigningWorkerCommandHandler.FromReceipt(receipt, "op-1", WorkerSigningContract.FromSigningPlan(plan));
        var batch = new SigningBatch([new BatchItemRequest("1", Intake("a.exe", output), SigningPlanJson.Serialize(plan))]);
        await using var orchestrator = new SequentialBatchOrchestrator(new FakeFactory(new FakeSession(failOn: null) { Answer = response }), TimeSpan.FromMinutes(1));
        await orchestrator.RunAsync(batch, CancellationToken.None);

        Assert.Equal((WorkerFailureCode.CertificateNotFound, "certificate_not_found"), (response.Failure, response.Code));
        // A missing certificate pauses the item for the provider instead of failing it.
        Assert.Equal(BatchItemState.PausedProvider, batch.Items[0].State);
    }

    [Fact]
    public void ReadinessOnThisSystemReportsWhatIsUnavailableWithoutThrowing()
    {
        var snapshot = new ReadinessProbe().Probe(new Uri("http://timestamp.invalid/"));

        // Results are fixed only off Windows; on Windows the test passes as long as probing does
        // not throw.
        if (!OperatingSystem.IsWindows())
        {
            Assert.Equal(WorkstationSupportStatus.UnsupportedOperatingSystem, snapshot.Workstation.Status);
            Assert.NotEqual(NativeApiAvailability.Usable, snapshot.NativeApi);
            Assert.Equal(WindowsPowerShellBridgeStatus.Unavailable, snapshot.PowerShellBridge!.Status);
        }
    }

    /// <summary>The worker's answer for a stage it signed: both hashes, on the staged-file route.</summary>
    internal static WorkerResponse SignedResponse(string originalPath, string stagedPath, WorkerSigningContract contract) =>
        new(4, true, "signed", 0,
            OriginalSha256: Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(originalPath))),
            StagedSha256: Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(stagedPath))),
            Subject: contract.Subject, Capability: contract.Capability, Engine: contract.Engine, Verification: contract.Verification,
            LegacyFallbackAttempted: false, Outcome: WorkerSigningOutcome.Signed, Route: WorkerExecutionRoute.StagedFilePath);

    private sealed class AppendingSigner : IStagedFileSigner
    {
        public Task SignAsync(string stagedPath, CancellationToken cancellationToken)
        {
            // FileMode.Append opens the existing staged file at its end, so the four bytes follow
            // the original 1024.
            using var stream = new FileStream(stagedPath, FileMode.Append);
            stream.Write("SIG!"u8);
            return Task.CompletedTask;
        }
    }

    private sealed class PassingVerifier : IStagedFileVerifier
    {
        /// <summary>
        /// Always succeeds, so no signature is checked here.
        /// </summary>
        public Task VerifyAsync(string stagedPath, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class FakeFactory(FakeSession session) : IBatchWorkerSessionFactory
    {
        /// <summary>
        /// Every start returns the same session, so the test can inspect it after the run.
        /// </summary>
        public ValueTask<IBatchWorkerSession> StartAsync(CancellationToken cancellationToken) => ValueTask.FromResult<IBatchWorkerSession>(session);
    }

    /// <summary>Signs by appending bytes and answers as the worker does, reporting each phase.</summary>
    private sealed class FakeSession(string? failOn) : IBatchWorkerSession
    {
        public Action? OnSign { get; init; }
        public WorkerResponse? Answer { get; init; }
        public bool Completed { get; private set; }
        public bool Terminated { get; private set; }
        public int ProcessId => 42;
        /// <summary>
        /// Reports running until TerminateAsync is called.
        /// </summary>
        public bool IsRunning => !Terminated;

        public async Task<WorkerResponse> SignAsync(string originalPath, string stagedPath, string signingPlanJson, Action<BatchWorkerPhase> reportProgress, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // OnSign runs before the cancellation check, so a callback that cancels makes this
            // same call throw.
            OnSign?.Invoke();
            cancellationToken.ThrowIfCancellationRequested();
            // A preset Answer is returned for any file without touching the staged copy.
            if (Answer is not null) return Answer;
            var contract = WorkerSigningContract.FromSigningPlanJson(signingPlanJson);
            // The failing file is answered before any progress report or append. unchecked is
            // needed because the hex literal exceeds int.MaxValue.
            if (Path.GetFileName(originalPath) == failOn)
                return new WorkerResponse(4, false, "signing_failed", unchecked((int)0x80004005), Subject: contract.Subject, Capability: contract.Capability, Engine: contract.Engine, Verification: contract.Verification);
            reportProgress(BatchWorkerPhase.SigningPrimary);
            // Reports both legs, so the state history shows SigningPrimary and then
            // SigningSecondary.
            reportProgress(BatchWorkerPhase.SigningSecondary);
            await File.AppendAllTextAsync(stagedPath, "SIG!", cancellationToken);
            reportProgress(BatchWorkerPhase.Verifying);
            return SignedResponse(originalPath, stagedPath, contract);
        }

        public Task<int> CompleteAsync(CancellationToken cancellationToken)
        {
            // Marks normal completion, which the batch test asserts.
            Completed = true;
            return Task.FromResult(0);
        }

        public Task TerminateAsync()
        {
            Terminated = true;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
