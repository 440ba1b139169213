/*
 * Runs the per-file preflight for the selected queue row, turns readiness state into status text,
 * and applies batch signing progress to queue rows. Preflight goes through its checks in a fixed
 * order, and each result is written to the queue audit sink as it happens. Each run carries a
 * capture of generation counters, and a result reaches the row only while that capture still
 * matches the live counters. Runs share the activePreflight slot under preflightSync. The counters
 * are read with Volatile. Batch progress is tagged with the observation id active when the event
 * fired, is posted to the captured synchronization context, and is dropped once a newer
 * observation replaces it.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using CodeSigner.App.Services;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using CodeSigner.Windows.Signing;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel : ObservableObject
    , IAsyncDisposable
{
    /// <summary>
    /// SetReadinessRefreshing raises change notification for this label, so it swaps while a
    /// refresh is running.
    /// </summary>
    public string RefreshButtonText => readinessRefreshing ? "正在刷新…" : "刷新证书";

    /// <summary>
    /// Returns a placeholder in place of a readiness-derived status, or null when a snapshot exists
    /// and the caller should derive the text from it. The refreshing flag is tested first, so the
    /// checking text shows even over an older snapshot. With no snapshot, the failure text appears
    /// only once an environment check has been attempted.
    /// </summary>
    private string? PendingEnvironmentText(string pending, string checking)
    {
        if (readinessRefreshing)
        {
            return checking;
        }

        if (readiness is not null)
        {
            return null;
        }

        return environmentCheckAttempted ? "环境检查失败，请重试" : pending;
    }

    /// <summary>
    /// The null-forgiving use of readiness below holds because PendingEnvironmentText returns
    /// non-null whenever readiness is null. Diagnostic codes not listed fall through to the generic
    /// unsupported text.
    /// </summary>
    private string WorkstationPresentation
    {
        get
        {
            var pending = PendingEnvironmentText("系统环境待检查", "正在检查环境");
            if (pending is not null)
            {
                return pending;
            }

            return readiness!.Workstation.Status == WorkstationSupportStatus.Supported
                ? "系统环境符合要求"
                : readiness.Workstation.DiagnosticCode switch
                {
                    "RequiresWindows10Or11Nt10" => "需要 Windows 10 或 11",
                    "RequiresX64" => "需要 x64 系统",
                    "RequiresWorkstation" => "系统类型不符合运行要求",
                    _ => "系统环境不符合运行要求",
                };
        }
    }
    /// <summary>
    /// Notifies bindings of the refresh label and the five readiness status properties, so each one
    /// re-reads the flag after it flips.
    /// </summary>
    private void SetReadinessRefreshing(bool refreshing)
    {
        readinessRefreshing = refreshing;
        OnPropertyChanged(nameof(RefreshButtonText));
        OnPropertyChanged(nameof(WorkstationStatus));
        OnPropertyChanged(nameof(NativeApiStatus));
        OnPropertyChanged(nameof(PowerShellBridgeStatus));
        OnPropertyChanged(nameof(CertificateStatus));
        OnPropertyChanged(nameof(TimestampStatus));
    }

    /// <summary>
    /// Every failing step records a failed check, blocks the row through ApplyBlockedIfCurrent, and
    /// sets the terminal outcome before returning. The finally block then writes exactly one
    /// terminal audit event, ends the planning audit, and releases the active slot.
    /// </summary>
    private async Task RunSelectedFilePreflightAsync(QueueItemViewModel row, ActivePreflight active)
    {
        var capture = active.Capture;
        var token = active.Cancellation.Token;
        // If the start event cannot be written, the row is blocked and the method returns before
        // the try block, so no terminal event is attempted. CompleteActive still frees the slot
        // and disposes the token source.
        if (!WritePreflightStart(capture))
        {
            ApplyBlockedIfCurrent(
                row,
                capture,
                Issue(
                    QueueItemPreflightIssueCode.AuditLogUnavailable,
                    "audit-log-unavailable",
                    "无法写入签名诊断日志",
                    "OpenLogDirectoryButton",
                    PreflightRecoveryAction.DiagnosticsAccess));
            CompleteActive(active);
            return;
        }

        // These defaults stand only when an exception escapes every catch filter, because each
        // explicit return path overwrites them.
        var terminalOutcome = "faulted";
        var terminalReason = "unexpected-failure";
        try
        {
            // RequireCheck throws AuditWriteException when the write fails, which sends the run to
            // the audit catch below.
            RequireCheck(capture, "audit-writable", true);
            token.ThrowIfCancellationRequested();
            // A missing detected source throws InvalidOperationException, which the general catch
            // filter turns into the readiness-refresh block.
            var detected = row.DetectedSource
                ?? throw new InvalidOperationException("A supported row must retain its detected source.");

            var integrity = await intakeAdapter.VerifyIntegrityAsync(detected, token);
            // The row or the settings may have changed during the await. A stale run leaves here
            // without writing any source check result.
            if (!IsCaptureCurrent(row, capture))
            {
                terminalOutcome = "superseded"; terminalReason = "stale-validation";
                return;
            }
            // The row is marked before the check is logged, so the row reflects the missing file
            // even if the audit write then throws.
            if (integrity.Status == QueuedSourceDetectionStatus.Unavailable)
            {
                var issue = Issue(
                    QueueItemPreflightIssueCode.SourceUnavailable,
                    "source-unavailable",
                    "签名文件不存在",
                    row.AutomationId,
                    PreflightRecoveryAction.RemoveAndReAdd);
                row.MarkSourceUnavailable();
                RequireCheck(capture, "source-access", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            // Three cases count as a changed source: any status other than supported, a missing
            // detection result, or an identity different from the one stored when the row was
            // queued.
            if (integrity.Status != QueuedSourceDetectionStatus.Supported
                || integrity.DetectedSource is null
                || integrity.DetectedSource.Source.Identity != row.Source.Identity)
            {
                var issue = Issue(
                    QueueItemPreflightIssueCode.SourceChanged,
                    "source-changed",
                    "原始文件在签名期间发生变更",
                    row.AutomationId,
                    PreflightRecoveryAction.RemoveAndReAdd);
                row.MarkSourceChanged();
                RequireCheck(capture, "source-identity", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            // Both source checks are logged as passed only after both conditions have held.
            RequireCheck(capture, "source-identity", true);
            RequireCheck(capture, "source-access", true);
            token.ThrowIfCancellationRequested();

            // A missing output root is logged under the same "intake" check as a planning failure,
            // so the audit shows one intake result either way.
            if (!HasValidOutputRoot())
            {
                var issue = Issue(
                    QueueItemPreflightIssueCode.OutputUnavailable,
                    "output-required",
                    "选择有效的输出目录",
                    "OutputRootTextBox",
                    PreflightRecoveryAction.OutputRoot);
                RequireCheck(capture, "intake", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            IntakeFile file;
            try
            {
                // OutputRoot is non-null here because HasValidOutputRoot passed above. Only
                // IntakeValidationException is mapped locally; other exceptions go to the outer
                // catches.
                file = await intakeAdapter.PlanOutputAsync(detected, OutputRoot!, token);
                RequireCheck(capture, "intake", true);
            }
            catch (IntakeValidationException exception)
            {
                var issue = MapIntakeIssue(row, exception);
                RequireCheck(capture, "intake", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            token.ThrowIfCancellationRequested();
            // Readiness is probed afresh for every run instead of reusing the snapshot behind the
            // status text.
            var snapshot = readinessAdapter.Probe(timestampUri);
            // CheckReadinessInOrder has already logged the failed check, so only the block is
            // applied here.
            var readinessIssue = CheckReadinessInOrder(row, file, snapshot, capture);
            if (readinessIssue is not null)
            {
                ApplyBlockedIfCurrent(row, capture, readinessIssue);
                terminalOutcome = "blocked"; terminalReason = readinessIssue.DetailCode;
                return;
            }

            // This second identity check compares the planned file against the row. The earlier
            // check compared the detection result. A mismatch is logged under destination-safety.
            if (!Equals(file.Identity, row.Source.Identity))
            {
                var issue = Issue(
                    QueueItemPreflightIssueCode.SourceChanged,
                    "source-changed",
                    "原始文件在签名期间发生变更",
                    row.AutomationId,
                    PreflightRecoveryAction.RemoveAndReAdd);
                RequireCheck(capture, "destination-safety", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            // Any destination failure is logged under destination-safety before the row is
            // blocked.
            var destinationIssue = ValidateDestination(row, file);
            if (destinationIssue is not null)
            {
                RequireCheck(capture, "destination-safety", false, destinationIssue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, destinationIssue);
                terminalOutcome = "blocked"; terminalReason = destinationIssue.DetailCode;
                return;
            }
            // When this row does not hold the reservation for its destination path, it is blocked
            // as destination-unsafe.
            if (!OwnsDestinationReservation(row, file.DestinationPath))
            {
                var issue = Issue(
                    QueueItemPreflightIssueCode.OutputUnavailable,
                    "destination-unsafe",
                    "多个签名文件输入解析到同一目标路径",
                    "OutputRootTextBox",
                    PreflightRecoveryAction.OutputRoot);
                RequireCheck(capture, "destination-safety", false, issue.DetailCode);
                ApplyBlockedIfCurrent(row, capture, issue);
                terminalOutcome = "blocked"; terminalReason = issue.DetailCode;
                return;
            }
            RequireCheck(capture, "destination-safety", true);

            // Staleness is checked once more just before commit, because the blocked paths above
            // only skip applying, while this path would write to the row directly.
            if (!IsCaptureCurrent(row, capture))
            {
                terminalOutcome = "superseded"; terminalReason = "stale-validation";
                return;
            }
            // The plan is tagged with the captured output generation, so a later change to the
            // output root can tell it apart from a fresh plan.
            row.CommitOutputPlan(file, capture.OutputGeneration);
            row.SetPreflightReady();
            terminalOutcome = "ready"; terminalReason = null;
            RefreshValidation();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            terminalOutcome = active.CancellationKind == PreflightCancellationKind.Superseded ? "superseded" : "cancelled";
            terminalReason = active.CancellationKind == PreflightCancellationKind.Superseded ? "stale-validation" : "cancelled";
        }
        catch (AuditWriteException)
        {
            ApplyBlockedIfCurrent(
                row,
                capture,
                Issue(
                    QueueItemPreflightIssueCode.AuditLogUnavailable,
                    "audit-log-unavailable",
                    "无法写入签名诊断日志",
                    "OpenLogDirectoryButton",
                    PreflightRecoveryAction.DiagnosticsAccess));
            terminalOutcome = "faulted"; terminalReason = "audit-log-unavailable";
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ApplyBlockedIfCurrent(
                row,
                capture,
                Issue(
                    QueueItemPreflightIssueCode.WorkstationUnavailable,
                    "unexpected-failure",
                    "就绪状态无法检查",
                    "RefreshButton",
                    PreflightRecoveryAction.RefreshReadiness));
            terminalOutcome = "faulted"; terminalReason = "unexpected-failure";
        }
        finally
        {
            // If the terminal event cannot be written, the audit block overrides whatever state
            // was set, including ready, while the capture still passes the looser terminal check.
            // For example, a run that committed ready but could not log completion ends up shown
            // as blocked.
            if (!WriteTerminal(capture, terminalOutcome, terminalReason)
                && IsTerminalCaptureCurrent(row, capture))
            {
                row.SetPreflightBlocked(Issue(QueueItemPreflightIssueCode.AuditLogUnavailable, "audit-log-unavailable", "无法写入签名诊断日志", "OpenLogDirectoryButton", PreflightRecoveryAction.DiagnosticsAccess));
                RefreshValidation();
            }

            // The planning audit gets the normalized pair, not the raw outcome.
            var (planningOutcome, planningReason) = PlanningTerminal(terminalOutcome, terminalReason);
            EndPlanningAudit(active.PlanningAudit, planningOutcome, planningReason);
            CompleteActive(active);
        }

    }

    /// <summary>
    /// With no sink configured, the start event counts as written.
    /// </summary>
    private bool WritePreflightStart(SelectedFilePreflightCapture capture)
        => queueAuditSink is null || queueAuditSink.WriteQueueEvent(
            "preflight-started",
            capture.ItemId,
            capture.OperationId,
            "preflight");

    /// <summary>
    /// A failed audit write becomes an exception, so any check anywhere in the chain aborts the
    /// whole run.
    /// </summary>
    private void RequireCheck(
        SelectedFilePreflightCapture capture,
        string check,
        bool passed,
        string? reason = null)
    {
        if (!TryWriteCheck(capture, check, passed, reason))
        {
            throw new AuditWriteException();
        }
    }

    /// <summary>
    /// When there is no sink, the null-coalescing true means each check meets the audit
    /// requirement.
    /// </summary>
    private bool TryWriteCheck(SelectedFilePreflightCapture capture, string check, bool passed, string? reason)
        => queueAuditSink?.WriteQueueEvent(
            "preflight-check-completed",
            capture.ItemId,
            capture.OperationId,
            "preflight",
            check: check,
            outcome: passed ? "passed" : "failed",
            reason: reason) ?? true;

    private bool WriteTerminal(SelectedFilePreflightCapture capture, string outcome, string? reason)
        => queueAuditSink?.WriteQueueEvent(
            "preflight-completed",
            capture.ItemId,
            capture.OperationId,
            "preflight",
            outcome: outcome,
            reason: reason) ?? true;

    /// <summary>
    /// Blocked outcomes pass through only with a listed reason. Any other outcome becomes faulted
    /// with unexpected-failure. For example, ("blocked", "unsupported-format") or ("blocked",
    /// "intake-failed") becomes ("faulted", "unexpected-failure"). Superseded and cancelled keep
    /// their outcome but get a fixed reason.
    /// </summary>
    private static (string Outcome, string? Reason) PlanningTerminal(
        string outcome,
        string? reason) => outcome switch
            {
                "ready" => ("ready", null),
                "blocked" when reason is "output-required"
                    or "destination-unsafe"
                    or "destination-exists"
                    or "source-unavailable"
                    or "handler-unavailable"
                    or "workstation-unavailable"
                    or "provider-unavailable"
                    or "certificate-catalog-unavailable"
                    or "primary-certificate-unavailable"
                    or "secondary-certificate-unavailable"
                    or "timestamp-unavailable"
                    or "source-changed" => (outcome, reason),
                "superseded" => (outcome, "stale-validation"),
                "cancelled" => (outcome, "cancelled"),
                _ => ("faulted", "unexpected-failure"),
            };

    /// <summary>
    /// Selects the plan entry for the path, ignoring case. Zero matches, or two entries whose paths
    /// differ only in case, throw InvalidPlan instead of picking one.
    /// </summary>
    private static IntakeFile RequireSinglePlan(string path, IntakePlan plan)
    {
        var files = plan.Files
            .Where(file => string.Equals(
                file.OriginalPath,
                path,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (files.Length != 1)
        {
            throw new IntakeValidationException(
                IntakeError.InvalidPlan,
                "单文件输出计划无效",
                path);
        }
        return files[0];
    }

    /// <summary>
    /// Each passing check is logged before the next one starts, and the first failure returns right
    /// after its failed check is logged. This gives an audit prefix of passes followed by at most
    /// one failure.
    /// </summary>
    private QueueItemPreflightIssue? CheckReadinessInOrder(
        QueueItemViewModel row,
        IntakeFile file,
        ReadinessSnapshot snapshot,
        SelectedFilePreflightCapture capture)
    {
        if (snapshot.Workstation.Status != WorkstationSupportStatus.Supported)
        {
            return FailedCheck(
                capture,
                "workstation",
                Issue(
                    QueueItemPreflightIssueCode.WorkstationUnavailable,
                    "workstation-unavailable",
                    "此 Windows 计算机不受支持",
                    "ReadinessWorkstation",
                    PreflightRecoveryAction.RepairReadiness));
        }
        RequireCheck(capture, "workstation", true);
        var handlerIssue = HandlerIssue(file, snapshot);
        if (handlerIssue is not null)
        {
            return FailedCheck(capture, "format-handler", handlerIssue);
        }
        RequireCheck(capture, "format-handler", true);
        if (snapshot.CertificateCatalog.Status != CertificateAvailabilityStatus.Available)
        {
            return FailedCheck(
                capture,
                "certificate-catalog",
                Issue(
                    QueueItemPreflightIssueCode.CertificateUnavailable,
                    "certificate-catalog-unavailable",
                    "没有可用的代码签名证书",
                    "ReadinessCertificates",
                    PreflightRecoveryAction.RefreshReadiness));
        }
        RequireCheck(capture, "certificate-catalog", true);
        // The live PrimaryCertificate is read here, not a captured value. A change to it raises
        // the config generation, which makes this run stale.
        if (PrimaryCertificate is null)
        {
            return FailedCheck(
                capture,
                "primary-certificate",
                Issue(
                    QueueItemPreflightIssueCode.CertificateUnavailable,
                    "primary-certificate-unavailable",
                    "选择主签名证书",
                    "PrimaryCertificateCombo",
                    PreflightRecoveryAction.PrimaryCertificate));
        }
        RequireCheck(capture, "primary-certificate", true);
        // The secondary certificate is checked only for dual-hash mode on a native Authenticode
        // file. For any other combination, no secondary-certificate event is written at all.
        if (SelectedMode == SigningMode.Dual
            && file.Subject.PolicySubject.Capability == SigningCapability.PeImageDualCapable)
        {
            if (SecondaryCertificate is null)
            {
                return FailedCheck(
                    capture,
                    "secondary-certificate",
                    Issue(
                        QueueItemPreflightIssueCode.CertificateUnavailable,
                        "secondary-certificate-unavailable",
                        "选择 SHA-256 辅助签名证书",
                        "SecondaryCertificateCombo",
                        PreflightRecoveryAction.SecondaryCertificate));
            }
            RequireCheck(capture, "secondary-certificate", true);
        }
        // Timestamp validity comes from the snapshot probed with timestampUri at the start of this
        // readiness stage.
        if (snapshot.Timestamp.Status != TimestampConfigurationStatus.Valid)
        {
            return FailedCheck(
                capture,
                "timestamp",
                Issue(
                    QueueItemPreflightIssueCode.TimestampUnavailable,
                    "timestamp-unavailable",
                    "时间戳 URI 无效",
                    nameof(TimestampStatus),
                    PreflightRecoveryAction.TimestampSettings));
        }
        RequireCheck(capture, "timestamp", true);
        return null;
    }

    /// <summary>
    /// Native Authenticode files need the native API. Every other capability needs the PowerShell
    /// bridge. A null bridge counts as unavailable, because the null-conditional status never
    /// equals Available. Both issues put focus on the native API readiness item.
    /// </summary>
    private static QueueItemPreflightIssue? HandlerIssue(IntakeFile file, ReadinessSnapshot snapshot)
    {
        if (file.Subject.PolicySubject.Capability == SigningCapability.PeImageDualCapable)
        {
            return snapshot.NativeApi != NativeApiAvailability.Usable
                ? Issue(QueueItemPreflightIssueCode.SigningCapabilityUnavailable, "handler-unavailable", "Windows 签名 API 不可用", "ReadinessNativeApi", PreflightRecoveryAction.RefreshReadiness)
                : null;
        }
        return snapshot.PowerShellBridge?.Status != WindowsPowerShellBridgeStatus.Available
            ? Issue(
                QueueItemPreflightIssueCode.SigningCapabilityUnavailable,
                "handler-unavailable",
                file.Subject.PolicySubject.FormatFamily == SigningFormatFamily.WindowsInstaller
                    ? "Windows PowerShell 5.1 签名桥不可用"
                    : "Windows 签名处理程序不可用",
                "ReadinessPowerShellBridge",
                PreflightRecoveryAction.RefreshReadiness)
            : null;
    }

    /// <summary>
    /// A blank destination or a blank output root means no output. The destination equals the
    /// original when only case differs, so C:\a\x.exe against C:\A\X.EXE is reported as
    /// destination-exists. File.Exists reflects only the moment of this call.
    /// </summary>
    private static QueueItemPreflightIssue? ValidateDestination(QueueItemViewModel row, IntakeFile file)
    {
        if (string.IsNullOrWhiteSpace(file.DestinationPath) || string.IsNullOrWhiteSpace(file.OutputRoot))
        {
            return Issue(
                QueueItemPreflightIssueCode.OutputUnavailable,
                "output-required",
                "选择有效的输出目录",
                "OutputRootTextBox",
                PreflightRecoveryAction.OutputRoot);
        }
        if (string.Equals(file.OriginalPath, file.DestinationPath, StringComparison.OrdinalIgnoreCase)
            || File.Exists(file.DestinationPath))
        {
            return Issue(
                QueueItemPreflightIssueCode.OutputUnavailable,
                "destination-exists",
                "目标文件已存在，请选择其他输出目录",
                "OutputRootTextBox",
                PreflightRecoveryAction.OutputRoot);
        }
        return null;
    }

    /// <summary>
    /// Maps each intake error to an issue, a detail code and a recovery action. Errors not listed
    /// become intake-failed with remove-and-re-add recovery.
    /// </summary>
    private static QueueItemPreflightIssue MapIntakeIssue(
        QueueItemViewModel row,
        IntakeValidationException exception)
    {
        return exception.Error switch
        {
            IntakeError.UnsupportedExtension or IntakeError.UnsafeLocation => Issue(
                QueueItemPreflightIssueCode.UnsupportedFormat,
                "unsupported-format",
                FormatIntakeError(exception),
                row.AutomationId,
                PreflightRecoveryAction.RemoveAndReAdd),
            IntakeError.UnsupportedSignatureState => Issue(
                QueueItemPreflightIssueCode.SigningCapabilityUnavailable,
                "handler-unavailable",
                FormatIntakeError(exception),
                "ReadinessNativeApi",
                PreflightRecoveryAction.RefreshReadiness),
            IntakeError.DestinationExists => Issue(
                QueueItemPreflightIssueCode.OutputUnavailable,
                "destination-exists",
                FormatIntakeError(exception),
                "OutputRootTextBox",
                PreflightRecoveryAction.OutputRoot),
            IntakeError.DestinationUnavailable
                or IntakeError.DestinationSafetyFailed => Issue(
                QueueItemPreflightIssueCode.OutputUnavailable,
                "destination-unsafe",
                FormatIntakeError(exception),
                "OutputRootTextBox",
                PreflightRecoveryAction.OutputRoot),
            IntakeError.SourceUnavailable => Issue(
                QueueItemPreflightIssueCode.SourceUnavailable,
                "source-unavailable",
                FormatIntakeError(exception),
                row.AutomationId,
                PreflightRecoveryAction.RemoveAndReAdd),
            IntakeError.InaccessibleInput or IntakeError.SecurityFailed => Issue(
                QueueItemPreflightIssueCode.SourceUnavailable,
                "source-access-denied",
                FormatIntakeError(exception),
                row.AutomationId,
                PreflightRecoveryAction.RemoveAndReAdd),
            _ => Issue(
                QueueItemPreflightIssueCode.UnsupportedFormat,
                "intake-failed",
                FormatIntakeError(exception),
                row.AutomationId,
                PreflightRecoveryAction.RemoveAndReAdd),
        };
    }

    /// <summary>
    /// The failed check is written first. If that write fails, AuditWriteException is thrown and
    /// the issue is never returned.
    /// </summary>
    private QueueItemPreflightIssue FailedCheck(
        SelectedFilePreflightCapture capture,
        string check,
        QueueItemPreflightIssue issue)
    {
        RequireCheck(capture, check, false, issue.DetailCode);
        return issue;
    }

    private static QueueItemPreflightIssue Issue(
        QueueItemPreflightIssueCode code,
        string detailCode,
        string message,
        string? focusTargetAutomationId,
        PreflightRecoveryAction recoveryAction)
        => new(code, detailCode, message, focusTargetAutomationId, recoveryAction);

    /// <summary>
    /// A stale run still writes its audit events but leaves the row and the toolbar untouched.
    /// </summary>
    private void ApplyBlockedIfCurrent(
        QueueItemViewModel row,
        SelectedFilePreflightCapture capture,
        QueueItemPreflightIssue issue)
    {
        if (!IsCaptureCurrent(row, capture))
        {
            return;
        }
        row.SetPreflightBlocked(issue);
        RefreshValidation();
    }

    /// <summary>
    /// A capture is current only while the row is still selected, still queued, and has the same
    /// item id. All four row generations and the three workbench generations must also equal their
    /// captured values. For example, changing the primary certificate increments
    /// preflightConfigGeneration, and the capture from then on fails here.
    /// </summary>
    private bool IsCaptureCurrent(QueueItemViewModel row, SelectedFilePreflightCapture capture)
        => ReferenceEquals(CurrentItem, row)
            && Rows.Contains(row)
            && row.ItemId == capture.ItemId
            && row.RowGeneration == capture.RowGeneration
            && row.ConfigGeneration == capture.ConfigGeneration
            && row.OutputGeneration == capture.OutputGeneration
            && row.ValidationGeneration == capture.ValidationGeneration
            && Volatile.Read(ref preflightConfigGeneration) == capture.ConfigGeneration
            && Volatile.Read(ref outputGeneration) == capture.OutputGeneration
            && Volatile.Read(ref preflightReadinessGeneration) == capture.ReadinessGeneration;

    /// <summary>
    /// Same test as IsCaptureCurrent, except the row generation is not compared. The terminal
    /// audit-failure block can therefore still land after only the row generation has moved.
    /// </summary>
    private bool IsTerminalCaptureCurrent(
        QueueItemViewModel row,
        SelectedFilePreflightCapture capture)
        => ReferenceEquals(CurrentItem, row)
            && Rows.Contains(row)
            && row.ItemId == capture.ItemId
            && row.ConfigGeneration == capture.ConfigGeneration
            && row.OutputGeneration == capture.OutputGeneration
            && row.ValidationGeneration == capture.ValidationGeneration
            && Volatile.Read(ref preflightConfigGeneration) == capture.ConfigGeneration
            && Volatile.Read(ref outputGeneration) == capture.OutputGeneration
            && Volatile.Read(ref preflightReadinessGeneration) == capture.ReadinessGeneration;

    /// <summary>
    /// The slot is cleared only when it still holds this run, so a newer run registered in the
    /// meantime is kept. The token source is disposed in every case.
    /// </summary>
    private void CompleteActive(ActivePreflight active)
    {
        lock (preflightSync)
        {
            if (ReferenceEquals(activePreflight, active))
            {
                activePreflight = null;
            }
        }
        active.Cancellation.Dispose();
    }

    /// <summary>
    /// Only the four properties named below invalidate preflight. The atomic increment happens
    /// before invalidation, so an in-flight run already sees a mismatched capture.
    /// </summary>
    private void OnPreflightDependencyPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(PrimaryCertificate)
            or nameof(SecondaryCertificate)
            or nameof(SelectedMode)
            or nameof(TimestampUri)))
        {
            return;
        }
        Interlocked.Increment(ref preflightConfigGeneration);
        InvalidateCurrentPreflightAsync();
    }

    /// <summary>
    /// The observation id is read on the raising thread before posting, which ties the update to
    /// the batch observation active when the event fired. The update is marshalled only when a
    /// context was captured and the current thread is not running it.
    /// </summary>
    private void OnBatchProgressChanged(object? sender, BatchProgressChangedEventArgs e)
    {
        var observationId = Volatile.Read(ref activeBatchObservationId);
        if (synchronizationContext is not null
            && SynchronizationContext.Current != synchronizationContext)
        {
            synchronizationContext.Post(_ => ApplyBatchProgress(e.Update, observationId), null);
            return;
        }

        ApplyBatchProgress(e.Update, observationId);
    }

    /// <summary>
    /// An id of zero means no batch was being observed. A different id means a newer observation
    /// has taken over, and the update is discarded.
    /// </summary>
    private void ApplyBatchProgress(BatchProgressUpdate update, long observationId)
    {
        if (observationId == 0 || observationId != Volatile.Read(ref activeBatchObservationId))
        {
            return;
        }

        var classification = ClassifyExecutionProgress(update);
        // These classifications are dropped without changing any row or message.
        if (classification is ExecutionProgressDisposition.IgnoreStaleGeneration
            or ExecutionProgressDisposition.IgnoreWrongOperation
            or ExecutionProgressDisposition.IgnoreCompleted
            or ExecutionProgressDisposition.IgnoreTombstoned)
        {
            return;
        }
        // An update that breaks the adapter contract fails the active attempt and marks its row
        // failed. It also cancels the whole running operation instead of continuing the batch.
        if (classification == ExecutionProgressDisposition.AdapterContractViolation)
        {
            var failedAttempt = FailActiveExecutionContractViolation();
            var failedRow = failedAttempt is null
                ? null
                : Rows.FirstOrDefault(candidate => string.Equals(
                    candidate.ItemId,
                    failedAttempt.ItemId,
                    StringComparison.Ordinal));
            if (failedRow is not null)
            {
                failedRow.Apply(BatchItemState.Failed, null);
                StatusMessage = "签名适配器返回了无法关联的结果，当前签名文件项目已失败关闭";
                FocusTargetAutomationId = failedRow.AutomationId;
                activeOperation?.Cancel();
                UpdateAggregateProgress();
                RefreshValidation(false);
            }
            return;
        }

        // An unknown item id is tolerated only when the item was removed and tombstoned. Otherwise
        // it throws.
        var row = Rows.FirstOrDefault(candidate => string.Equals(
            candidate.ItemId,
            update.ItemId,
            StringComparison.Ordinal));
        if (row is null)
        {
            if (IsRemovedItemTombstoned(update.ItemId))
            {
                return;
            }
            throw new InvalidOperationException($"Batch progress referenced queue item '{update.ItemId}' that is not retained by the workbench.");
        }

        // Progress must name the item the batch is currently signing. Progress for any other
        // queued item throws.
        if (activeBatchItemId is null || !string.Equals(
            activeBatchItemId,
            update.ItemId,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Batch progress for queue item '{update.ItemId}' did not match the active item.");
        }

        // Worker diagnostics are applied only for the latest observation. A signing receipt with a
        // launch diagnostic uses that diagnostic, while Launch or Operation codes map to a generic
        // launch failure.
        var currentObservation = IsLatestWorkerObservation(observationId);
        if (currentObservation
            && update.Receipt?.Code == BatchResultCode.Signing
            && update.Receipt.LaunchDiagnostic is not null)
        {
            ApplyWorkerDiagnostic(observationId, update.Receipt.LaunchDiagnostic);
        }
        else if (currentObservation
            && update.Receipt?.Code is BatchResultCode.Launch or BatchResultCode.Operation)
        {
            ApplyWorkerDiagnostic(observationId, WorkerLaunchDiagnosticMapper.ForReason(WorkerLaunchReason.LaunchFailure));
        }
        // The row is updated even for an older observation. Only the status message and focus
        // below depend on the observation being the latest.
        row.Apply(update.State, update.Receipt);
        if (update.Receipt?.SigningDiagnostic is not null
            || update.Receipt?.LaunchDiagnostic is not null
            || update.Receipt?.Code == BatchResultCode.WriteOperationFailed)
        {
            lastSigningDiagnosticEvent = batchAdapter.LastDiagnosticRuntimeEvent;
        }
        UpdateAggregateProgress();

        if (!IsLatestWorkerObservation(observationId))
        {
            RefreshValidation(false);
            return;
        }

        // For example, with five rows of which three report 100 percent, the message reads 3 / 5.
        var completed = Rows.Count(candidate => candidate.ProgressPercent == 100);
        StatusMessage = $"正在签名：{completed} / {Rows.Count} 个签名文件项目：{row.StateText}。";

        // A launch diagnostic during signing replaces the progress message with the worker
        // recovery text and moves focus to the recovery region.
        if (update.Receipt?.Code == BatchResultCode.Signing
            && update.Receipt.LaunchDiagnostic is not null)
        {
            StatusMessage = WorkerRecoveryMessage;
            ReadinessAnnouncement = WorkerRecoveryAutomationName;
            FocusTargetAutomationId = "WorkerRecoveryRegion";
        }
        else if (update.State is BatchItemState.Failed)
        {
            FocusTargetAutomationId = row.AutomationId;
        }

        RefreshValidation(false);
    }

    /// <summary>
    /// The first problem row in queue order decides focus. A write failure there gets its own
    /// message, which points focus at the output root. Otherwise, four rows with two succeeded, one
    /// failed and one dry-run report 2 published and 2 needing handling. Every non-succeeded row
    /// counts, including pending ones.
    /// </summary>
    private void UpdateSummaryAndFocus()
    {
        var firstProblem = Rows.FirstOrDefault(row => row.State is BatchItemState.Failed);
        if (firstProblem is not null)
        {
            if (firstProblem.Receipt?.Code == BatchResultCode.WriteOperationFailed)
            {
                StatusMessage = "签名结果保存失败。请更改文件输出位置，将失败文件移除并重新添加后再签名。当前目录可能受到权限或安全策略限制，建议选择其他可写文件夹。";
                FocusTargetAutomationId = "OutputRootTextBox";
                return;
            }

            var published = Rows.Count(row => row.State == BatchItemState.Published);
            StatusMessage = $"{published} 个已发布；{Rows.Count(row => row.State != BatchItemState.Published)} 个项目需要处理";
            FocusTargetAutomationId = firstProblem.AutomationId;
        }
        else
        {
            StatusMessage = $"{Rows.Count(row => row.State == BatchItemState.Published)} 个签名文件项目已验证并发布";
            FocusTargetAutomationId = "SummaryRegion";
        }
    }
}
