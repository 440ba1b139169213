/*
 * Admits signing inputs from the file picker, the folder picker and drag-drop through one gated
 * admission path. Each new row gets the next numeric item id, and format detection starts for the
 * rows just added. Changing the output folder commits a normalized root and raises an output
 * generation when the root differs. It then invalidates pending plans, rebuilds the map that gives
 * each destination to one row, and restarts the selected item's preflight. Removing rows prunes
 * retained retry items before touching the queue. A new preflight cancels the previous one under a
 * lock and captures the generation counters at its start.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using CodeSigner.App.Services;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Supported counts as "supported" only when a detected source is present. Supported with a
    /// null source, and any status not listed, fall to the default and report "faulted" with
    /// "unexpected-failure".
    /// </summary>
    private static (string Outcome, string? DetailCode) DetectionTerminal(QueuedSourceDetectionResult result)
    {
        switch (result.Status)
        {
            case QueuedSourceDetectionStatus.Supported when result.DetectedSource is not null:
                return ("supported", null);
            case QueuedSourceDetectionStatus.Blocked:
                return ("blocked", "unsupported-format");
            case QueuedSourceDetectionStatus.Unavailable:
                return ("unavailable", "source-unavailable");
            case QueuedSourceDetectionStatus.Changed:
                return ("changed", "source-changed");
            default:
                return ("faulted", "unexpected-failure");
        }
    }

    /// <summary>
    /// Uses the detection's own error when it has one and falls back to UnsupportedFormat
    /// otherwise. The source's canonical path travels with the exception.
    /// </summary>
    private static IntakeValidationException DetectionFailure(QueuedSource source, QueuedSourceDetectionResult detection)
    {
        return new IntakeValidationException(
            detection.Error ?? IntakeError.UnsupportedFormat,
            "签名文件内容或格式不受支持",
            source.CanonicalPath);
    }

    /// <summary>
    /// "verifying" yields "failed", and either signing phase or "worker_bridge" yields
    /// "not_started". A null response or any other phase yields null.
    /// </summary>
    private static string? VerificationState(WorkerResponse? response)
    {
        return response?.DiagnosticPhase switch
        {
            "verifying" => "failed",
            "signing_primary" or "signing_secondary" => "not_started",
            "worker_bridge" => "not_started",
            _ => null
        };
    }

    /// <summary>
    /// A null format or any value not listed yields null rather than a label.
    /// </summary>
    private static string? WorkerSubject(SigningFormatFamily? format)
    {
        return format switch
        {
            SigningFormatFamily.PeImage => "peImage",
            SigningFormatFamily.WindowsInstaller => "windowsInstaller",
            SigningFormatFamily.Cabinet => "cabinet",
            SigningFormatFamily.Catalog => "catalog",
            SigningFormatFamily.AppPackage => "appPackage",
            SigningFormatFamily.PowerShellScript => "powerShellScript",
            SigningFormatFamily.WindowsScript => "windowsScript",
            _ => null
        };
    }

    private static string? WorkerEngine(SigningEngine? engine)
    {
        return engine switch
        {
            SigningEngine.PeImage => "peImage",
            SigningEngine.WindowsSip => "windowsSip",
            _ => null
        };
    }

    private static string? DiagnosticPolicy(SigningMode? mode)
    {
        return mode switch
        {
            SigningMode.Single => "single",
            SigningMode.Dual => "dual",
            _ => null
        };
    }

    /// <summary>
    /// Only Verified reports "canonical_verified". Every status other than Verified or Rejected is
    /// reported as "not_found".
    /// </summary>
    private string SdkSignToolPathStatus()
    {
        return sdkSignToolDiscovery.Status switch
        {
            SdkSignToolDiscoveryStatus.Verified => "canonical_verified",
            SdkSignToolDiscoveryStatus.Rejected => "rejected",
            _ => "not_found"
        };
    }

    private string? PowerShellBridgeAvailability()
    {
        // Null-conditional access returns null when readiness, its bridge or the status is null.
        // Unlisted statuses also return null.
        return readiness?.PowerShellBridge?.Status switch
        {
            WindowsPowerShellBridgeStatus.Available => "available",
            WindowsPowerShellBridgeStatus.Unavailable => "unavailable",
            WindowsPowerShellBridgeStatus.ExecutionDenied => "execution_denied",
            WindowsPowerShellBridgeStatus.UnsupportedVersion => "unsupported_version",
            _ => null
        };
    }

    /// <summary>
    /// Takes engine labels in the form WorkerEngine produces; for example "windowsSip" becomes
    /// "windows_sip". Null or any other string gives "unknown".
    /// </summary>
    private static string ProviderFamily(string? engine)
    {
        return engine switch
        {
            "peImage" => "windows_native",
            "windowsSip" => "windows_sip",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Classifies by sign: -1 gives "failure", while 0 and 5 both give "success". Compare
    /// DiagnosticExitClass, where only 0 is success.
    /// </summary>
    private static string DiagnosticResultClass(int? value)
    {
        if (value is null)
        {
            return "not_available";
        }
        return value.Value < 0 ? "failure" : "success";
    }

    /// <summary>
    /// Only exactly 0 is success, so 5 and -1 both give "failure".
    /// </summary>
    private static string DiagnosticExitClass(int? value)
    {
        if (value is null)
        {
            return "not_available";
        }
        return value.Value == 0 ? "success" : "failure";
    }

    /// <summary>
    /// A null outcome stays null instead of becoming "invalid"; "invalid" is kept for values
    /// outside the listed cases.
    /// </summary>
    private static string? FormatWorkerRepairOutcome(WorkerRepairOutcome? outcome)
    {
        if (outcome is null)
        {
            return null;
        }
        return outcome.Value switch
        {
            WorkerRepairOutcome.Succeeded => "succeeded",
            WorkerRepairOutcome.SucceededRestartRequired => "succeeded_restart_required",
            WorkerRepairOutcome.Busy => "busy",
            WorkerRepairOutcome.ConfirmationDeclined => "confirmation_declined",
            WorkerRepairOutcome.UacCancelled => "uac_cancelled",
            WorkerRepairOutcome.SourceUnavailable => "source_unavailable",
            WorkerRepairOutcome.InstallerBusy => "installer_busy",
            WorkerRepairOutcome.Fatal => "fatal",
            WorkerRepairOutcome.UnknownExitCode => "unknown_exit_code",
            WorkerRepairOutcome.ProductNotInstalled => "product_not_installed",
            WorkerRepairOutcome.AmbiguousProduct => "ambiguous_product",
            WorkerRepairOutcome.ProductAdvertised => "product_advertised",
            WorkerRepairOutcome.MalformedProduct => "malformed_product",
            WorkerRepairOutcome.WindowsInstallerUnavailable => "windows_installer_unavailable",
            WorkerRepairOutcome.Cancelled => "cancelled",
            WorkerRepairOutcome.LaunchFailed => "launch_failed",
            _ => "invalid"
        };
    }

    private void OpenOutput()
    {
        // With no valid root, the folder is not opened; an output error is shown and focus moves
        // to the output text box.
        if (!HasValidOutputRoot())
        {
            OutputError = "选择有效的输出目录";
            FocusTargetAutomationId = "OutputRootTextBox";
            return;
        }

        operatorShell.OpenFolder(OutputRoot);
    }

    private void OpenLogDirectory()
    {
        // Exceptions are sorted into invalid path, access or creation failure, and shell launch
        // failure. Each sets a status message and focuses the summary region, and any other
        // exception propagates.
        try
        {
            operatorShell.OpenFolder(SigningRuntimeEventLog.DefaultDiagnosticsRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            StatusMessage = "无法打开日志目录：日志目录路径无效。";
            FocusTargetAutomationId = "SummaryRegion";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or DirectoryNotFoundException or IOException)
        {
            StatusMessage = "无法打开日志目录：无法创建或访问日志目录。";
            FocusTargetAutomationId = "SummaryRegion";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            StatusMessage = "无法打开日志目录：无法启动文件资源管理器。";
            FocusTargetAutomationId = "SummaryRegion";
        }
    }

    /// <summary>
    /// True for ids of rows removed from the queue. In this code ids come from a counter that only
    /// grows, so a removed id is not handed to a new row.
    /// </summary>
    internal bool IsRemovedItemTombstoned(string itemId)
    {
        return removedItemIds.Contains(itemId);
    }

    public async Task QueueFilesAsync(IReadOnlyCollection<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Calls are ignored while the audit is incomplete or the view model is busy. An empty
        // selection becomes an input error, and files are queued without recursion.
        if (auditIncomplete || IsBusy)
        {
            return;
        }

        if (paths.Count == 0)
        {
            SetInputError("请至少选择一个支持的签名文件");
            return;
        }

        await QueueInputsAsync(paths, false);
    }

    public Task QueueFolderAsync(string path)
    {
        if (auditIncomplete || IsBusy)
        {
            return Task.CompletedTask;
        }

        // A blank folder path is an input error; a folder is always queued with recursion into
        // subdirectories.
        if (string.IsNullOrWhiteSpace(path))
        {
            SetInputError("请选择包含支持签名文件的文件夹");
            return Task.CompletedTask;
        }

        return QueueInputsAsync([path], true);
    }

    public async Task QueueDroppedInputsAsync(IReadOnlyCollection<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (auditIncomplete || IsBusy)
        {
            return;
        }

        // Drops can mix files and folders, so recursion is on. An empty collection goes straight
        // to admission with no input error, unlike QueueFilesAsync.
        await QueueInputsAsync(paths, true);
    }

    public async Task ReplanOutputRootAsync(string candidate)
    {
        // A null audit means auditing could not start, so the replan is dropped entirely.
        // Otherwise the audit ends as "completed" only if the root is valid afterwards, and an
        // exception is recorded as "unexpected-failure" and rethrown.
        var audit = BeginActionAudit("output-replan", CurrentItem, false);
        if (audit is null)
        {
            return;
        }

        if (IsBusy)
        {
            EndActionAudit(audit, "rejected", "busy");
            return;
        }

        try
        {
            await ReplanOutputRootCoreAsync(candidate);
            EndActionAudit(audit, HasValidOutputRoot() ? "completed" : "rejected", HasValidOutputRoot() ? null : "output-required");
        }
        catch
        {
            EndActionAudit(audit, "rejected", "unexpected-failure");
            throw;
        }
    }

    private async Task ReplanOutputRootCoreAsync(string candidate)
    {
        if (IsBusy)
        {
            return;
        }

        // The property is assigned with action auditing suppressed, because the caller already
        // holds the audit for this replan.
        using (SuppressActionAudit())
        {
            OutputRoot = candidate;
        }

        if (!HasValidOutputRoot())
        {
            FocusTargetAutomationId = "OutputRootTextBox";
            return;
        }

        // False means the normalized candidate equals the committed root, so the output generation
        // stays the same. Only the selected pending item is re-planned, and only when it lacks a
        // plan for the current generation or is not Ready.
        if (!CommitOutputRoot(OutputRoot))
        {
            OutputError = string.Empty;
            var current = CurrentItem;
            if (current is { State: BatchItemState.Pending }
                && (!current.HasOutputPlan(outputGeneration) || current.PreflightState != QueueItemPreflightState.Ready))
            {
                await InvalidateCurrentPreflightAsync();
            }
            RefreshValidation(false);
            return;
        }

        // A genuinely new root makes every pending row's plan stale. Reservations are rebuilt
        // against the new root before the selected item's preflight restarts.
        outputPlanRevision++;
        foreach (var row in Rows.Where(row => row.State == BatchItemState.Pending))
        {
            row.InvalidateOutputPlan();
        }
        RebuildDestinationReservations();
        await InvalidateCurrentPreflightAsync();
        RefreshValidation(false);
    }

    private bool CommitOutputRoot(string candidate)
    {
        // "D:\Out\" normalizes to "D:\Out", which then matches a committed "d:\out" because the
        // comparison ignores case.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        if (committedOutputRoot is not null && string.Equals(normalized, committedOutputRoot, StringComparison.OrdinalIgnoreCase))
        {
            // Even on a match, the stored text takes the normalized spelling and change
            // notification fires so the box shows it. The generation is not bumped.
            outputRoot = normalized;
            OnPropertyChanged(nameof(OutputRoot));
            return false;
        }

        committedOutputRoot = normalized;
        outputRoot = normalized;
        outputGeneration++;
        OnPropertyChanged(nameof(OutputRoot));
        return true;
    }

    private bool IsCommittedOutputRootCurrent()
    {
        // True only when a root has been committed and the current text, normalized the same way
        // as in CommitOutputRoot, matches it.
        if (committedOutputRoot is null || !HasValidOutputRoot())
        {
            return false;
        }

        return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(OutputRoot)), committedOutputRoot, StringComparison.OrdinalIgnoreCase);
    }

    public void RemoveSelected()
    {
        RemoveRows(Rows.Where(row => row.IsSelected));
    }

    private void RemoveQueueItem(object? parameter)
    {
        if (parameter is QueueItemViewModel row)
        {
            RemoveRows([row]);
        }
    }

    private void RemoveRows(IEnumerable<QueueItemViewModel> candidates)
    {
        // While busy nothing is removed; validation is only refreshed.
        if (IsBusy)
        {
            RefreshValidation(false);
            return;
        }

        // Candidates must pass IsRemovable and still be in Rows, and duplicates collapse, so a
        // stale or repeated row is skipped.
        var removable = candidates.Where(row => IsRemovable(row) && Rows.Contains(row)).Distinct().ToArray();
        var audits = new List<ActionAudit>(removable.Length);
        // Every row needs its own audit before anything changes. If one cannot begin, the audits
        // already started are closed as rejected and the queue is left intact.
        foreach (var row in removable)
        {
            var audit = BeginActionAudit("remove", row, false);
            if (audit is null)
            {
                foreach (var started in audits)
                {
                    EndActionAudit(started, "rejected", "audit-log-unavailable");
                }
                return;
            }
            audits.Add(audit);
        }

        var removing = removable.ToHashSet();
        // The replacement current item is the first surviving row after it, else the nearest
        // surviving row before it. With rows A B C D and B current, removing B and C selects D,
        // and removing B, C and D selects A. Removing every row yields null.
        var nextCurrent = CurrentItem;
        if (CurrentItem is not null && removing.Contains(CurrentItem))
        {
            var index = Rows.IndexOf(CurrentItem);
            nextCurrent = Rows.Skip(index + 1).FirstOrDefault(row => !removing.Contains(row))
                ?? Rows.Take(index).Reverse().FirstOrDefault(row => !removing.Contains(row));
        }

        var retainedItemIds = removable
            .Where(row => row.RetainedRequest is not null)
            .Select(row => row.ItemId)
            .ToArray();
        // Retained retry items are pruned first. If pruning throws, the method returns before any
        // row is changed, the audits end as rejected and focus goes to the first candidate row.
        if (retainedItemIds.Length != 0)
        {
            try
            {
                batchAdapter.PruneItems(retainedItemIds);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
            {
                StatusMessage = "无法移除签名文件项目，保留的重试批次未能同步";
                FocusTargetAutomationId = removable[0].AutomationId;
                RefreshValidation(false);
                foreach (var audit in audits)
                {
                    EndActionAudit(audit, "rejected", "unexpected-failure");
                }
                return;
            }
        }

        // Per row: detection is cancelled and the path is remembered, so re-adding it is audited
        // as "re-add". The id is tombstoned and the admission index entry is freed so the same
        // source can be admitted again.
        foreach (var row in removable)
        {
            CancelDetection(row.ItemId);
            removedPaths.Add(row.FullPath);
            removedItemIds.Add(row.ItemId);
            TombstoneExecutionItem(row.ItemId);
            RemoveAdmissionIndex(row.Source);
            Rows.Remove(row);
        }

        // Rebuilding after removal lets a freed destination pass to the next lowest-id pending
        // row.
        RebuildDestinationReservations();
        if (!ReferenceEquals(CurrentItem, nextCurrent))
        {
            SetCurrentItem(nextCurrent);
        }
        else
        {
            var current = CurrentItem;
            // If the current item survives but was blocked with "destination-unsafe", removing
            // rows may have changed who owns its destination. Its plan is dropped and preflight
            // restarts without awaiting.
            if (current is { State: BatchItemState.Pending } && current.PreflightIssue?.DetailCode == "destination-unsafe")
            {
                current.InvalidateOutputPlan();
                _ = InvalidateCurrentPreflightAsync();
            }
        }

        UpdateAggregateProgress();
        if (Rows.Count == 0)
        {
            StatusMessage = "请添加支持的签名文件或文件夹开始";
        }
        else
        {
            UpdateSummaryAndFocus();
        }
        RefreshValidation(false);
        // Audits close as completed only after the queue, selection, progress and summary are
        // updated.
        foreach (var audit in audits)
        {
            EndActionAudit(audit, "completed", null);
        }
    }

    private async Task QueueInputsAsync(IReadOnlyCollection<string> paths, bool recurseDirectories)
    {
        var source = new IntakeSource(paths.ToArray(), recurseDirectories);
        // The gate serializes admissions so overlapping calls cannot interleave id assignment and
        // admission indexing. Disposal and audit state are checked after acquiring it because
        // either may change while waiting.
        await admissionGate.WaitAsync();
        try
        {
            if (disposeRequested != 0 || auditIncomplete)
            {
                return;
            }

            var admissionAudit = BeginAdmissionAudit();
            if (admissionAudit is null)
            {
                return;
            }

            QueuedSourceAdmissionResult admission;
            try
            {
                admission = await intakeAdapter.AdmitAsync(paths, recurseDirectories, detectionLifetimeCancellation.Token);
            }
            catch (OperationCanceledException) when (detectionLifetimeCancellation.IsCancellationRequested)
            {
                EndAdmissionAudit(admissionAudit, "rejected", "cancelled");
                return;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                EndAdmissionAudit(admissionAudit, "rejected", "unexpected-failure");
                ReportAdmissionFailure("签名文件输入无法检查", source, IntakeError.Unreadable);
                return;
            }

            var added = AddAdmittedSources(admission.Sources);
            // No failures gives "accepted", even when every source was a duplicate. Failures with
            // some rows added give "partial"; for example, three paths with one missing and two
            // added is partial. Failures with nothing added give "rejected".
            var outcome = admission.Failures.Count == 0 ? "accepted" : added.Count > 0 ? "partial" : "rejected";
            EndAdmissionAudit(admissionAudit, outcome, outcome == "rejected" ? "intake-failed" : null);
            if (admission.Failures.Count > 0)
            {
                // Only the first failure is shown to the user.
                var failure = admission.Failures[0];
                ReportAdmissionFailure(FormatAdmissionFailure(failure), source, MapAdmissionError(failure.Error));
            }
            else if (added.Count > 0)
            {
                ClearInputError();
            }

            if (added.Count > 0)
            {
                // The count covers every row in the queue, not just the rows added by this call.
                StatusMessage = $"{Rows.Count} 个签名文件项目等待格式检测";
                EnqueueDetections(added);
            }
            RefreshValidation(false);
        }
        finally
        {
            admissionGate.Release();
        }
    }

    private List<QueueItemViewModel> AddAdmittedSources(IReadOnlyList<QueuedSource> sources)
    {
        // Captured before adding, so the first new row becomes current only when nothing was
        // selected.
        var selectFirst = CurrentItem is null;
        var added = new List<QueueItemViewModel>(sources.Count);
        foreach (var source in sources)
        {
            // A source already in the admission index is skipped silently.
            if (!TryAddAdmissionIndex(source))
            {
                continue;
            }

            var itemId = nextItemId.ToString(CultureInfo.InvariantCulture);
            // The id is consumed only after a re-add audit starts. If that audit fails, the index
            // entry is released and the counter does not move.
            var audit = removedPaths.Contains(source.CanonicalPath)
                ? BeginActionAudit("re-add", itemId, false)
                : ActionAudit.Disabled;
            if (audit is null)
            {
                RemoveAdmissionIndex(source);
                continue;
            }

            nextItemId++;
            removedPaths.Remove(source.CanonicalPath);
            var row = new QueueItemViewModel(itemId, source, null);
            row.UpdateSigningMode(SelectedMode);
            RegisterExecutionItem(itemId);
            Rows.Add(row);
            added.Add(row);
            EndActionAudit(audit, "completed", null);
        }

        if (selectFirst && added.Count > 0)
        {
            SetCurrentItem(added[0]);
        }
        UpdateAggregateProgress();
        return added;
    }

    private void RebuildDestinationReservations()
    {
        // Cleared first; with no valid root nothing is reserved.
        destinationReservations.Clear();
        if (!HasValidOutputRoot())
        {
            return;
        }

        // Eligible pending rows claim destinations in numeric id order and TryAdd keeps the first
        // claimant. If rows 3 and 12 both map to OutputRoot\a\b.exe, row 3 owns it. Parsing makes
        // "10" sort after "9".
        foreach (var row in Rows
            .Where(row => row.State == BatchItemState.Pending
                && row.DetectionState == QueueItemDetectionState.Supported
                && row.SourceIntegrityState == QueueItemSourceIntegrityState.Current)
            .OrderBy(row => long.Parse(row.ItemId, NumberStyles.None, CultureInfo.InvariantCulture)))
        {
            var destination = NormalizeDestination(Path.Combine(OutputRoot, row.Source.RelativePath));
            destinationReservations.TryAdd(destination, row.ItemId);
        }
    }

    private bool OwnsDestinationReservation(QueueItemViewModel row, string destinationPath)
    {
        // The map is rebuilt on every call, so ownership reflects the current rows and root rather
        // than a cached state.
        RebuildDestinationReservations();
        var destination = NormalizeDestination(destinationPath);
        return destinationReservations.TryGetValue(destination, out var owner)
            && string.Equals(owner, row.ItemId, StringComparison.Ordinal);
    }

    private static string NormalizeDestination(string path)
    {
        return Path.GetFullPath(path);
    }

    private void ReportAdmissionFailure(string message, IntakeSource source, IntakeError error)
    {
        // Without a current item the general input-error path is used. Otherwise the error source,
        // kind, message and status are set directly.
        if (CurrentItem is null)
        {
            SetInputError(message, source, error);
            return;
        }

        inputErrorSource = source;
        inputErrorKind = error;
        InputError = message;
        StatusMessage = message;
        RefreshValidation(false);
    }

    private static string FormatAdmissionFailure(QueuedSourceAdmissionFailure failure)
    {
        return FormatIntakeError(new IntakeValidationException(
            MapAdmissionError(failure.Error),
            "签名文件输入无法检查",
            failure.Path));
    }

    /// <summary>
    /// Unknown values throw instead of mapping to a default error.
    /// </summary>
    private static IntakeError MapAdmissionError(QueuedSourceAdmissionError error)
    {
        return error switch
        {
            QueuedSourceAdmissionError.InputNotFound => IntakeError.InputNotFound,
            QueuedSourceAdmissionError.InaccessibleInput => IntakeError.InaccessibleInput,
            QueuedSourceAdmissionError.InvalidInput => IntakeError.InvalidInput,
            QueuedSourceAdmissionError.Unreadable => IntakeError.Unreadable,
            QueuedSourceAdmissionError.ReparsePoint => IntakeError.ReparsePoint,
            _ => throw new ArgumentOutOfRangeException(nameof(error), error, "未知入队错误")
        };
    }

    private static bool IsSameIntakeSource(IntakeSource left, IntakeSource right)
    {
        if (left.RecurseDirectories != right.RecurseDirectories)
        {
            return false;
        }

        // Equal when the recursion flags match and the path sets match ignoring case, order and
        // duplicates. For example, ["A.exe","b.exe"] equals ["B.EXE","a.exe","a.exe"].
        var paths = new HashSet<string>(left.Paths, StringComparer.OrdinalIgnoreCase);
        return paths.SetEquals(right.Paths);
    }

    internal Task InvalidateCurrentPreflightAsync()
    {
        var current = CurrentItem;
        // The running preflight is always cancelled as superseded, even when no new one is started
        // below.
        CancelActivePreflight(PreflightCancellationKind.Superseded);
        InvalidatePlansForMutableGenerationChange();
        if (current is null
            || current.State != BatchItemState.Pending
            || current.DetectionState != QueueItemDetectionState.Supported
            || current.SourceIntegrityState != QueueItemSourceIntegrityState.Current
            || current.DetectedSource is null
            || !HasValidOutputRoot())
        {
            return Task.CompletedTask;
        }

        var planningAudit = BeginPlanningAudit(current.ItemId);
        if (planningAudit is null)
        {
            // When the planning audit cannot start, the item is blocked with
            // "audit-log-unavailable" and its recovery points at the log folder button.
            current.SetPreflightBlocked(Issue(
                QueueItemPreflightIssueCode.AuditLogUnavailable,
                "audit-log-unavailable",
                "无法写入签名诊断日志",
                "OpenLogDirectoryButton",
                PreflightRecoveryAction.DiagnosticsAccess));
            RefreshValidation(true);
            return Task.CompletedTask;
        }

        // Linked to the startup probe token, so cancelling that token also cancels this preflight.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(startupProbeCancellation.Token);
        // The generations are read once and captured together with a fresh nonce, so a finished
        // preflight can be compared against the state it started from.
        var configGeneration = Volatile.Read(ref preflightConfigGeneration);
        var readinessGeneration = Volatile.Read(ref preflightReadinessGeneration);
        var currentOutputGeneration = Volatile.Read(ref outputGeneration);
        current.SetPreflightChecking(configGeneration, currentOutputGeneration);
        var preflight = new ActivePreflight(
            new SelectedFilePreflightCapture(
                current.ItemId,
                current.RowGeneration,
                configGeneration,
                currentOutputGeneration,
                readinessGeneration,
                current.ValidationGeneration,
                Guid.NewGuid().ToString("N")),
            cancellation,
            planningAudit);
        // The active preflight is published and its task started under the same lock that
        // CancelActivePreflight takes.
        lock (preflightSync)
        {
            activePreflight = preflight;
            preflight.Task = RunSelectedFilePreflightAsync(current, preflight);
        }
        RefreshValidation(false);
        return preflight.Task;
    }

    private void InvalidatePlansForMutableGenerationChange()
    {
        var configGeneration = Volatile.Read(ref preflightConfigGeneration);
        var readinessGeneration = Volatile.Read(ref preflightReadinessGeneration);
        // Rows are invalidated only when the config or readiness generation moved since the last
        // observation.
        if (configGeneration == observedPreflightConfigGeneration && readinessGeneration == observedPreflightReadinessGeneration)
        {
            return;
        }

        observedPreflightConfigGeneration = configGeneration;
        observedPreflightReadinessGeneration = readinessGeneration;
        foreach (var row in Rows.Where(candidate => candidate.State == BatchItemState.Pending
            && candidate.PreflightState is QueueItemPreflightState.Checking or QueueItemPreflightState.Ready or QueueItemPreflightState.Blocked))
        {
            row.InvalidateOutputPlan();
        }
    }

    private void CancelActivePreflight(PreflightCancellationKind kind)
    {
        lock (preflightSync)
        {
            var preflight = activePreflight;
            if (preflight is null)
            {
                return;
            }

            // The kind is recorded before the token is cancelled, so it is already set when
            // cancellation is observed.
            preflight.CancellationKind = kind;
            preflight.Cancellation.Cancel();
        }
    }
}
