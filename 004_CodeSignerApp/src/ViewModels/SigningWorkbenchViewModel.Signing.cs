/*
 * Coordinates signing for a queue of files: it builds a signing plan from a queue row and the
 * chosen certificates, works out the first reason signing is blocked, and exposes that through
 * CanSign, status text, focus targets and command states. Execution attempts are tracked under
 * executionAttemptSync so that cancellation, progress classification and completion all see the
 * same active attempt. Worker probes and repair share workerOperationGate, and the single startup
 * task is guarded by startupTaskSync. Cancellation and readiness refreshes write audit entries.
 * DisposeAsync tears things down in a fixed order so that the queue drains before adapters and
 * gates are released.
 */
using System.IO;
using CodeSigner.App.Services;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using CodeSigner.Windows.Signing;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Unknown enum values fall through to a generic failure message, so a new rejection reason
    /// still produces text instead of throwing.
    /// </summary>
    private static string FormatSdkSignToolRejection(SdkSignToolRejectionReason reason)
    {
        return reason switch
        {
            SdkSignToolRejectionReason.NonStandardKitsPath => "候选不在 Windows Kits 标准 x64 目录",
            SdkSignToolRejectionReason.InvalidPlatformPath => "SDK 版本目录格式无效",
            SdkSignToolRejectionReason.ReparsePointPath => "候选路径包含重解析点",
            SdkSignToolRejectionReason.ArchitectureMismatch => "候选不是 x64 PE 可执行文件",
            SdkSignToolRejectionReason.TrustVerificationFailed => "Windows 无法验证候选签名信任",
            SdkSignToolRejectionReason.PublisherMetadataMismatch => "Microsoft 发布者元数据不匹配",
            SdkSignToolRejectionReason.CompanyMetadataMismatch => "Microsoft 公司元数据不匹配",
            SdkSignToolRejectionReason.ProductMetadataMismatch => "Microsoft 产品元数据不匹配",
            SdkSignToolRejectionReason.IdentityMetadataMismatch => "SignTool 文件身份元数据不匹配",
            SdkSignToolRejectionReason.VersionMetadataMissing => "SignTool 版本元数据无效",
            SdkSignToolRejectionReason.MetadataIdentityChanged => "候选在检测后发生变化，请重新检测",
            _ => "候选验证失败"
        };
    }

    /// <summary>
    /// Plans for the first row in the queue, not for CurrentItem, and throws when the queue is
    /// empty rather than returning null.
    /// </summary>
    public SigningPlan BuildSigningPlan()
    {
        IntakeFile? file = Rows.FirstOrDefault()?.File;
        if (file is null)
        {
            throw new InvalidOperationException("签名队列为空");
        }

        return BuildSigningPlan(file);
    }

    public SigningPlan BuildSigningPlan(IntakeFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        SigningSubject subject = file.Subject.PolicySubject;
        // In dual mode only Authenticode subjects receive the secondary certificate; other
        // capabilities pass null. This matches FirstBlocking, which demands a secondary
        // certificate only for Authenticode rows.
        bool packageParticipates = subject.Capability == SigningCapability.PeImageDualCapable;
        // Missing certificates are passed on as null for the plan factories to reject. On failure
        // only the first error's message is raised as InvalidOperationException.
        PolicyResult<SigningPlan> result = SelectedMode == SigningMode.Single
            ? SigningPlan.TryCreateSingle(PrimaryCertificate?.ToCertificateRef(), subject, timestampUri.OriginalString)
            : SigningPlan.TryCreateDual(
                PrimaryCertificate?.ToCertificateRef(),
                packageParticipates ? SecondaryCertificate?.ToCertificateRef() : null,
                subject,
                timestampUri.OriginalString);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(result.Errors[0].Message);
        }

        return result.Value!;
    }

    /// <summary>
    /// Passes CancellationToken.None, so a caller can only stop this run through CancelAsync.
    /// </summary>
    public Task SignAsync()
    {
        return SignCoreAsync(false, CancellationToken.None);
    }

    public async Task CancelAsync()
    {
        if (!IsBusy)
        {
            return;
        }

        // The attempt id is read under the same lock that BeginExecutionAttempt and
        // CompleteExecutionAttempt use, so it is never half-updated.
        string? itemId;
        lock (executionAttemptSync)
        {
            itemId = activeExecutionAttempt?.ItemId;
        }
        // The queue token is cancelled first so that no further rows start while the current one
        // is being stopped.
        queueCancellation?.Cancel();
        // With no execution attempt registered, only the preflight is cancelled, and the audit
        // entry is written against CurrentItem.
        if (itemId is null)
        {
            CancelActivePreflight(PreflightCancellationKind.Cancelled);
            WriteCancelAuditAfterExecution(CurrentItem, "completed");
            return;
        }

        QueueItemViewModel? item = Rows.FirstOrDefault(row => row.ItemId == itemId);
        try
        {
            // The worker is asked to cancel the item before the local operation token is
            // cancelled. The "completed" audit entry is written only after both steps return; any
            // exception is audited as rejected and then rethrown.
            await batchAdapter.CancelAsync(itemId, CancellationToken.None);
            activeOperation?.Cancel();
            WriteCancelAuditAfterExecution(item, "completed");
        }
        catch
        {
            WriteCancelAuditAfterExecution(item, "rejected", "unexpected-failure");
            throw;
        }
    }

    /// <summary>
    /// Returns the retained request only if it still describes this row: the same item id, original
    /// path and source identity; the same destination, which must differ from the source and must
    /// not exist yet; and a stored plan that still parses. Any mismatch yields null instead of an
    /// exception.
    /// </summary>
    private async Task<BatchItemRequest?> ValidateRetainedRequestAsync(QueueItemViewModel item)
    {
        BatchItemRequest? retainedRequest = item.RetainedRequest;
        DetectedQueuedSource? detectedSource = item.DetectedSource;
        if (retainedRequest is null
            || detectedSource is null
            || !string.Equals(retainedRequest.ItemId, item.ItemId, StringComparison.Ordinal)
            || !string.Equals(retainedRequest.File.OriginalPath, item.Source.CanonicalPath, StringComparison.OrdinalIgnoreCase)
            || !object.Equals(retainedRequest.File.Identity, item.Source.Identity)
            || !string.Equals(retainedRequest.File.DestinationPath, item.File.DestinationPath, StringComparison.OrdinalIgnoreCase)
            || string.Equals(retainedRequest.File.OriginalPath, retainedRequest.File.DestinationPath, StringComparison.OrdinalIgnoreCase)
            || File.Exists(retainedRequest.File.DestinationPath)
            || !SigningPlanJson.Parse(retainedRequest.SigningPlanJson).IsSuccess)
        {
            return null;
        }

        // Re-reads the source without a cancellation token. The fingerprint must equal the one
        // recorded at detection, so a file edited since then is not retried.
        QueuedSourceDetectionResult integrity = await intakeAdapter.VerifyIntegrityAsync(detectedSource, CancellationToken.None);
        return integrity.Status == QueuedSourceDetectionStatus.Supported
            && integrity.DetectedSource is not null
            && integrity.DetectedSource.Source.Identity == item.Source.Identity
            && integrity.DetectedSource.Fingerprint == detectedSource.Fingerprint
                ? retainedRequest
                : null;
    }

    private ExecutionAttemptContext BeginExecutionAttempt(QueueItemViewModel item)
    {
        lock (executionAttemptSync)
        {
            // The factory and the row each advance their own generation counter. If the counters
            // disagree, the method throws before anything is registered, so the registry never
            // holds an attempt that does not match its row.
            ExecutionAttemptContext attempt = executionAttemptFactory.Next(item.ItemId);
            long executionGeneration = item.BeginExecutionAttempt();
            if (attempt.ExecutionGeneration != executionGeneration)
            {
                throw new InvalidOperationException("The queue row and execution attempt generations diverged.");
            }
            executionAttemptRegistry.Begin(attempt);
            activeExecutionAttempt = attempt;
            return attempt;
        }
    }

    private void CompleteExecutionAttempt(ExecutionAttemptContext attempt)
    {
        lock (executionAttemptSync)
        {
            // A late completion for an older attempt is ignored, so it cannot clear a newer
            // attempt that has already started.
            if (!Equals(activeExecutionAttempt, attempt))
            {
                return;
            }
            executionAttemptRegistry.Complete(attempt);
            activeExecutionAttempt = null;
        }
    }

    private ExecutionProgressDisposition ClassifyExecutionProgress(BatchProgressUpdate update)
    {
        lock (executionAttemptSync)
        {
            // Classification runs under the lock so each progress update is judged against the
            // same registry state that Begin and Complete change.
            return executionAttemptRegistry.Classify(update);
        }
    }

    /// <summary>
    /// Clears whichever attempt is active and returns it, or null when none is active, so the
    /// caller can report which attempt was dropped.
    /// </summary>
    private ExecutionAttemptContext? FailActiveExecutionContractViolation()
    {
        lock (executionAttemptSync)
        {
            ExecutionAttemptContext? attempt = activeExecutionAttempt;
            if (attempt is not null)
            {
                executionAttemptRegistry.Complete(attempt);
                activeExecutionAttempt = null;
            }
            return attempt;
        }
    }

    /// <summary>
    /// Registering and tombstoning take the same lock, so they never interleave with Begin,
    /// Complete or Classify.
    /// </summary>
    private void RegisterExecutionItem(string itemId)
    {
        lock (executionAttemptSync)
        {
            executionAttemptRegistry.RegisterLiveItem(itemId);
        }
    }

    private void TombstoneExecutionItem(string itemId)
    {
        lock (executionAttemptSync)
        {
            executionAttemptRegistry.Tombstone(itemId);
        }
    }

    public Task ExportDiagnosticsAsync() => ExportDiagnosticsCoreAsync();

    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange lets only the first caller run the teardown; later calls return at
        // once.
        if (Interlocked.Exchange(ref disposeRequested, 1) != 0)
        {
            return;
        }
        // Queue, operation and preflight are cancelled before the queue completion is awaited, so
        // that await can finish instead of waiting on live work.
        queueCancellation?.Cancel();
        activeOperation?.Cancel();
        CancelActivePreflight(PreflightCancellationKind.Cancelled);
        Task? queueCompletionTask = queueCompletion?.Task;
        if (queueCompletionTask is not null)
        {
            await queueCompletionTask;
        }
        // Progress events are unsubscribed only after the queue has drained, so updates raised
        // during the drain are still handled.
        batchAdapter.ProgressChanged -= OnBatchProgressChanged;
        activeOperation?.Dispose();
        startupProbeCancellation.Cancel();
        await StopDetectionConsumerAsync();
        Task? startup;
        lock (startupTaskSync)
        {
            startup = startupTask;
        }
        if (startup is not null)
        {
            try
            {
                // Only cancellation caused by startupProbeCancellation is swallowed; any other
                // startup failure propagates out of DisposeAsync.
                await startup;
            }
            catch (OperationCanceledException) when (startupProbeCancellation.IsCancellationRequested)
            {
            }
        }
        await batchAdapter.DisposeAsync();
        // Waits with no timeout for any running probe or repair to release the gate before the
        // repair service is disposed.
        await workerOperationGate.WaitAsync();
        try
        {
            workerRepairService.Dispose();
        }
        finally
        {
            workerOperationGate.Release();
            workerOperationGate.Dispose();
            startupProbeCancellation.Dispose();
            detectionLifetimeCancellation.Dispose();
            admissionGate.Dispose();
        }
    }

    private void RefreshValidation(bool moveFocus = false)
    {
        // Preflight is scheduled before the blocking reason is computed, so a row that moves into
        // Planning is already reported as being checked.
        ScheduleCurrentPreflight();
        BlockingReason blocking = FirstBlocking();
        SignDisabledReason = blocking.Reason ?? string.Empty;
        OnPropertyChanged(nameof(CurrentFileStatusText));
        if (moveFocus)
        {
            // An empty BlockingReason has no focus target, so when nothing blocks signing, focus
            // falls back to the add-files button.
            FocusTargetAutomationId = blocking.FocusTarget ?? "AddFilesButton";
        }
        OnPropertyChanged(nameof(CanSign));
        RefreshCommands();
    }

    private void ScheduleCurrentPreflight()
    {
        // No new preflight starts while the audit log is unusable, during disposal, or after queue
        // cancellation.
        if (auditIncomplete || disposeRequested != 0 || queueCancellation?.IsCancellationRequested == true)
        {
            return;
        }
        QueueItemViewModel? current = CurrentItem;
        bool needsPlanning = current is not null
            && current.State == BatchItemState.Pending
            && current.DetectionState == QueueItemDetectionState.Supported
            && current.SourceIntegrityState == QueueItemSourceIntegrityState.Current
            && current.DetectedSource is not null
            && IsCommittedOutputRootCurrent()
            && current.PreflightState is QueueItemPreflightState.Unplanned or QueueItemPreflightState.Stale;
        if (!needsPlanning)
        {
            return;
        }
        // The task is discarded, so RefreshValidation returns without waiting for preflight to
        // finish.
        _ = InvalidateCurrentPreflightAsync();
    }

    private string FormatCurrentFileStatusText()
    {
        QueueItemViewModel? current = CurrentItem;
        if (current is null || current.State != BatchItemState.Pending)
        {
            // Rows that are missing or not queued show the same text as the sign button's disabled
            // reason.
            return SignDisabledReason;
        }

        return current.PreflightState switch
        {
            QueueItemPreflightState.Planning => "正在检查当前文件",
            QueueItemPreflightState.Ready => "当前文件检查就绪",
            QueueItemPreflightState.Blocked => FormatBlockedCurrentFile(current),
            _ => "当前文件尚未检查"
        };
    }

    private static string FormatBlockedCurrentFile(QueueItemViewModel current)
    {
        QueueItemPreflightIssue? issue = current.PreflightIssue;
        string message = string.IsNullOrWhiteSpace(issue?.Message) ? "当前文件检查未通过" : issue.Message;
        // A missing issue maps to PreflightRecoveryAction.None, which gets the generic "check the
        // current file" prompt.
        string action = FormatRecoveryPrompt(issue?.RecoveryAction ?? PreflightRecoveryAction.None);
        return $"{message}。解决方法：{action}";
    }

    private static string FormatRecoveryPrompt(PreflightRecoveryAction action)
    {
        return action switch
        {
            PreflightRecoveryAction.OutputRoot => "选择其他输出目录",
            PreflightRecoveryAction.PrimaryCertificate => "选择主签名证书",
            PreflightRecoveryAction.SecondaryCertificate => "选择 SHA-256 辅助签名证书",
            PreflightRecoveryAction.TimestampSettings => "打开签名设置并检查时间戳地址",
            PreflightRecoveryAction.DiagnosticsAccess => "打开日志目录并恢复审计日志",
            PreflightRecoveryAction.RefreshReadiness => "刷新就绪状态",
            PreflightRecoveryAction.RepairReadiness => "刷新或修复运行环境",
            PreflightRecoveryAction.RemoveAndReAdd => "从队列移除当前文件后重新添加",
            _ => "检查当前文件状态"
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: audit, busy state, selection, row
    /// state, detection, integrity, output root, preflight, already signed, readiness,
    /// certificates, output plan. A default BlockingReason means nothing blocks signing.
    /// </summary>
    private BlockingReason FirstBlocking(
        bool allowQueueExecution = false,
        bool allowActiveCurrentVisualization = false)
    {
        if (auditIncomplete)
        {
            return new BlockingReason("审计日志不可用，请先恢复审计日志", "OpenLogDirectoryButton");
        }

        // Queue execution callers may pass while a queue is active. Visualisation callers pass
        // only while the queue token is not yet cancelled. For example, a cancelled queue with
        // allowActiveCurrentVisualization set still returns the in-progress reason. A signing call
        // in flight (the private busy flag) blocks in every case.
        bool allowActiveQueueRow = allowQueueExecution
            || (allowActiveCurrentVisualization
                && queueCancellation is { IsCancellationRequested: false });
        if (isBusy || (queueCancellation is not null && !allowActiveQueueRow) || currentPlanChangeReserved)
        {
            return new BlockingReason("签名正在进行中", "CancelButton");
        }

        QueueItemViewModel? current = CurrentItem;
        if (current is null)
        {
            return new BlockingReason("请选择一个签名文件项目", Rows.Count == 0 ? "AddFilesButton" : "QueueGrid");
        }

        if (current.State != BatchItemState.Pending)
        {
            return IsRetainedProblem(current)
                ? RetainedProblemBlocking(current)
                : new BlockingReason("当前签名文件项目已完成", current.AutomationId);
        }

        if (current.DetectionState is QueueItemDetectionState.Pending or QueueItemDetectionState.Running)
        {
            return new BlockingReason("正在检测当前签名文件项目", current.AutomationId);
        }

        if (current.DetectionState != QueueItemDetectionState.Supported)
        {
            return new BlockingReason("当前签名文件项目格式检测未通过", current.AutomationId);
        }

        if (current.SourceIntegrityState == QueueItemSourceIntegrityState.Unavailable)
        {
            return new BlockingReason("签名文件不存在", current.AutomationId);
        }

        if (current.SourceIntegrityState == QueueItemSourceIntegrityState.Changed)
        {
            return new BlockingReason("原始文件在签名期间发生变更", current.AutomationId);
        }

        if (!HasValidOutputRoot())
        {
            return new BlockingReason("选择有效的输出目录", "OutputRootTextBox");
        }

        if (current.PreflightState == QueueItemPreflightState.Planning)
        {
            return new BlockingReason("正在检查当前签名文件项目", current.AutomationId);
        }

        if (current.PreflightState == QueueItemPreflightState.Blocked)
        {
            return new BlockingReason(
                string.IsNullOrWhiteSpace(current.PreflightIssue?.Message) ? "当前签名文件项目检查未通过" : current.PreflightIssue.Message,
                string.IsNullOrWhiteSpace(current.PreflightIssue?.FocusTargetAutomationId)
                    ? current.AutomationId
                    : current.PreflightIssue.FocusTargetAutomationId);
        }

        if (current.PreflightState is QueueItemPreflightState.Unplanned or QueueItemPreflightState.Stale)
        {
            return new BlockingReason("当前签名文件项目尚未检查", current.AutomationId);
        }

        if (current.IsAlreadySigned)
        {
            return new BlockingReason(
                current.SkipReason == SkippedFileReason.AuditLogUnknown ? SkippedUnknownLogStatus : SkippedVerifiedStatus,
                current.AutomationId);
        }

        if (readiness is null)
        {
            return new BlockingReason("尚未检查就绪状态", "RefreshButton");
        }

        if (readiness.Workstation.Status != WorkstationSupportStatus.Supported)
        {
            return new BlockingReason("此 Windows 计算机不受支持", "ReadinessWorkstation");
        }

        // A null PowerShellBridge counts as unavailable, because the null-conditional comparison
        // is then true.
        if (current.Capability == SigningCapability.PeImageDualCapable && readiness.NativeApi != NativeApiAvailability.Usable)
        {
            return new BlockingReason("Windows 签名 API 不可用", "ReadinessNativeApi");
        }

        if (current.Capability != SigningCapability.PeImageDualCapable && readiness.PowerShellBridge?.Status != WindowsPowerShellBridgeStatus.Available)
        {
            return new BlockingReason("Windows PowerShell 5.1 签名桥不可用", "ReadinessPowerShellBridge");
        }

        if (readiness.CertificateCatalog.Status != CertificateAvailabilityStatus.Available)
        {
            return new BlockingReason("没有可用的代码签名证书", "ReadinessCertificates");
        }

        if (readiness.Timestamp.Status != TimestampConfigurationStatus.Valid)
        {
            return new BlockingReason("时间戳 URI 无效", "TimestampStatus");
        }

        if (PrimaryCertificate is null)
        {
            return new BlockingReason("选择主签名证书", "PrimaryCertificateCombo");
        }

        // Mirrors BuildSigningPlan: only dual-mode Authenticode rows need a secondary certificate.
        if (SelectedMode == SigningMode.Dual && current.Capability == SigningCapability.PeImageDualCapable && SecondaryCertificate is null)
        {
            return new BlockingReason("选择 SHA-256 辅助签名证书", "SecondaryCertificateCombo");
        }

        // A row whose plan was made for a different outputGeneration is treated as having no
        // output plan.
        if (!current.HasOutputPlan(outputGeneration))
        {
            return new BlockingReason("验证输出目录是否适用于已添加的签名文件项目", "OutputRootTextBox");
        }

        return new BlockingReason();
    }

    private static bool IsRetainedProblem(QueueItemViewModel row)
    {
        // Indeterminate is a retained problem and is removable, but CanRetry does not
        // accept it, so such rows can only be removed.
        return row.State is BatchItemState.Failed
            or BatchItemState.Cancelled
            or BatchItemState.PausedProvider
            or BatchItemState.PausedTimestamp
            or BatchItemState.Indeterminate;
    }

    private static BlockingReason RetainedProblemBlocking(QueueItemViewModel row)
    {
        return new BlockingReason("签名前请重试、移除失败、暂停或已取消的签名文件项目", row.AutomationId);
    }

    private bool CanRetry()
    {
        // A retry also needs a retained request, so rows that never got a request cannot be
        // retried even when Failed.
        return !auditIncomplete
            && !IsBusy
            && CurrentItem?.RetainedRequest is not null
            && CurrentItem.State is BatchItemState.Failed or BatchItemState.Cancelled or BatchItemState.PausedProvider or BatchItemState.PausedTimestamp;
    }

    private bool CanRemoveSelected()
    {
        return !auditIncomplete && !IsBusy
            && Rows.Any(row => row.IsSelected && IsRemovable(row));
    }

    private bool CanRemoveQueueItem(object? parameter)
    {
        return !auditIncomplete
            && !IsBusy
            && parameter is QueueItemViewModel row
            && IsRemovable(row)
            && Rows.Contains(row);
    }

    private static bool IsRemovable(QueueItemViewModel row)
    {
        // Rows in any state not listed here cannot be removed, either by selection or by the
        // per-row command.
        return row.State is BatchItemState.Pending
            or BatchItemState.Published
            or BatchItemState.SkippedAlreadySigned
            or BatchItemState.Failed
            or BatchItemState.Cancelled
            or BatchItemState.PausedProvider
            or BatchItemState.PausedTimestamp
            or BatchItemState.Indeterminate;
    }

    /// <summary>
    /// Accepts only a fully qualified path that is already normalised. For example,
    /// C:\out\..\signed normalises to C:\signed, the strings differ and the path is rejected.
    /// Exceptions from GetFullPath count as invalid.
    /// </summary>
    private bool HasValidOutputRoot()
    {
        if (string.IsNullOrWhiteSpace(OutputRoot) || !Path.IsPathFullyQualified(OutputRoot))
        {
            return false;
        }
        try
        {
            return string.Equals(Path.GetFullPath(OutputRoot), OutputRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private void SetInputError(string message)
    {
        SetInputError(message, null, null);
    }

    private void SetInputError(string message, IntakeSource? source, IntakeError? error)
    {
        // CurrentItem is captured before the error is applied. Without a current item, focus goes
        // to the error text; with one, RefreshValidation moves focus to the blocking target.
        bool hadCurrentItem = CurrentItem is not null;
        // The source and kind are kept so that ClearInputErrorFor can clear only the error that
        // belongs to that source.
        inputErrorSource = source;
        inputErrorKind = error;
        InputError = message;
        StatusMessage = message;
        if (!hadCurrentItem)
        {
            FocusTargetAutomationId = "InputError";
        }
        RefreshValidation(moveFocus: hadCurrentItem);
    }

    private void ClearInputError()
    {
        // Computed before the fields are cleared, so focus is only moved when an error or its
        // focus was actually showing.
        bool hadValidationFocus = !string.IsNullOrEmpty(InputError)
            || string.Equals(FocusTargetAutomationId, "InputError", StringComparison.Ordinal);
        inputErrorSource = null;
        inputErrorKind = null;
        InputError = string.Empty;
        if (hadValidationFocus)
        {
            RefreshValidation(moveFocus: true);
        }
    }

    private void ClearInputErrorFor(IntakeSource source)
    {
        // An error with no source is cleared by any intake source.
        if (inputErrorSource is null || IsSameIntakeSource(inputErrorSource, source))
        {
            ClearInputError();
        }
    }

    /// <summary>
    /// Raises CanExecuteChanged on every command and notifies the derived properties, so the UI
    /// re-queries them after state changes.
    /// </summary>
    private void RefreshCommands()
    {
        AddFilesCommand.RaiseCanExecuteChanged();
        AddFolderCommand.RaiseCanExecuteChanged();
        RemoveCommand.RaiseCanExecuteChanged();
        RemoveQueueItemCommand.RaiseCanExecuteChanged();
        RefreshCommand.RaiseCanExecuteChanged();
        RefreshWorkerCommand.RaiseCanExecuteChanged();
        RefreshSdkSignToolCommand.RaiseCanExecuteChanged();
        RepairWorkerCommand.RaiseCanExecuteChanged();
        OpenOutputCommand.RaiseCanExecuteChanged();
        OpenInstallationDirectoryCommand.RaiseCanExecuteChanged();
        SettingsCommand.RaiseCanExecuteChanged();
        RetryCommand.RaiseCanExecuteChanged();
        SignCommand.RaiseCanExecuteChanged();
        CancelCommand.RaiseCanExecuteChanged();
        ExportDiagnosticsCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanSign));
        OnPropertyChanged(nameof(CanSignQueue));
        OnPropertyChanged(nameof(QueueSignDisabledReason));
        OnPropertyChanged(nameof(QueueStatusText));
        OnPropertyChanged(nameof(SignButtonText));
    }

    /// <summary>
    /// The read-only collection case comes first and is returned as is. Other string sequences are
    /// copied to an array, a single string is wrapped, and null or any other value gives an empty
    /// collection.
    /// </summary>
    private static IReadOnlyCollection<string> ToPaths(object? parameter) => parameter switch
    {
        IReadOnlyCollection<string> paths => paths,
        IEnumerable<string> paths => paths.ToArray(),
        string path => [path],
        _ => Array.Empty<string>()
    };

    private static string ToSinglePath(object? parameter) => parameter as string ?? string.Empty;

    /// <summary>
    /// Only the file name appears in messages. A path ending in a separator gives an empty name
    /// and, like a malformed path, yields the fallback text.
    /// </summary>
    private static string SafeFileName(string path)
    {
        try
        {
            string value = Path.GetFileName(path);
            return string.IsNullOrEmpty(value) ? "无效输入" : value;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            return "无效输入";
        }
    }

    private static string FormatIntakeError(IntakeValidationException exception)
    {
        // Every message except DirectoryHasNoCandidates gets the file name appended.
        string target = exception.Path is null ? string.Empty : "：" + SafeFileName(exception.Path);
        return exception.Error switch
        {
            IntakeError.UnsupportedExtension => "不支持的签名文件类型" + target,
            IntakeError.NotSignableSubject => "文件内容不是可签名的受支持格式" + target,
            IntakeError.DestinationExists => "目标文件已存在，请选择其他输出目录" + target,
            IntakeError.DestinationCollision => "多个签名文件输入解析到同一目标路径" + target,
            IntakeError.InputInsideOutputRoot => "签名文件不能位于输出目录内" + target,
            IntakeError.ReparsePoint => "不接受重解析点的签名文件导入" + target,
            IntakeError.InaccessibleInput => "签名文件无法访问" + target,
            IntakeError.InputNotFound => "签名文件不存在" + target,
            IntakeError.NoSignableInputs => "文件夹中不包含可接受的签名文件",
            IntakeError.SipUnavailable => "Windows 签名处理程序不可用" + target,
            _ => "签名文件输入无效" + target
        };
    }

    private static string Identity(EligibleCertificate certificate)
    {
        // Thumbprint, store name and store location together form the key, so the same thumbprint
        // in two stores counts as two certificates.
        return $"{certificate.StoreLocation}|{certificate.StoreName}|{certificate.Thumbprint}";
    }

    /// <summary>
    /// The first call creates the startup task and later calls get that same task; after disposal
    /// the method returns a completed task without starting one. The caller's token is checked
    /// once, while the probe runs on startupProbeCancellation so that DisposeAsync can cancel it.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        lock (startupTaskSync)
        {
            if (startupTask is not null)
            {
                return startupTask;
            }
            if (disposeRequested != 0)
            {
                return Task.CompletedTask;
            }
            cancellationToken.ThrowIfCancellationRequested();
            startupTask = InitializeCoreAsync(startupProbeCancellation.Token);
            return startupTask;
        }
    }

    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        await RefreshSdkSignToolReadinessAsync(cancellationToken);
        // Startup waits for the gate, unlike a refresh, which gives up at once when the gate is
        // held.
        await workerOperationGate.WaitAsync(cancellationToken);
        try
        {
            // Each probe gets its own observation id, which is passed with each health update it
            // makes.
            long observationId = StartWorkerObservation();
            TrySetWorkerHealth(observationId, WorkerHealthState.Checking, workerDiagnostic);
            WorkerLaunchDiagnostic diagnostic = await ProbeWorkerAsync(cancellationToken);
            ApplyWorkerDiagnostic(observationId, diagnostic);
        }
        finally
        {
            workerOperationGate.Release();
        }
    }

    public async Task RefreshReadinessAsync(CancellationToken cancellationToken = default)
    {
        // A null audit ends the action with no state change and no entry.
        ActionAudit? audit = BeginActionAudit("readiness-refresh", CurrentItem);
        if (audit is null)
        {
            return;
        }
        if (!CanRefreshWorker)
        {
            EndActionAudit(audit, "rejected", "busy");
            return;
        }
        SetReadinessRefreshing(true);
        try
        {
            // Environment, SDK SignTool and worker readiness are refreshed in that order. The
            // readiness-refreshing flag is cleared in finally even on cancellation.
            RefreshEnvironmentReadiness();
            await RefreshSdkSignToolReadinessAsync(cancellationToken);
            bool refreshed = await RefreshWorkerHealthCoreAsync(cancellationToken);
            EndActionAudit(audit, refreshed ? "completed" : "rejected", refreshed ? null : "busy");
        }
        catch (OperationCanceledException)
        {
            EndActionAudit(audit, "cancelled", "cancelled");
            throw;
        }
        finally
        {
            SetReadinessRefreshing(false);
        }
    }

    public async Task RefreshWorkerHealthAsync(CancellationToken cancellationToken = default)
    {
        // Uses the same audit action name as the full refresh but probes only the worker.
        ActionAudit? audit = BeginActionAudit("readiness-refresh", CurrentItem);
        if (audit is null)
        {
            return;
        }
        try
        {
            bool refreshed = await RefreshWorkerHealthCoreAsync(cancellationToken);
            EndActionAudit(audit, refreshed ? "completed" : "rejected", refreshed ? null : "busy");
        }
        catch (OperationCanceledException)
        {
            EndActionAudit(audit, "cancelled", "cancelled");
            throw;
        }
    }

    private async Task<bool> RefreshWorkerHealthCoreAsync(CancellationToken cancellationToken)
    {
        // Wait(0) never blocks. If startup, repair or another probe holds the gate, the method
        // returns false, which callers audit as "busy".
        if (!CanRefreshWorker || !workerOperationGate.Wait(0, CancellationToken.None))
        {
            return false;
        }
        try
        {
            long observationId = StartWorkerObservation();
            // Earlier repair results are cleared before probing so they are not shown next to the
            // new health state.
            LastWorkerRepairResult = null;
            LastWorkerRepairOutcome = null;
            TrySetWorkerHealth(observationId, WorkerHealthState.Checking, workerDiagnostic);
            WorkerLaunchDiagnostic diagnostic = await ProbeWorkerAsync(cancellationToken);
            ApplyWorkerDiagnostic(observationId, diagnostic);
            return true;
        }
        finally
        {
            workerOperationGate.Release();
        }
    }
}
