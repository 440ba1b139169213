/*
 * Keeps the signing queue, the selected item and background file-type detection in step, pairing
 * each user action, admission, detection, planning run and selection change with audit events. The
 * Begin helpers return a Disabled token when nothing should be written, null when the caller must
 * stop because the start event could not be written, or an enabled token that the matching End
 * call closes with an outcome. A failed audit write sets a latch that blocks further gated work
 * until CheckAuditHealth sees the sink healthy again and re-queues the detections skipped in the
 * meantime. Detection is drained by at most one consumer task from a linked list under
 * detectionSync, with the selected row moved to the front. Each detection run stamps a generation
 * on its row, so results for rows that were removed, left the pending state or started a newer run
 * are dropped.
 */
using System.Collections.ObjectModel;
using System.IO;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.App.Services;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.ViewModels;

/// <summary>
/// 批量签名工作台状态机。输入边界、忙碌控件契约与状态转换都在此集中执行，
/// 界面只消费该对象而不实现独立安全判断。
/// </summary>
public sealed partial class SigningWorkbenchViewModel : ObservableObject, IAsyncDisposable
{
    // 审计写入失败是任务关键故障：它会关闭全部文件/签名放行出口，
    // 包括输入、设置、添加或替换操作，直到审计恢复。
    private bool auditIncomplete;
    /// <summary>
    /// Counts the suppression scopes that are open; any value above zero makes BeginActionAudit
    /// return Disabled and makes the cancel audit write nothing.
    /// </summary>
    private int auditSuppression;

    /// <summary>
    /// Non-null only while the latch is set. CheckAuditHealth and SetAuditUnavailable raise the
    /// change notification for it by hand because it has no backing field.
    /// </summary>
    public string AuditBlockerReasonCode =>
        auditIncomplete ? "audit-log-unavailable" : null;

    /// <summary>
    /// A missing sink counts as unhealthy, because the null-conditional call yields null and null
    /// is not true. So with no sink this latches the outage and returns false.
    /// </summary>
    public bool CheckAuditHealth()
    {
        if (queueAuditSink?.CheckHealth() != true)
        {
            SetAuditUnavailable();
            return false;
        }
        // The latch is cleared before detections are resumed, because BeginDetectionAudit returns
        // null for as long as it is set and resumed rows would be skipped again.
        auditIncomplete = false;
        ResumePendingDetectionsAfterAuditRecovery();
        var item = CurrentItem;
        // Only a pending current item whose preflight issue is the audit-outage code goes back to
        // unchecked; other preflight issues survive recovery.
        if (item is not null && item.State == BatchItemState.Pending
            && item.PreflightIssue?.DetailCode == "audit-log-unavailable")
            item.SetPreflightUnchecked();
        // The status is replaced only if it still shows the outage text, so a message set after
        // the outage is kept. An empty queue gets the initial add-files prompt again.
        if (StatusMessage == "审计日志不可用，除取消外的操作已暂停")
            StatusMessage = Rows.Count == 0 ? "请添加支持的签名文件或文件夹开始" : "审计日志已恢复";
        OnPropertyChanged(nameof(AuditBlockerReasonCode));
        RefreshValidation();
        return true;
    }

    /// <summary>
    /// A missing sink also counts as suppressed. This is why later code may use the null-forgiving
    /// sink after checking this property.
    /// </summary>
    private bool IsAuditSuppressed => auditSuppression > 0 || queueAuditSink is null;

    /// <summary>
    /// Raises the counter by one before handing out the AuditSuppression bound to this instance.
    /// </summary>
    private AuditSuppression SuppressActionAudit()
    {
        auditSuppression++;
        return new AuditSuppression(this);
    }

    /// <summary>
    /// A null item gives a null id, which the other overload turns into a Disabled token, so there
    /// is nothing to audit.
    /// </summary>
    private ActionAudit? BeginActionAudit(
        string action,
        QueueItemViewModel? item,
        bool allowWhileIncomplete = false) => BeginActionAudit(action, item?.ItemId, allowWhileIncomplete);

    /// <summary>
    /// Callers treat null as "do not perform the action". Disabled means "go ahead without
    /// recording", and an enabled token must later be passed to EndActionAudit.
    /// </summary>
    private ActionAudit? BeginActionAudit(string action, string? itemId, bool allowWhileIncomplete = false)
    {
        if (IsAuditSuppressed) return ActionAudit.Disabled;
        if (itemId is null) return ActionAudit.Disabled;
        // While latched, a fresh health probe runs before refusing, so one action after recovery
        // can clear the latch itself. Callers that pass allowWhileIncomplete skip the probe and
        // the refusal.
        if (auditIncomplete && !allowWhileIncomplete && !CheckAuditHealth()) return null;
        // One id, formatted as 32 hex digits without hyphens, ties the started event to its
        // closing rejected or completed event.
        var id = Guid.NewGuid().ToString("N");
        if (!queueAuditSink!.WriteQueueEvent(
            "user-action-started", itemId, id, "user-action", null, action, null, null))
        {
            SetAuditUnavailable();
            return null;
        }
        return new ActionAudit(itemId, id, action, true);
    }

    /// <summary>
    /// Disabled tokens write nothing. An outcome of exactly "rejected" produces a rejected event;
    /// any other outcome string, such as "completed", produces a completed event. A failed write
    /// latches the outage, but the action has already taken effect.
    /// </summary>
    private void EndActionAudit(ActionAudit audit, string outcome = "completed", string? reason = null)
    {
        if (!audit.Enabled) return;
        var eventName = outcome == "rejected" ? "user-action-rejected" : "user-action-completed";
        if (queueAuditSink?.WriteQueueEvent(
            eventName, audit.ItemId, audit.ActionId, "user-action",
            null, audit.Action, outcome, reason) != true)
            SetAuditUnavailable();
    }

    /// <summary>
    /// Cancel is recorded only after it has run, and neither the latch nor a health probe is
    /// checked, so cancelling stays possible and audited during an outage.
    /// </summary>
    private void WriteCancelAuditAfterExecution(
        QueueItemViewModel item,
        string outcome,
        string? reason = null)
    {
        if (IsAuditSuppressed || item is null) return;
        var id = Guid.NewGuid().ToString("N");
        // Both events are attempted even if the first write fails, and either failure latches the
        // outage.
        var started = queueAuditSink!.WriteQueueEvent(
            "user-action-started", item.ItemId, id, "user-action",
            null, "cancel", null, null);
        var eventName = outcome == "rejected" ? "user-action-rejected" : "user-action-completed";
        var reported = queueAuditSink.WriteQueueEvent(
            eventName, item.ItemId, id, "user-action", null, "cancel", outcome, reason);
        if (!started || !reported) SetAuditUnavailable();
    }

    /// <summary>
    /// Only a missing sink disables admission auditing; unlike action audits it ignores the
    /// suppression counter and the latch.
    /// </summary>
    private AdmissionAudit? BeginAdmissionAudit()
    {
        if (queueAuditSink is null) return AdmissionAudit.Disabled;
        var id = Guid.NewGuid().ToString("N");
        if (!queueAuditSink.WriteAdmissionEvent("admission-started", id, null, null))
        {
            SetAuditUnavailable();
            return null;
        }
        return new AdmissionAudit(id, true);
    }

    private void EndAdmissionAudit(AdmissionAudit audit, string outcome, string reason)
    {
        if (!audit.Enabled) return;
        if (queueAuditSink?.WriteAdmissionEvent(
            "admission-completed", audit.OperationId, outcome, reason) != true) SetAuditUnavailable();
    }

    /// <summary>
    /// While latched this refuses without probing the sink. DetectRowAsync then returns before
    /// touching the row, which stays pending until ResumePendingDetectionsAfterAuditRecovery
    /// re-queues it.
    /// </summary>
    private DetectionAudit? BeginDetectionAudit(string itemId)
    {
        if (queueAuditSink is null) return DetectionAudit.Disabled;
        if (auditIncomplete) return null;
        var id = Guid.NewGuid().ToString("N");
        if (!queueAuditSink.WriteQueueEvent("detection-started", itemId, id, "detection", null, null, null, null))
        {
            SetAuditUnavailable();
            return null;
        }
        return new DetectionAudit(itemId, id, true);
    }

    private PlanningAudit? BeginPlanningAudit(string itemId)
    {
        if (queueAuditSink is null) return PlanningAudit.Disabled;
        // plan is the sole owner of its started/completed pair. Rejecting
        // before this point deliberately leaves no stale planning marker.
        if (auditIncomplete) return null;
        var id = Guid.NewGuid().ToString("N");
        if (!queueAuditSink.WriteQueueEvent("planning-started", itemId, id, "planning", null, null, null, null))
        {
            SetAuditUnavailable();
            return null;
        }
        return new PlanningAudit(itemId, id, true);
    }

    /// <summary>
    /// Disabled tokens skip the write; otherwise a failed planning-completed write latches the
    /// outage.
    /// </summary>
    private void EndPlanningAudit(PlanningAudit audit, string outcome, string reason)
    {
        if (audit.Enabled && queueAuditSink?.WriteQueueEvent(
            "planning-completed", audit.ItemId, audit.OperationId, "planning", null, null, outcome, reason) != true)
            SetAuditUnavailable();
    }

    /// <summary>写入选择变化的审计事件；写入失败时进入审计不可用状态。</summary>
    private void WriteSelectionEvent(string eventName, QueueItemViewModel item)
    {
        // Each selection event gets its own fresh id and has no closing event. It is not gated by
        // the latch, so a failed write simply latches again.
        if (queueAuditSink is null) return;
        if (!queueAuditSink.WriteQueueEvent(eventName, item.ItemId, Guid.NewGuid().ToString("N"), "selection", null, null, null, null))
            SetAuditUnavailable();
    }

    /// <summary>
    /// Disabled tokens skip the write, as with the other End helpers.
    /// </summary>
    private void EndDetectionAudit(DetectionAudit audit, string outcome, string reason)
    {
        if (audit.Enabled && queueAuditSink?.WriteQueueEvent(
            "detection-completed", audit.ItemId, audit.OperationId, "detection", null, null, outcome, reason) != true)
            SetAuditUnavailable();
    }

    // ------- 安全故障：审计失败（禁用文件输入、签名，保留取消）-------
    private void SetAuditUnavailable()
    {
        // Focus moves to the log-directory button; OpenLogDirectoryCommand has no can-execute
        // predicate, so that button stays usable during the outage.
        auditIncomplete = true;
        StatusMessage = "审计日志不可用，除取消外的操作已暂停";
        FocusTargetAutomationId = "OpenLogDirectoryButton";
        OnPropertyChanged(nameof(AuditBlockerReasonCode));
        RefreshValidation();
    }

    private readonly IReadinessAdapter readinessAdapter;
    private readonly IIntakeAdapter intakeAdapter;
    private readonly IBatchAdapter batchAdapter;
    private readonly IOperatorShell operatorShell;
    private readonly IWorkerHealthService workerHealthService;
    private readonly IWorkerRepairService workerRepairService;
    private readonly Func<CancellationToken, ValueTask<bool>> workerRepairConfirmation;
    private readonly ISdkSignToolReadinessState? sdkSignToolReadinessState;
    /// <summary>
    /// Single-permit gate that allows one worker operation at a time.
    /// </summary>
    private readonly SemaphoreSlim workerOperationGate = new(1, 1);
    private readonly CancellationTokenSource startupProbeCancellation = new();
    private readonly CurrentItemExecutionCapability currentItemExecutionCapability;
    private readonly SynchronizationContext? synchronizationContext;
    private readonly object startupTaskSync = new();
    private readonly object workerObservationSync = new();
    private QueueItemViewModel? currentItem;
    private ReadinessSnapshot readiness;
    private CertificateOptionViewModel? primaryCertificate;
    private CertificateOptionViewModel? secondaryCertificate;
    private SigningMode selectedMode;
    private string outputRoot = string.Empty;
    private string inputError = string.Empty;
    private IntakeSource inputErrorSource;
    private IntakeError? inputErrorKind;
    private string outputError = string.Empty;
    private string settingsValidationError = string.Empty;
    private string signDisabledReason = string.Empty;
    private string focusTargetAutomationId = string.Empty;
    private string statusMessage = "请添加支持的签名文件或文件夹开始";
    private string readinessAnnouncement = string.Empty;
    private int aggregateProgressPercent;
    private bool isBusy;
    private CancellationTokenSource? activeOperation;
    private Task? startupTask;
    private int disposeRequested;
    private string lastDiagnosticsPath = string.Empty;
    /// <summary>
    /// Case-insensitive, matching the ordinal-ignore-case comparison used for admitted paths.
    /// </summary>
    private readonly HashSet<string> removedPaths = new(StringComparer.OrdinalIgnoreCase);
    private long nextWorkerObservationId;
    private long latestWorkerObservationId;
    private long activeBatchObservationId;
    private WorkerHealthState workerHealthState;
    private WorkerLaunchDiagnostic? workerDiagnostic;
    private WorkerRepairResult? lastWorkerRepairResult;
    private WorkerRepairOutcome? lastWorkerRepairOutcome;
    private SigningRuntimeEvent? lastSigningDiagnosticEvent;
    private Task? detectionConsumer;
    private DetectionWork? activeDetection;
    private SdkSignToolDiscoveryResult sdkSignToolDiscovery = SdkSignToolDiscoveryResult.Unavailable();
    private Uri timestampUri = new("http://time.certum.pl");
    private int diagnosticRetentionDays = 30;
    private int nextItemId = 1;
    private long outputGeneration;
    private long outputPlanRevision;
    private string? committedOutputRoot;
    private readonly IQueueAuditSink? queueAuditSink;

    /// <summary>
    /// Single permit. StopDetectionConsumerAsync takes it and releases it at once to wait until any
    /// admission holding it has finished.
    /// </summary>
    private readonly SemaphoreSlim admissionGate = new(1, 1);
    private readonly CancellationTokenSource detectionLifetimeCancellation = new();
    private readonly object detectionSync = new();
    private WorkerSdkFallback sdkSignToolFallback = WorkerSdkFallback.Disabled;
    /// <summary>
    /// Queued detections in run order. A work item has a non-null Node only while it sits in this
    /// list, and both fields are guarded by detectionSync.
    /// </summary>
    private readonly LinkedList<DetectionWork> pendingDetections = new();
    /// <summary>
    /// Holds queued and running work keyed by ItemId. EnqueueDetections uses Add, so a second entry
    /// for the same item throws.
    /// </summary>
    private readonly Dictionary<string, DetectionWork> detectionWorkByItem = new(StringComparer.Ordinal);
    /// <summary>
    /// Admission is indexed both by canonical path and by file identity, so the same file reached
    /// through a different path spelling is still found through its identity.
    /// </summary>
    private readonly HashSet<string> admittedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<StableFileIdentity> admittedIdentities = new();
    private readonly HashSet<string> removedItemIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> destinationReservations = new(StringComparer.OrdinalIgnoreCase);
    private readonly object preflightSync = new();
    private ActivePreflight? activePreflight;
    private long preflightConfigGeneration;
    private long preflightReadinessGeneration;
    private long observedPreflightConfigGeneration;
    private long observedPreflightReadinessGeneration;
    private bool environmentCheckAttempted;
    private bool readinessRefreshing;
    private readonly ExecutionAttemptContextFactory executionAttemptFactory = new();
    private readonly ExecutionAttemptRegistry executionAttemptRegistry = new();
    private readonly object executionAttemptSync = new();
    private CancellationTokenSource? queueCancellation;
    private TaskCompletionSource? queueCompletion;
    private string? activeBatchItemId;
    private ExecutionAttemptContext? activeExecutionAttempt;

    /// <summary>
    /// Every dependency except the SDK readiness state and the audit sink is required and throws
    /// ArgumentNullException when null.
    /// </summary>
    public SigningWorkbenchViewModel(
        IReadinessAdapter readinessAdapter,
        IIntakeAdapter intakeAdapter,
        IBatchAdapter batchAdapter,
        IOperatorShell operatorShell,
        IWorkerHealthService workerHealthService,
        IWorkerRepairService workerRepairService,
        Func<CancellationToken, ValueTask<bool>> workerRepairConfirmation,
        ISdkSignToolReadinessState? sdkSignToolReadinessState = null,
        IQueueAuditSink? queueAuditSink = null)
    {
        this.readinessAdapter = readinessAdapter ?? throw new ArgumentNullException(nameof(readinessAdapter));
        this.intakeAdapter = intakeAdapter ?? throw new ArgumentNullException(nameof(intakeAdapter));
        this.batchAdapter = batchAdapter ?? throw new ArgumentNullException(nameof(batchAdapter));
        this.operatorShell = operatorShell ?? throw new ArgumentNullException(nameof(operatorShell));
        this.workerHealthService = workerHealthService ?? throw new ArgumentNullException(nameof(workerHealthService));
        this.workerRepairService = workerRepairService ?? throw new ArgumentNullException(nameof(workerRepairService));
        this.workerRepairConfirmation = workerRepairConfirmation ?? throw new ArgumentNullException(nameof(workerRepairConfirmation));
        this.sdkSignToolReadinessState = sdkSignToolReadinessState;
        this.queueAuditSink = queueAuditSink;
        // Captured once from the constructing thread; it is null if that thread has no
        // synchronization context.
        synchronizationContext = SynchronizationContext.Current;
        // The add commands are disabled while busy; their audit gating happens inside the queueing
        // methods, not in the predicate.
        AddFilesCommand = new AsyncCommand(async parameter => await QueueFilesAsync(ToPaths(parameter)), _ => !IsBusy);
        AddFolderCommand = new AsyncCommand(async parameter => await QueueFolderAsync(ToSinglePath(parameter)), _ => !IsBusy);
        RemoveCommand = new RelayCommand(_ => RemoveSelected(), _ => CanRemoveSelected());
        RemoveQueueItemCommand = new RelayCommand(RemoveQueueItem, CanRemoveQueueItem);
        RefreshCommand = new AsyncCommand(async _ => await RefreshReadinessAsync(), _ => CanRefreshWorker);
        RefreshWorkerCommand = new AsyncCommand(async _ => await RefreshWorkerHealthAsync(), _ => CanRefreshWorker);
        RefreshSdkSignToolCommand = new AsyncCommand(
            async _ => await RefreshSdkSignToolReadinessActionAsync(CancellationToken.None),
            _ => disposeRequested == 0 && !auditIncomplete && !IsBusy);
        RepairWorkerCommand = new AsyncCommand(async _ => await RepairWorkerAsync(), _ => CanRepairWorker);
        RetryCommand = new AsyncCommand(async _ => await RetryCurrentAsync(), _ => CanRetry());
        OpenOutputCommand = new RelayCommand(
            _ => OpenOutput(),
            _ => !IsBusy && HasValidOutputRoot());
        // Deliberately no predicate: the log directory can be opened at any time, including during
        // an audit outage or while busy.
        OpenLogDirectoryCommand = new RelayCommand(_ => OpenLogDirectory());
        OpenInstallationDirectoryCommand = new RelayCommand(_ => OpenInstallationDirectory(), _ => IsWorkerRecoveryVisible);
        ExportDiagnosticsCommand = new AsyncCommand(async _ => await ExportDiagnosticsAsync());
        SignCommand = new AsyncCommand(async _ => await SignQueueAsync(), _ => CanSignQueue);
        // Cancel is enabled only while busy, and nothing in its predicate looks at the audit
        // latch.
        CancelCommand = new AsyncCommand(async _ => await CancelAsync(), _ => IsBusy);
        SettingsCommand = new RelayCommand(
            _ => SettingsRequested?.Invoke(this, EventArgs.Empty),
            _ => !IsBusy);
        batchAdapter.ProgressChanged += OnBatchProgressChanged;
        // Runs before the handler at the next step is attached, so notifications raised by this
        // first refresh do not reach OnPreflightDependencyPropertyChanged.
        RefreshValidation();
        PropertyChanged += OnPreflightDependencyPropertyChanged;
    }

    public event EventHandler? SettingsRequested;

    public ObservableCollection<CertificateOptionViewModel> Certificates { get; } = new();
    public ObservableCollection<QueueItemViewModel> Rows { get; } = new();

    internal CurrentItemExecutionCapability CurrentItemExecutionCapability => currentItemExecutionCapability;

    public QueueItemViewModel? CurrentItem
    {
        get => currentItem;
        private set => SetProperty(ref currentItem, value);
    }

    /// <summary>
    /// 正式转入一个队列项。null 表示无选择。签名运行中只允许无变化的选择；
    /// 任何真实变化都是受审计的互斥拒绝，绝不改变批次、worker 或队列。
    /// </summary>
    public Task SetCurrentItemAsync(string? itemId)
    {
        // Ids are matched ordinally. An id that names no row is ignored with no audit and no
        // change.
        var next = itemId is null ? null : Rows.FirstOrDefault(row => string.Equals(row.ItemId, itemId, StringComparison.Ordinal));
        if (itemId is not null && next is null) return Task.CompletedTask;
        // Re-selecting the current item, or deselecting when nothing is selected, only moves its
        // pending detection to the front.
        if (ReferenceEquals(CurrentItem, next))
        {
            PrioritizeDetection(next);
            return Task.CompletedTask;
        }
        // Here next and CurrentItem differ, so at least one is non-null. A rejected deselection is
        // charged to the current item and a rejected selection to the requested one. If the audit
        // cannot begin, the rejection goes unrecorded, but nothing changes either way.
        if (IsBusy)
        {
            var rejectedItem = next ?? CurrentItem;
            var rejectedAction = next is null ? "current-deselection" : "current-selection";
            var rejectedAudit = BeginActionAudit(rejectedAction, rejectedItem);
            if (rejectedAudit is not null)
                EndActionAudit(rejectedAudit, "rejected", "busy");
            return Task.CompletedTask;
        }
        var previous = CurrentItem;
        // Deselection is begun first; if it is refused, nothing has been written and the selection
        // is left as it was.
        var deselect = previous is null ? ActionAudit.Disabled : BeginActionAudit("current-deselection", previous);
        if (deselect is null) return Task.CompletedTask;
        // If the selection audit cannot begin, the deselection that was already started is closed
        // as rejected, so no started event is left open.
        var selected = next is null ? ActionAudit.Disabled : BeginActionAudit("current-selection", next);
        if (selected is null)
        {
            EndActionAudit(deselect, "rejected", "audit-log-unavailable");
            return Task.CompletedTask;
        }
        // The change happens between the two begins and the two ends, so both start events come
        // before it and both completions after it.
        SetCurrentItem(next);
        EndActionAudit(deselect, "completed");
        EndActionAudit(selected, "completed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called only after the change has passed the audit gate. It writes a deselected event for the
    /// old item, then a selected event for the new one, in addition to the action audit pair.
    /// </summary>
    private void SetCurrentItem(QueueItemViewModel? item)
    {
        if (ReferenceEquals(CurrentItem, item)) return;
        var previous = CurrentItem;
        CurrentItem = item;
        if (previous is not null) WriteSelectionEvent("item-deselected", previous);
        if (item is not null) WriteSelectionEvent("item-selected", item);
        PrioritizeDetection(item);
        RefreshValidation();
    }

    public IAsyncCommand AddFilesCommand { get; }
    public IAsyncCommand AddFolderCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand RemoveQueueItemCommand { get; }
    public IAsyncCommand RefreshCommand { get; }
    public IAsyncCommand RefreshWorkerCommand { get; }
    public IAsyncCommand RefreshSdkSignToolCommand { get; }
    public IAsyncCommand RepairWorkerCommand { get; }
    public IAsyncCommand RetryCommand { get; }
    public RelayCommand OpenOutputCommand { get; }
    public RelayCommand OpenLogDirectoryCommand { get; }
    public RelayCommand OpenInstallationDirectoryCommand { get; }
    public IAsyncCommand ExportDiagnosticsCommand { get; }
    public IAsyncCommand SignCommand { get; }
    public IAsyncCommand CancelCommand { get; }
    public RelayCommand SettingsCommand { get; }

    /// <summary>
    /// Either index matching rejects the source. Both sets are added to only when neither matches,
    /// which keeps them in step for RemoveAdmissionIndex.
    /// </summary>
    private bool TryAddAdmissionIndex(QueuedSource source)
    {
        if (admittedPaths.Contains(source.CanonicalPath) || admittedIdentities.Contains(source.Identity))
            return false;
        admittedPaths.Add(source.CanonicalPath);
        admittedIdentities.Add(source.Identity);
        return true;
    }
    private void RemoveAdmissionIndex(QueuedSource source)
    {
        admittedPaths.Remove(source.CanonicalPath);
        admittedIdentities.Remove(source.Identity);
    }

    /// <summary>
    /// Each work gets its own token source linked to the lifetime token, so cancelling the lifetime
    /// reaches every queued or running detection.
    /// </summary>
    private void EnqueueDetections(IReadOnlyCollection<QueueItemViewModel> rows)
    {
        lock (detectionSync)
        {
            foreach (var row in rows)
            {
                var work = new DetectionWork(row, CancellationTokenSource.CreateLinkedTokenSource(detectionLifetimeCancellation.Token));
                work.Node = pendingDetections.AddLast(work);
                detectionWorkByItem.Add(row.ItemId, work);
            }
            // Starts a consumer only when none is running. The consumer clears this field under
            // the same lock when the list drains, so work added later starts a fresh one.
            detectionConsumer ??= ConsumeDetectionsAsync();
        }
    }

    /// <summary>
    /// Picks pending rows that have no queued or running work, which are the rows DetectRowAsync
    /// skipped while the latch was set. The snapshot is taken under the lock and enqueued after it
    /// is released.
    /// </summary>
    private void ResumePendingDetectionsAfterAuditRecovery()
    {
        QueueItemViewModel[] pending;
        lock (detectionSync)
        {
            pending = Rows
                .Where(row => row.DetectionState == QueueItemDetectionState.Pending
                    && !detectionWorkByItem.ContainsKey(row.ItemId))
                .ToArray();
        }
        if (pending.Length != 0) EnqueueDetections(pending);
    }

    /// <summary>
    /// Only queued work (non-null Node) moves to the head; running or unknown work is left alone.
    /// The consumer always takes the head next.
    /// </summary>
    private void PrioritizeDetection(QueueItemViewModel? row)
    {
        if (row is null) return;
        lock (detectionSync)
        {
            if (!detectionWorkByItem.TryGetValue(row.ItemId, out var work) || work.Node is null) return;
            pendingDetections.Remove(work.Node);
            work.Node = pendingDetections.AddFirst(work);
        }
    }

    /// <summary>
    /// Queued work is removed, unmapped, cancelled and disposed here, because the consumer will
    /// never reach it.
    /// </summary>
    private void CancelDetection(string itemId)
    {
        lock (detectionSync)
        {
            if (!detectionWorkByItem.TryGetValue(itemId, out var work)) return;
            if (work.Node is not null)
            {
                pendingDetections.Remove(work.Node);
                work.Node = null;
                detectionWorkByItem.Remove(itemId);
                work.Cancellation.Cancel();
                work.Cancellation.Dispose();
                return;
            }
            // Running work is only cancelled here; the consumer removes its map entry and disposes
            // its token source once DetectRowAsync returns.
            work.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Cancelling the lifetime token first trips every linked token. The explicit loop then cancels
    /// mapped work as well, and the consumer is awaited outside the lock.
    /// </summary>
    private async Task StopDetectionConsumerAsync()
    {
        detectionLifetimeCancellation.Cancel();
        Task? consumer;
        lock (detectionSync)
        {
            foreach (var work in detectionWorkByItem.Values)
                work.Cancellation.Cancel();
            consumer = detectionConsumer;
        }
        if (consumer is not null) await consumer;

        await admissionGate.WaitAsync();
        admissionGate.Release();
    }

    /// <summary>
    /// Yielding first lets EnqueueDetections assign detectionConsumer and release the lock. Without
    /// it the consumer would start synchronously on the same thread, re-enter the lock, and could
    /// drain and null the field before the assignment stored its task, leaving a stale task that
    /// blocks any new consumer.
    /// </summary>
    private async Task ConsumeDetectionsAsync()
    {
        await Task.Yield();
        while (true)
        {
            DetectionWork work;
            lock (detectionSync)
            {
                // The empty check and the clearing of detectionConsumer share the lock with
                // EnqueueDetections, so no work can slip in between them unnoticed.
                var node = pendingDetections.First;
                if (node is null)
                {
                    detectionConsumer = null;
                    break;
                }
                work = node.Value;
                pendingDetections.RemoveFirst();
                work.Node = null;
                activeDetection = work;
            }

            await DetectRowAsync(work);
            lock (detectionSync)
            {
                if (ReferenceEquals(activeDetection, work)) activeDetection = null;
                // The entry is removed only if it still refers to this work, so a newer entry for
                // the same item stays in place.
                if (detectionWorkByItem.TryGetValue(work.Row.ItemId, out var current)
                    && ReferenceEquals(current, work))
                    detectionWorkByItem.Remove(work.Row.ItemId);
            }
            // Cancellation of running work never disposes it, so this is where each dequeued token
            // source is released.
            work.Cancellation.Dispose();
        }
    }

    private async Task DetectRowAsync(DetectionWork work)
    {
        var row = work.Row;
        // Returning before BeginDetection leaves the row's detection state untouched.
        if (!IsLiveDetectionRow(row)) return;
        var audit = BeginDetectionAudit(row.ItemId);
        if (audit is null) return;
        var generation = row.BeginDetection();
        try
        {
            var result = await intakeAdapter.DetectAsync(row.Source, work.Cancellation.Token);
            // Checked even after a normal return, so an adapter that ignores cancellation still
            // ends as cancelled and its result is dropped.
            if (work.Cancellation.IsCancellationRequested)
            {
                ApplyCancelled(row, generation);
                EndDetectionAudit(audit, "cancelled", "cancelled");
                return;
            }
            ApplyDetectionResult(row, generation, result);
            var (outcome, reason) = DetectionTerminal(result);
            EndDetectionAudit(audit, outcome, reason);
        }
        catch (OperationCanceledException) when (work.Cancellation.IsCancellationRequested)
        {
            ApplyCancelled(row, generation);
            EndDetectionAudit(audit, "cancelled", "cancelled");
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ApplyFaulted(row, generation);
            EndDetectionAudit(audit, "faulted", "unexpected-failure");
        }
        finally
        {
            RefreshValidation();
        }
    }

    private void ApplyDetectionResult(
        QueueItemViewModel row, long generation, QueuedSourceDetectionResult result)
    {
        // Stale runs are dropped before anything is applied. For example, a result stamped with
        // generation 3 is ignored once the row's generation is 4.
        if (!IsCurrentDetectionGeneration(row, generation)) return;
        switch (result.Status)
        {
            case QueuedSourceDetectionStatus.Supported:
                // A success that carries no detected source is treated as faulted rather than
                // completed.
                if (result.DetectedSource is null)
                {
                    row.FaultDetection(generation);
                    break;
                }
                row.CompleteDetection(result.DetectedSource, generation);
                break;
            case QueuedSourceDetectionStatus.Blocked:
                row.BlockDetection(generation);
                break;
            case QueuedSourceDetectionStatus.Unavailable:
            case QueuedSourceDetectionStatus.Changed:
                row.FaultDetection(generation);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(result), result.Status, "未知检测状态");
        }
    }

    private void ApplyCancelled(QueueItemViewModel row, long generation)
    {
        if (IsCurrentDetectionGeneration(row, generation)) row.CancelDetection(generation);
    }

    private void ApplyFaulted(QueueItemViewModel row, long generation)
    {
        if (IsCurrentDetectionGeneration(row, generation)) row.FaultDetection(generation);
    }

    /// <summary>
    /// True only for the run that is still in progress on a live row, so a cancelled, faulted or
    /// superseded run cannot overwrite newer state.
    /// </summary>
    private bool IsCurrentDetectionGeneration(QueueItemViewModel row, long generation) =>
        IsLiveDetectionRow(row)
        && row.DetectionState == QueueItemDetectionState.Running
        && row.DetectionGeneration == generation;

    /// <summary>
    /// A row counts as live only while no disposal was requested, it is still pending, its id is
    /// not tombstoned as removed, and it is still in Rows.
    /// </summary>
    private bool IsLiveDetectionRow(QueueItemViewModel row) =>
        disposeRequested == 0
        && row.State == BatchItemState.Pending
        && !IsRemovedItemTombstoned(row.ItemId)
        && Rows.Contains(row);
}
