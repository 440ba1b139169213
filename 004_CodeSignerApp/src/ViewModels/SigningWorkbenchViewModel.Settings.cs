/*
 * Partial view model for the signing workbench: it holds the certificate roles, signing mode,
 * output folder and settings, turns readiness and worker state into status text, and runs queued
 * signing. Each user-facing setter opens an action audit, rejects the change while IsBusy, applies
 * it through SetProperty, reruns RefreshValidation and then closes the audit. SignQueueAsync takes
 * a snapshot of the pending rows and publishes a cancellation source so IsBusy turns true. It then
 * signs the rows one by one through SignCoreAsync and stops at the first row that does not
 * complete. An environment refresh probes readiness, rebuilds the certificate options while
 * keeping earlier selections by identity, and bumps a generation counter before it resets
 * preflight.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Threading;
using CodeSigner.App.Services;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Readiness;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Signing;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Averages the row percentages and rounds half away from zero, and an empty queue gives 0. For
    /// example, rows at 50 and 75 average 62.5, which becomes 63.
    /// </summary>
    private void UpdateAggregateProgress()
        => AggregateProgressPercent = Rows.Count == 0 ? 0
            : (int)Math.Round(Rows.Average(row => row.ProgressPercent), MidpointRounding.AwayFromZero);

    public CertificateOptionViewModel? PrimaryCertificate
    {
        get => primaryCertificate;
        set
        {
            // The reference check runs before any audit is opened, so assigning the same option
            // again writes no audit record and causes no revalidation.
            if (ReferenceEquals(primaryCertificate, value)) return;
            var audit = BeginActionAudit("primary-certificate-role-change", CurrentItem);
            // When no audit can be opened, the change is dropped and the current selection stays
            // as it is.
            if (audit is null) return;
            if (IsBusy)
            {
                // While a run is active the change is recorded as rejected instead of applied, so
                // certificate roles stay fixed for the whole batch.
                EndActionAudit(audit, "rejected", "busy");
                return;
            }
            // Validation reruns only when SetProperty reports a real change.
            if (SetProperty(ref primaryCertificate, value)) RefreshValidation();
            EndActionAudit(audit);
        }
    }

    /// <summary>
    /// Follows the same audit, busy-rejection and validation flow as PrimaryCertificate; only the
    /// audit action name differs.
    /// </summary>
    public CertificateOptionViewModel? SecondaryCertificate
    {
        get => secondaryCertificate;
        set
        {
            if (ReferenceEquals(secondaryCertificate, value)) return;
            var audit = BeginActionAudit("secondary-certificate-role-change", CurrentItem);
            if (audit is null) return;
            if (IsBusy)
            {
                EndActionAudit(audit, "rejected", "busy");
                return;
            }
            if (SetProperty(ref secondaryCertificate, value)) RefreshValidation();
            EndActionAudit(audit);
        }
    }

    public SigningMode SelectedMode
    {
        get => selectedMode;
        set
        {
            if (selectedMode == value) return;
            var audit = BeginActionAudit("mode-change", CurrentItem);
            if (audit is null) return;
            if (IsBusy)
            {
                EndActionAudit(audit, "rejected", "busy");
                return;
            }
            // Enum.IsDefined catches integer values cast to SigningMode. The audit is closed as
            // rejected before the throw, so no audit is left open.
            if (!Enum.IsDefined(value))
            {
                EndActionAudit(audit, "rejected", "invalid-state");
                throw new ArgumentOutOfRangeException(nameof(value), value, "未知签名模式");
            }
            if (SetProperty(ref selectedMode, value))
            {
                // Every row is told the new mode. IsSingleMode and IsDualMode are computed from
                // SelectedMode, so they need explicit change notifications.
                foreach (var item in Rows) item.UpdateSigningMode(value);
                OnPropertyChanged(nameof(IsSingleMode));
                OnPropertyChanged(nameof(IsDualMode));
                RefreshValidation();
            }
            EndActionAudit(audit);
        }
    }

    /// <summary>
    /// Both setters act only on true, so a radio button that clears to false changes nothing, and
    /// the mode switches only through the button that is set to true.
    /// </summary>
    public bool IsSingleMode { get => SelectedMode == SigningMode.Single; set { if (value) SelectedMode = SigningMode.Single; } }
    public bool IsDualMode { get => SelectedMode == SigningMode.Dual; set { if (value) SelectedMode = SigningMode.Dual; } }

    public string OutputRoot
    {
        get => outputRoot;
        set
        {
            // Null is stored as empty text. The comparison is ordinal, so a path that differs only
            // in letter case counts as a change.
            var normalized = value ?? string.Empty;
            if (string.Equals(outputRoot, normalized, StringComparison.Ordinal)) return;
            var audit = BeginActionAudit("output-replan", CurrentItem);
            if (audit is null) return;
            if (IsBusy)
            {
                EndActionAudit(audit, "rejected", "busy");
                return;
            }
            if (SetProperty(ref outputRoot, normalized))
            {
                // A valid root clears OutputError. An invalid root sets the error text and moves
                // focus to the output text box.
                OutputError = HasValidOutputRoot() ? string.Empty : "选择有效的输出目录";
                if (!string.IsNullOrEmpty(OutputError)) FocusTargetAutomationId = "OutputRootTextBox";
                RefreshValidation();
            }
            EndActionAudit(audit);
        }
    }

    public string? InputError { get => inputError; private set => SetProperty(ref inputError, value); }
    public string? OutputError { get => outputError; private set => SetProperty(ref outputError, value); }
    public string? SettingsValidationError { get => settingsValidationError; private set => SetProperty(ref settingsValidationError, value); }
    public string? SignDisabledReason { get => signDisabledReason; private set => SetProperty(ref signDisabledReason, value); }
    public string CurrentFileStatusText => FormatCurrentFileStatusText();
    public string? FocusTargetAutomationId { get => focusTargetAutomationId; private set => SetProperty(ref focusTargetAutomationId, value); }
    public string? StatusMessage
    {
        get => statusMessage;
        private set { if (SetProperty(ref statusMessage, value)) OnPropertyChanged(nameof(QueueStatusText)); }
    }

    public string? ReadinessAnnouncement { get => readinessAnnouncement; private set => SetProperty(ref readinessAnnouncement, value); }
    public string? LastDiagnosticsPath { get => lastDiagnosticsPath; private set => SetProperty(ref lastDiagnosticsPath, value); }
    public int AggregateProgressPercent { get => aggregateProgressPercent; private set => SetProperty(ref aggregateProgressPercent, value); }
    /// <summary>
    /// IsBusy is true while the private flag is set or while a queue run holds a cancellation
    /// source. This lets SignQueueAsync mark the view busy by assigning queueCancellation and
    /// calling NotifyBusyStateChanged.
    /// </summary>
    public bool IsBusy { get => isBusy || queueCancellation is not null; private set { if (SetProperty(ref isBusy, value)) NotifyBusyStateChanged(); } }
    /// <summary>
    /// Busy overrides the label. Otherwise zero or one Pending row gives the single-file label, and
    /// two or more give the batch label.
    /// </summary>
    public string SignButtonText => IsBusy ? "签名中……" : Rows.Count(row => row.State == BatchItemState.Pending) <= 1 ? "签名" : "批量签名";
    public Uri? TimestampUri => timestampUri;
    public int DiagnosticRetentionDays => diagnosticRetentionDays;
    public bool SdkSignToolAvailable => sdkSignToolDiscovery.IsAvailable;
    public TrustedSdkSignToolCandidate? SdkSignToolCandidate => sdkSignToolDiscovery.Candidate;
    /// <summary>
    /// The Available branch reads Candidate with the null-forgiving operator, so it depends on
    /// discovery supplying a candidate whenever it reports Available.
    /// </summary>
    public string SdkSignToolStatusText => sdkSignToolDiscovery.Status switch
    {
        SdkSignToolDiscoveryStatus.Available =>
            $"SDK 兼容备用可用；SDK 兼容备用已启用；SDK {sdkSignToolDiscovery.Candidate!.SdkVersion}；" +
            $"路径已验证：{sdkSignToolDiscovery.Candidate.Path}",
        SdkSignToolDiscoveryStatus.Rejected =>
            "Windows SDK 签名工具不可用：" +
            FormatSdkSignToolRejection(sdkSignToolDiscovery.RejectionReason),
        _ => "未检测到 Windows SDK 签名工具"
    };
    public WorkerHealthState WorkerHealthState => workerHealthState;
    public WorkerLaunchDiagnostic? WorkerDiagnostic => workerDiagnostic;
    public WorkerRepairResult? LastWorkerRepairResult { get => lastWorkerRepairResult; private set { if (SetProperty(ref lastWorkerRepairResult, value)) NotifyWorkerRecoveryPresentationChanged(); } }
    public WorkerRepairOutcome? LastWorkerRepairOutcome { get => lastWorkerRepairOutcome; private set { if (SetProperty(ref lastWorkerRepairOutcome, value)) NotifyWorkerRecoveryPresentationChanged(); } }
    /// <summary>
    /// The recovery panel shows for Unhealthy or Repairing. Repair is offered only when the
    /// diagnostic is also repair-eligible. CanRepairWorker further needs Unhealthy state, no
    /// dispose request, a working audit log and an idle queue.
    /// </summary>
    public bool IsWorkerRecoveryVisible => WorkerHealthState is WorkerHealthState.Unhealthy or WorkerHealthState.Repairing;
    public bool IsWorkerRepairOffered => IsWorkerRecoveryVisible && WorkerDiagnostic?.RepairEligible == true;
    public string WorkerRecoveryMessage => FormatWorkerRecoveryMessage();
    public string WorkerRecoveryAutomationName => "Worker 恢复。" + WorkerRecoveryMessage;
    public string WorkerRecoveryHelpText => FormatWorkerRecoveryHelpText();
    public bool CanRepairWorker => disposeRequested == 0 && !auditIncomplete && !IsBusy && WorkerHealthState is WorkerHealthState.Unhealthy &&
        WorkerDiagnostic?.RepairEligible == true;
    public bool CanRefreshWorker => disposeRequested == 0 && !auditIncomplete && !IsBusy &&
        WorkerHealthState is not WorkerHealthState.Repairing;
    /// <summary>
    /// Closing is blocked only while a repair is in progress.
    /// </summary>
    public bool CanClose => WorkerHealthState is not WorkerHealthState.Repairing;
    public bool CanSign => string.IsNullOrEmpty(SignDisabledReason);
    public string WorkstationStatus => WorkstationPresentation;
    /// <summary>
    /// PendingEnvironmentText yields a placeholder for the not-checked or checking state, or null.
    /// On null, the ?? falls through to the real availability text.
    /// </summary>
    public string NativeApiStatus => PendingEnvironmentText("签名环境待检查", "正在检查签名环境") ??
        $"PE 双重签名{(readiness?.NativeApi == NativeApiAvailability.Usable ? "可用" : "不可用")}；" +
        $"Windows 单次签名{(readiness?.PowerShellBridge?.Status == WindowsPowerShellBridgeStatus.Available ? "可用" : "不可用")}";
    public string PowerShellBridgeStatus => PendingEnvironmentText("签名环境待检查", "正在检查签名环境") ??
        readiness?.PowerShellBridge?.Status switch
        {
            WindowsPowerShellBridgeStatus.Available => "Windows PowerShell 5.1 签名桥可用",
            WindowsPowerShellBridgeStatus.ExecutionPolicyBlocked => "Windows PowerShell 5.1 签名桥被系统策略阻止",
            WindowsPowerShellBridgeStatus.UnsupportedVersion => "Windows PowerShell 版本不受支持",
            _ => "Windows PowerShell 5.1 签名桥不可用"
        };
    public string SimplySignStatus => readiness?.SimplySign.Status == SimplySignInstallationStatus.Installed ? $"SimplySign 已安装（{readiness.SimplySign.Version ?? "版本未知"}）" : "SimplySign 未安装";
    /// <summary>
    /// The cases are checked in order: refreshing; no readiness result, which is split by whether a
    /// check was already attempted (read failed) or not (never refreshed); a catalog that is not
    /// Available; otherwise the certificate count.
    /// </summary>
    public string CertificateStatus => readinessRefreshing ? "正在读取证书…" :
        readiness is null ? environmentCheckAttempted ? "证书读取失败，请重试" : "尚未刷新证书" :
        readiness.CertificateCatalog.Status != CertificateAvailabilityStatus.Available ? "未发现可用证书" :
        $"已读取 {readiness.CertificateCatalog.Certificates.Count} 张代码签名证书";
    /// <summary>
    /// Only NoEligibleCertificate selects the troubleshooting hint. A null readiness or any other
    /// status gets the general preparation text.
    /// </summary>
    public string CertificatePreparationHint => readiness?.CertificateCatalog.Status ==
        CertificateAvailabilityStatus.NoEligibleCertificate
        ? "未发现可用的代码签名证书。云证书请检查 SimplySign 等对应客户端的登录状态；硬件 UKey 请检查 SafeNet 等驱动是否识别到设备和证书，然后重新刷新。"
        : "云证书请先登录对应客户端；硬件 UKey 请先插入设备并确认驱动已识别。准备完成后，点击“刷新证书”，读取到有效证书后再签名。";
    public string TimestampStatus => PendingEnvironmentText("时间戳配置待检查", "正在检查时间戳配置") ??
        (readiness?.Timestamp.Status == TimestampConfigurationStatus.Configured ? "时间戳已配置" : "时间戳配置无效");

    public bool CanSignQueue => string.IsNullOrEmpty(QueueSignDisabledReason);

    /// <summary>
    /// The checks run in a fixed priority, so the message shown is the first blocking condition:
    /// shutdown, broken audit log, active run, save failures, retained problem rows, no pending
    /// rows, then an invalid output folder. An empty string means the queue may be signed, which is
    /// what CanSignQueue tests.
    /// </summary>
    public string QueueSignDisabledReason
    {
        get
        {
            if (disposeRequested != 0) return "软件正在关闭";
            if (auditIncomplete) return "审计日志不可用，请先恢复审计日志";
            if (IsBusy) return "签名正在进行中";
            if (Rows.Any(row => row.HasSaveFailure))
                return "请更改输出位置，移除并重新添加保存失败的文件后再签名";
            if (Rows.Any(IsRetainedProblem)) return "请先重试或移除失败、暂停或已取消的文件";
            if (!Rows.Any(row => row.State == BatchItemState.Pending)) return "队列中没有待签文件";
            if (!HasValidOutputRoot()) return "选择有效的输出目录";
            return string.Empty;
        }
    }

    /// <summary>
    /// While busy it shows the progress message. Otherwise a pending current row blocked by
    /// preflight shows that file's status, and after that comes the pending count or the disabled
    /// reason.
    /// </summary>
    public string QueueStatusText => IsBusy ? StatusMessage! :
        CurrentItem?.State == BatchItemState.Pending && CurrentItem.PreflightState == QueueItemPreflightState.Blocked ? FormatCurrentFileStatusText() :
        CanSignQueue ? $"待签文件：{Rows.Count(row => row.State == BatchItemState.Pending)} 个" : QueueSignDisabledReason;

    /// <summary>
    /// ConfigureAwait(true) on each await resumes on the captured synchronization context, so row,
    /// status and focus updates happen where the run started.
    /// </summary>
    public async Task SignQueueAsync()
    {
        // Returns without a message when a run is active or disposal has begun. Other blocked
        // states report their reason in StatusMessage.
        if (IsBusy || disposeRequested != 0) return;
        if (!CanSignQueue)
        {
            StatusMessage = QueueSignDisabledReason;
            return;
        }
        // Pending rows are copied into a snapshot, so rows added during the run are not signed in
        // it. Removals and state changes are detected per item in the loop.
        var pending = Rows.Where(row => row.State == BatchItemState.Pending).ToArray();
        using var cancellation = new CancellationTokenSource();
        // RunContinuationsAsynchronously stops code awaiting queueCompletion from running inline
        // inside the finally block. Assigning the fields before any await makes IsBusy true at
        // once.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        queueCancellation = cancellation;
        queueCompletion = completion;
        NotifyBusyStateChanged();
        int completed = 0;
        try
        {
            StatusMessage = $"正在准备批量签名：共 {pending.Length} 个文件";
            Task? consumer;
            // detectionConsumer is read under detectionSync. It is awaited with the run's token,
            // so a cancel request also ends that wait.
            lock (detectionSync)
            {
                consumer = detectionConsumer;
            }
            if (consumer is not null) await consumer.WaitAsync(cancellation.Token).ConfigureAwait(true);
            foreach (var item in pending)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                // A snapshotted row that was removed, or is no longer Pending, stops the whole run
                // instead of being skipped.
                if (!Rows.Contains(item) || item.State != BatchItemState.Pending)
                {
                    StatusMessage = "队列状态已变化，批量签名已停止";
                    return;
                }
                SetCurrentItem(item);
                StatusMessage = $"正在处理：第 {completed + 1} / {pending.Length} 个文件";
                // The token is checked again after the call, so a cancel request is honoured even
                // if signing returned normally.
                await SignCoreAsync(true, cancellation.Token).ConfigureAwait(true);
                cancellation.Token.ThrowIfCancellationRequested();
                // Any outcome other than Published or SkippedAlreadySigned ends the run, and later
                // rows stay Pending. A row with a retained request that is not yet a retained
                // problem is marked Failed, so it blocks the queue until it is retried or removed.
                if (item.State is not (BatchItemState.Published or BatchItemState.SkippedAlreadySigned))
                {
                    if (item.RetainedRequest is not null && !IsRetainedProblem(item)) item.Apply(BatchItemState.Failed);
                    // A row still Pending means preflight blocked it, so the reason is the first
                    // blocking check. Otherwise the reason is the row's own result text.
                    var reason = item.State is BatchItemState.Pending ? FirstBlocking().Reason ?? "当前文件未完成预检" : item.ResultText;
                    StatusMessage = $"批量签名已停止：{reason}；后续文件保持待处理";
                    FocusTargetAutomationId = item.AutomationId;
                    return;
                }
                completed++;
            }
            StatusMessage = $"批量签名完成：{completed} / {pending.Length} 个文件已完成";
            FocusTargetAutomationId = "SummaryRegion";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only cancellation from this run's source. The count is recomputed
            // from row states so it includes rows finished before the cancel, and an unfinished
            // current row with a retained request is marked Cancelled.
            completed = pending.Count(row => row.State is BatchItemState.Published or BatchItemState.SkippedAlreadySigned);
            if (CurrentItem is { } current && current.RetainedRequest is not null && !IsRetainedProblem(current) && current.State is not (BatchItemState.Published or BatchItemState.SkippedAlreadySigned)) current.Apply(BatchItemState.Cancelled);
            StatusMessage = $"批量签名已取消：{completed} 个文件已完成，后续文件保持待处理";
            FocusTargetAutomationId = "SummaryRegion";
        }
        catch (Exception)
        {
            // Any other exception marks the unfinished current row Failed in the same way and
            // leaves the later rows Pending.
            if (CurrentItem is { } current && current.RetainedRequest is not null && !IsRetainedProblem(current) && current.State is not (BatchItemState.Published or BatchItemState.SkippedAlreadySigned)) current.Apply(BatchItemState.Failed);
            StatusMessage = "批量签名已停止，后续文件保持待处理，请导出诊断信息";
            FocusTargetAutomationId = CurrentItem?.AutomationId ?? "SummaryRegion";
        }
        finally
        {
            // Both fields are cleared before NotifyBusyStateChanged so IsBusy falls back to the
            // private flag. The completion is signalled last, so anything awaiting it sees the
            // idle state.
            queueCancellation = null;
            queueCompletion = null;
            NotifyBusyStateChanged();
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// CanSign, the button text and the disabled reasons all depend on IsBusy, so a busy change
    /// must also refresh them.
    /// </summary>
    private void NotifyBusyStateChanged()
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(SignButtonText));
        RefreshValidation();
    }

    public bool SdkSignToolFallbackEnabledForSession => sdkSignToolFallback.Enabled;

    /// <summary>
    /// The readiness refresh runs inside an action audit. On cancellation the audit is closed as
    /// cancelled and the exception is rethrown to the caller.
    /// </summary>
    private async Task RefreshSdkSignToolReadinessActionAsync(CancellationToken cancellationToken)
    {
        var audit = BeginActionAudit("readiness-refresh", CurrentItem);
        if (audit is null) return;
        try
        {
            await RefreshSdkSignToolReadinessAsync(cancellationToken).ConfigureAwait(true);
            EndActionAudit(audit);
        }
        catch (OperationCanceledException)
        {
            EndActionAudit(audit, "cancelled", "cancelled");
            throw;
        }
    }

    private WorkerSdkFallback CaptureSdkSignToolFallback() => sdkSignToolFallback;

    /// <summary>
    /// With no available candidate the fallback is Disabled. Otherwise the identity stores both
    /// versions in four-part form and the SHA-256 in lowercase.
    /// </summary>
    private static WorkerSdkFallback CreateSdkSignToolFallback(SdkSignToolDiscoveryResult result)
    {
        var candidate = result.IsAvailable ? result.Candidate : null;
        if (candidate is null) return WorkerSdkFallback.Disabled;
        return new WorkerSdkFallback(true, new WorkerSdkCandidateIdentity(
            candidate.Path,
            candidate.SdkVersion.ToString(4),
            candidate.ProductVersion.ToString(4),
            candidate.Publisher,
            candidate.CompanyName,
            candidate.ProductName,
            candidate.Sha256.ToLowerInvariant()));
    }

    /// <summary>
    /// Marking the attempt lets CertificateStatus tell a failed read from one that never ran.
    /// Action audits are suppressed for the nested role changes, and any active preflight is
    /// cancelled as superseded before the probe.
    /// </summary>
    private void RefreshEnvironmentReadiness()
    {
        environmentCheckAttempted = true;
        using var suppress = SuppressActionAudit();
        CancelActivePreflight(PreflightCancellationKind.Superseded);
        try
        {
            // The probe uses the current timestamp URI. Only InvalidOperationException,
            // IOException and UnauthorizedAccessException count as a failed check; they clear
            // readiness, the options and both roles, and other exceptions propagate.
            readiness = readinessAdapter.Probe(timestampUri);
            ReplaceCertificates(readiness.CertificateCatalog.Certificates);
            ReadinessAnnouncement = "就绪检查完成。" + (FirstBlocking().Reason ?? "就绪，可开始签名");
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            readiness = null;
            Certificates.Clear();
            PrimaryCertificate = null;
            SecondaryCertificate = null;
            ReadinessAnnouncement = "就绪状态无法检查";
        }
        // Every status text derived from readiness is re-announced, whether the probe succeeded or
        // failed.
        OnPropertyChanged(nameof(WorkstationStatus));
        OnPropertyChanged(nameof(NativeApiStatus));
        OnPropertyChanged(nameof(PowerShellBridgeStatus));
        OnPropertyChanged(nameof(SimplySignStatus));
        OnPropertyChanged(nameof(CertificateStatus));
        OnPropertyChanged(nameof(CertificatePreparationHint));
        OnPropertyChanged(nameof(TimestampStatus));
        // The generation is bumped atomically before preflight is reset and the current preflight
        // is invalidated, so those later steps see the new generation.
        Interlocked.Increment(ref preflightReadinessGeneration);
        RefreshValidation();
        InvalidateCurrentPreflightAsync();
    }

    /// <summary>
    /// Both inputs are checked before anything changes. A bad timestamp URI, or a retention value
    /// not in AllowedRetentionDays, leaves the settings untouched, sets an error, focuses the
    /// field, closes the audit as rejected and returns false. On success the new values are stored
    /// and the full readiness check reruns with the new URI.
    /// </summary>
    public bool ApplySettings(string timestampUriText, int retentionDays)
    {
        var audit = BeginActionAudit("timestamp-settings-apply", CurrentItem);
        if (audit is null) return false;
        var timestampResult = TimestampPolicy.TryCreate(timestampUriText);
        if (!timestampResult.IsSuccess)
        {
            SettingsValidationError = "请输入不带凭据的绝对 HTTP 或 HTTPS 时间戳 URI";
            FocusTargetAutomationId = "SettingsTimestampUri";
            EndActionAudit(audit, "rejected", "timestamp-unavailable");
            return false;
        }
        if (!AllowedRetentionDays.Contains(retentionDays))
        {
            SettingsValidationError = "请选择诊断保留期限：7、30 或 90 天";
            FocusTargetAutomationId = "SettingsRetention";
            EndActionAudit(audit, "rejected", "invalid-state");
            return false;
        }
        timestampUri = timestampResult.Value!.Uri;
        diagnosticRetentionDays = retentionDays;
        SettingsValidationError = string.Empty;
        OnPropertyChanged(nameof(TimestampUri));
        OnPropertyChanged(nameof(DiagnosticRetentionDays));
        RefreshEnvironmentReadiness();
        EndActionAudit(audit);
        return true;
    }

    private void ReplaceCertificates(IReadOnlyList<EligibleCertificate> eligible)
    {
        // Identities are captured before the list is cleared because the new option objects are
        // new instances, so reference equality would lose the selection.
        var primaryIdentity = PrimaryCertificate is null ? null : Identity(PrimaryCertificate.Certificate);
        var secondaryIdentity = SecondaryCertificate is null ? null : Identity(SecondaryCertificate.Certificate);
        Certificates.Clear();
        foreach (var certificate in eligible) Certificates.Add(new CertificateOptionViewModel(certificate));
        // Primary falls back to the first option when no new option matches its earlier identity;
        // for example, a previous B against the new list [A, C] becomes A. Secondary has no
        // fallback and becomes null instead.
        PrimaryCertificate = Certificates.FirstOrDefault(item => Identity(item.Certificate) == primaryIdentity) ?? Certificates.FirstOrDefault();
        SecondaryCertificate = Certificates.FirstOrDefault(item => Identity(item.Certificate) == secondaryIdentity);
    }
}
