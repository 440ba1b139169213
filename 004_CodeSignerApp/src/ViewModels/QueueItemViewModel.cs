/*
 * Tracks one queued file through four separate state tracks (source detection, on-disk source
 * integrity, output-plan preflight and batch execution) and turns them into display text for the
 * queue row. Detection runs once: BeginDetection hands out a generation that the completion call
 * must pass back. Planning then goes through BeginPlan, CommitOutputPlan and SetPreflightReady or
 * SetPreflightBlocked, and plan and execution steps bump counters so callers can tell attempts
 * apart. Most mutators throw unless the execution State is still Pending, while Apply writes
 * whatever state and receipt the batch reports without checks. Many text properties are computed,
 * so each mutator raises change notifications by hand for the derived names it affects.
 */
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Batch;
using CodeSigner.Windows.Files;
using System.ComponentModel;
using System.IO;

namespace CodeSigner.App.ViewModels;

/// <summary>
/// Main-thread queue item.
/// </summary>
public sealed class QueueItemViewModel : ObservableObject
{
    /// <summary>
    /// Set by the constructor and later only by ReplaceFile; InvalidateOutputPlan leaves it in
    /// place.
    /// </summary>
    private IntakeFile? currentIntakeFile;
    /// <summary>
    /// Written only by CompleteDetection after its path and identity check; when present, its
    /// subject takes precedence over the intake file's in CurrentSubject.
    /// </summary>
    private DetectedQueuedSource? detectedSource;
    private QueueItemDetectionState detectionState;
    private QueueItemSourceIntegrityState sourceIntegrityState;
    /// <summary>
    /// Written only by Apply; most other mutators read it through EnsurePendingExecution.
    /// </summary>
    private BatchItemState state;
    private QueueItemPreflightState preflightState;
    private QueueItemPreflightIssue? preflightIssue;
    private int progressPercent;
    private bool isSelected;
    private int? hResult;
    private BatchItemReceipt? receipt;
    /// <summary>
    /// Written once by RetainRequest and never replaced afterwards.
    /// </summary>
    private BatchItemRequest? retainedRequest;
    /// <summary>
    /// Changed only through UpdateSigningMode while the row is Pending; EffectiveMode narrows it to
    /// what the detected capability allows.
    /// </summary>
    private SigningMode requestedMode;
    /// <summary>
    /// FormatFailureDetail returns this instead of the reason-code text whenever a receipt carries
    /// OutputSaveFailed; it asks the user to choose another output folder, then remove and re-add
    /// the failed file.
    /// </summary>
    internal const string OutputSaveRecoveryMessage =
        "签名结果保存失败。请更改文件输出位置，将失败文件移除并重新添加后再签名。当前目录可能受到权限或安全策略限制，建议选择其他可写文件夹。";

    /// <summary>
    /// Builds the queued source from the file's own original path and identity, so the row starts
    /// with detection Supported and preflight Ready instead of going through detection.
    /// </summary>
    public QueueItemViewModel(string itemId, IntakeFile file)
        : this(itemId, new QueuedSource(file.OriginalPath, file.Identity), file)
    {
    }

    private string resultText = string.Empty;
    private string detailText = string.Empty;

    /// <summary>
    /// Monotonic local-only generation used after replacing a complete immutable row snapshot.
    /// </summary>
    public long RowGeneration { get; private set; } = 1L;

    /// <summary>
    /// Compatibility path for callers that already have a planned file.
    /// A supplied file marks detection supported and preflight ready.
    /// </summary>
    public QueueItemViewModel(
        string itemId,
        QueuedSource source,
        IntakeFile? currentIntakeFile = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        ItemId = itemId;
        Source = source ?? throw new ArgumentNullException(nameof(source));
        this.currentIntakeFile = currentIntakeFile;
        // A supplied file counts as finished detection at generation 1, so such a row can never
        // call BeginDetection, which requires Pending; without a file the row starts at generation
        // 0, and the first BeginDetection returns 1.
        detectionState = currentIntakeFile is null
            ? QueueItemDetectionState.Pending
            : QueueItemDetectionState.Supported;
        DetectionGeneration = currentIntakeFile is null ? 0L : 1L;
        preflightState = currentIntakeFile is null
            ? QueueItemPreflightState.Unplanned
            : QueueItemPreflightState.Ready;
    }

    /// <summary>Stable item identifier.</summary>
    public string ItemId { get; }

    /// <summary>Source identity captured when the item entered the queue.</summary>
    public QueuedSource Source { get; }

    /// <summary>Current input file; consumers must check detection/preflight state before using it.</summary>
    public IntakeFile? CurrentIntakeFile => currentIntakeFile;

    /// <summary>Source-only detection result.</summary>
    public DetectedQueuedSource? DetectedSource => detectedSource;

    /// <summary>Compatibility accessor for the current immutable plan.</summary>
    public IntakeFile File => currentIntakeFile
        ?? throw new InvalidOperationException("The queue item does not have a current intake file.");

    /// <summary>Full source path.</summary>
    public string FullPath => Source.CanonicalPath;

    /// <summary>Path relative to the immutable source root.</summary>
    public string DisplayName => Source.RelativePath;

    /// <summary>Destination selected by output planning.</summary>
    public string DestinationPath => currentIntakeFile?.DestinationPath ?? string.Empty;

    /// <summary>Detected format family for supported sources.</summary>
    public SigningFormatFamily FormatFamily => RequiredSubject.FormatFamily;

    /// <summary>Alias retained for navigation and display callers.</summary>
    public SigningFormatFamily DetectedFormatFamily => FormatFamily;

    /// <summary>Detected capability for supported sources.</summary>
    public SigningCapability Capability => RequiredSubject.Capability;

    /// <summary>Engine kind for the detected capability.</summary>
    public SigningEngine Engine => Capability == SigningCapability.PeImageDualCapable
        ? SigningEngine.PeImage
        : SigningEngine.WindowsSip;

    /// <summary>Alias retained for navigation callers.</summary>
    public SigningEngine SelectedEngineKind => Engine;

    /// <summary>Verification kind for the detected capability.</summary>
    public SigningVerification Verification => Capability == SigningCapability.PeImageDualCapable
        ? SigningVerification.PeImage
        : SigningVerification.WindowsSip;

    /// <summary>Immutable user selection used as the plan input.</summary>
    public SigningMode RequestedMode => requestedMode;

    /// <summary>Effective policy; PE dual is the only dual capability in the current contract.</summary>
    public SigningMode EffectiveMode => requestedMode == SigningMode.Dual
        && Capability == SigningCapability.PeImageDualCapable
        ? SigningMode.Dual
        : SigningMode.Single;

    /// <summary>Alias retained by automation/export callers.</summary>
    public SigningMode EffectiveSigningMode => EffectiveMode;

    /// <summary>Format cell text.</summary>
    public string FormatText => CurrentSubject is { } subject
        ? FormatFor(subject.FormatFamily)
        : DetectionPlaceholder;

    /// <summary>Alias retained for detail callers.</summary>
    public string DetectedFormat => FormatText;

    /// <summary>Engine cell text.</summary>
    public string EngineText => CurrentSubject is null
        ? DetectionPlaceholder
        : EngineFor(Engine, EffectiveMode);

    /// <summary>Alias retained for detail callers.</summary>
    public string SelectedEngine => EngineText;

    /// <summary>Policy cell text.</summary>
    public string EffectivePolicyText => CurrentSubject is null
        ? DetectionPlaceholder
        : EffectiveMode == SigningMode.Dual ? "SHA-1 + SHA-256" : "SHA-256";

    /// <summary>Alias retained for detail callers.</summary>
    public string EffectivePolicy => EffectivePolicyText;

    /// <summary>Alias retained for detail callers.</summary>
    public string PolicyText => EffectivePolicyText;

    /// <summary>Stable row automation id.</summary>
    public string AutomationId => "QueueRow_" + ItemId;

    /// <summary>Stable remove-command automation id.</summary>
    public string RemoveAutomationId => AutomationId + "_Remove";

    /// <summary>Execution state after preflight.</summary>
    public BatchItemState State
    {
        get => state;
        private set => SetProperty(ref state, value);
    }

    /// <summary>Current Chinese state text.</summary>
    public string StateText => FormatState(State);

    /// <summary>Detection state independent of execution and disk state.</summary>
    public QueueItemDetectionState DetectionState
    {
        get => detectionState;
        private set => SetProperty(ref detectionState, value);
    }

    /// <summary>Disk freshness independent of detection and execution.</summary>
    public QueueItemSourceIntegrityState SourceIntegrityState
    {
        get => sourceIntegrityState;
        private set => SetProperty(ref sourceIntegrityState, value);
    }

    public string DetectionStateText => DetectionTextFor(DetectionState);

    /// <summary>
    /// The Changed and Unavailable texts tell the user to remove and re-add, because
    /// SetSourceIntegrity never lets a row leave those states; an undefined value throws.
    /// </summary>
    public string SourceStateText => SourceIntegrityState switch
    {
        QueueItemSourceIntegrityState.Current => "当前",
        QueueItemSourceIntegrityState.Unavailable => "源文件不可用，请移除后重新添加",
        QueueItemSourceIntegrityState.Changed => "源文件已更改，请移除后重新添加",
        _ => throw new ArgumentOutOfRangeException(nameof(SourceIntegrityState), SourceIntegrityState, "未知源文件状态")
    };

    /// <summary>Read-only preflight state used by page-level status.</summary>
    public QueueItemPreflightState PreflightState
    {
        get => preflightState;
        private set => SetProperty(ref preflightState, value);
    }

    /// <summary>Issue that blocked the current preflight, if any.</summary>
    public QueueItemPreflightIssue PreflightIssue
    {
        get => preflightIssue;
        private set => SetProperty(ref preflightIssue, value);
    }

    /// <summary>Configuration generation whose preflight contract is current.</summary>
    public long ConfigGeneration { get; private set; }

    /// <summary>Output-option generation whose preflight contract is current.</summary>
    public long OutputGeneration { get; private set; }

    /// <summary>Trust/input generation whose preflight contract is current.</summary>
    public long ValidationGeneration { get; private set; }

    /// <summary>Detection generation associated with the current format/capability evidence.</summary>
    public long DetectionGeneration { get; private set; }

    /// <summary>Monotonic planning call count.</summary>
    public long PlanGeneration { get; private set; }

    /// <summary>Monotonic execution-attempt count independent of product-result binding.</summary>
    public long ExecutionGeneration { get; private set; }

    /// <summary>Execution percentage.</summary>
    public int ProgressPercent
    {
        get => progressPercent;
        private set => SetProperty(ref progressPercent, value);
    }

    /// <summary>Short terminal result.</summary>
    public string ResultText
    {
        get => resultText;
        private set => SetProperty(ref resultText, value);
    }

    /// <summary>Expanded deterministic failure detail.</summary>
    public string DetailText
    {
        get => detailText;
        private set => SetProperty(ref detailText, value);
    }

    /// <summary>Stable queue-row selection used by context menu/focus retention.</summary>
    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    /// <summary>
    /// Copied from the receipt by Apply and reset to null when Apply gets no receipt.
    /// </summary>
    public int? HResult
    {
        get => hResult;
        private set => SetProperty(ref hResult, value);
    }

    /// <summary>
    /// Last receipt passed to Apply; every Apply call replaces it, including with null.
    /// </summary>
    /// <summary>True once the output could not be saved; the file must be removed and re-added.</summary>
    public bool HasSaveFailure => Receipt?.Code == BatchResultCode.OutputSaveFailed;

    /// <summary>True when the batch skipped the row because it already carries a valid signature.</summary>
    public bool IsAlreadySigned => State == BatchItemState.SkippedAlreadySigned;

    /// <summary>The batch skips only on a proven existing signature.</summary>
    public SkippedFileReason SkipReason => SkippedFileReason.Verified;

    public BatchItemReceipt? Receipt
    {
        get => receipt;
        private set => SetProperty(ref receipt, value);
    }

    /// <summary>Deterministic row summary.</summary>
    public string AutomationName =>
        $"{FullPath}；源文件 {SourceStateText}；检测 {DetectionStateText}；格式 {FormatText}；" +
        $"引擎 {EngineText}；策略 {EffectivePolicyText}；{StateText}；进度 {ProgressPercent}%；{ResultText}";

    /// <summary>Prefer immutable source analysis and otherwise keep preflight's current subject.</summary>
    private SigningSubject? CurrentSubject => detectedSource?.Subject.PolicySubject
        ?? currentIntakeFile?.Subject.PolicySubject;

    /// <summary>
    /// Capability, FormatFamily, Engine and Verification read through this and throw until
    /// detection or planning supplies a subject. EffectiveMode reaches it only when Dual is
    /// requested, since &amp;&amp; stops at the mode check. The text cells check CurrentSubject
    /// first so they show DetectionPlaceholder instead.
    /// </summary>
    private SigningSubject RequiredSubject => CurrentSubject
        ?? throw new InvalidOperationException("The queue item does not have a supported detection result.");

    /// <summary>
    /// Text for the format, engine and policy cells while CurrentSubject is null, keyed by
    /// detection state; an undefined state throws.
    /// </summary>
    private string DetectionPlaceholder => DetectionState switch
    {
        QueueItemDetectionState.Pending => "等待检测",
        QueueItemDetectionState.Running => "正在检测",
        QueueItemDetectionState.Blocked => "格式不受支持",
        QueueItemDetectionState.Faulted => "检测失败",
        QueueItemDetectionState.Cancelled => "检测已取消",
        QueueItemDetectionState.Supported => "等待输出规划",
        _ => throw new ArgumentOutOfRangeException(nameof(DetectionState), DetectionState, "未知检测状态")
    };

    /// <summary>Start the one fixed detection attempt for this row.</summary>
    public long BeginDetection()
    {
        // The execution check runs first, so a row already past Pending reports that message even
        // if detection never ran.
        EnsurePendingExecution("Only pending queue items can start detection.");
        if (DetectionState != QueueItemDetectionState.Pending)
        {
            throw new InvalidOperationException("Detection can start only once per queue item.");
        }

        // The incremented value is the token that CompleteDetection and the block, fault and
        // cancel calls must pass back; e.g. a fresh row goes from 0 to 1, a completion with 1 is
        // accepted while Running, and any other value is rejected.
        DetectionGeneration++;
        DetectionState = QueueItemDetectionState.Running;
        // DetectionGeneration has a plain auto-property setter, so its change is raised by hand.
        OnPropertyChanged(nameof(DetectionGeneration));
        NotifySourcePresentationChanged();
        return DetectionGeneration;
    }

    /// <summary>Store source-only analysis and mark detection Supported.</summary>
    public void CompleteDetection(DetectedQueuedSource result, long generation)
    {
        ArgumentNullException.ThrowIfNull(result);
        EnsureDetectionCompletion(generation);
        // The case-insensitive path match plus exact Identity equality keeps a result for a
        // different or replaced file from attaching to this row.
        if (!string.Equals(result.Source.CanonicalPath, Source.CanonicalPath, StringComparison.OrdinalIgnoreCase)
            || result.Source.Identity != Source.Identity)
        {
            throw new ArgumentException("The detection result must match the queue source.", nameof(result));
        }

        // Stored before the state flips, so listeners reacting to Supported already see the new
        // subject through CurrentSubject.
        detectedSource = result;
        DetectionState = QueueItemDetectionState.Supported;
        OnPropertyChanged(nameof(DetectedSource));
        NotifySourcePresentationChanged();
    }

    /// <summary>Terminal detection failure or cancellation without rewriting source integrity.</summary>
    public void BlockDetection(long generation) =>
        CompleteDetectionWithoutSource(QueueItemDetectionState.Blocked, generation);

    public void FaultDetection(long generation) =>
        CompleteDetectionWithoutSource(QueueItemDetectionState.Faulted, generation);

    public void CancelDetection(long generation) =>
        CompleteDetectionWithoutSource(QueueItemDetectionState.Cancelled, generation);

    /// <summary>
    /// Both integrity marks are one-way, since SetSourceIntegrity accepts them only while the state
    /// is still Current.
    /// </summary>
    public void MarkSourceUnavailable() => SetSourceIntegrity(QueueItemSourceIntegrityState.Unavailable);

    public void MarkSourceChanged() => SetSourceIntegrity(QueueItemSourceIntegrityState.Changed);

    /// <summary>
    /// Changes nothing and only throws when the row is not Pending or its source was already marked
    /// Changed or Unavailable, so it works as an assertion that the source is still usable.
    /// </summary>
    public void MarkSourceCurrent()
    {
        EnsurePendingExecution("Historical queue items cannot rewrite source integrity.");
        if (SourceIntegrityState != QueueItemSourceIntegrityState.Current)
        {
            throw new InvalidOperationException("Changed or unavailable sources require remove and re-add.");
        }
    }

    /// <summary>Invalidate the output plan and mark the row as planning for this configuration.</summary>
    public long BeginPlan(long configGeneration, long outputGeneration)
    {
        EnsurePendingExecution("Only pending queue items can start output planning.");
        // Planning needs passed detection and an untouched source; rows whose detection ended
        // Blocked, Faulted or Cancelled, or whose source is Changed or Unavailable, can never be
        // planned.
        if (DetectionState != QueueItemDetectionState.Supported
            || SourceIntegrityState != QueueItemSourceIntegrityState.Current)
        {
            throw new InvalidOperationException("Only a supported, current source can be planned.");
        }

        // The caller's configuration and output generations are recorded as the contract this plan
        // belongs to; PlanGeneration and ValidationGeneration are local counters bumped on every
        // call, and the new PlanGeneration is returned.
        ConfigGeneration = configGeneration;
        OutputGeneration = outputGeneration;
        PlanGeneration++;
        ValidationGeneration++;
        // Clearing the old issue keeps a blocked reason from an earlier plan from showing next to
        // the Planning state.
        PreflightIssue = null;
        PreflightState = QueueItemPreflightState.Planning;
        // These four use plain auto-property setters, so their notifications are raised
        // explicitly.
        OnPropertyChanged(nameof(ConfigGeneration));
        OnPropertyChanged(nameof(OutputGeneration));
        OnPropertyChanged(nameof(PlanGeneration));
        OnPropertyChanged(nameof(ValidationGeneration));
        return PlanGeneration;
    }

    /// <summary>
    /// Reserve a fresh execution attempt for a pending or retryable row without mutating the result
    /// product contract or requiring another output plan.
    /// </summary>
    public long BeginExecutionAttempt()
    {
        // Allowed from Pending and from the retryable states Faulted, PausedForProvider and
        // PausedForTimestamp; Ready, in-progress, Succeeded, SkippedAlreadySigned and Cancelled
        // rows throw.
        if (State is not BatchItemState.Pending
            and not (BatchItemState.Failed or BatchItemState.PausedProvider or BatchItemState.PausedTimestamp))
        {
            throw new InvalidOperationException("The queue item cannot start a new execution attempt.");
        }

        // Only the counter moves; State, receipt and plan stay as they are until Apply reports the
        // attempt's outcome.
        ExecutionGeneration++;
        OnPropertyChanged(nameof(ExecutionGeneration));
        return ExecutionGeneration;
    }

    /// <summary>
    /// Shared by the blocked, faulted and cancelled endings; detectedSource stays null and source
    /// integrity is left untouched.
    /// </summary>
    private void CompleteDetectionWithoutSource(QueueItemDetectionState terminal, long generation)
    {
        EnsureDetectionCompletion(generation);
        DetectionState = terminal;
        NotifySourcePresentationChanged();
    }

    private void EnsureDetectionCompletion(long generation)
    {
        EnsurePendingExecution("Historical queue items cannot rewrite source detection.");
        // Rejects late completions: the generation must be the one BeginDetection returned and
        // detection must still be Running, so a second completion of the same attempt also throws.
        if (DetectionState != QueueItemDetectionState.Running || generation != DetectionGeneration)
        {
            throw new InvalidOperationException("The detection completion is stale or the detection is already terminal.");
        }
    }

    private void SetSourceIntegrity(QueueItemSourceIntegrityState value)
    {
        EnsurePendingExecution("Historical queue items cannot rewrite source integrity.");
        // Only Current can move to another integrity state, so a Changed source cannot later
        // become Unavailable or the other way round.
        if (SourceIntegrityState != QueueItemSourceIntegrityState.Current)
        {
            throw new InvalidOperationException("Changed or unavailable sources require remove and re-add.");
        }

        SourceIntegrityState = value;
        // A plan made for the old disk state is blocked, Unplanned and Stale stay as they are, and
        // PreflightIssue is not set here.
        if (PreflightState is QueueItemPreflightState.Ready or QueueItemPreflightState.Planning)
        {
            PreflightState = QueueItemPreflightState.Blocked;
        }

        // SourceIntegrityState raises its own change, but the computed text and summary do not, so
        // they are raised here.
        OnPropertyChanged(nameof(SourceStateText));
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>
    /// Guard used by most mutators: while State is anything but Pending, the row's detection,
    /// source and plan data cannot be rewritten.
    /// </summary>
    private void EnsurePendingExecution(string message)
    {
        if (State != BatchItemState.Pending)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Raised after detection changes because these computed cells read DetectionState or the
    /// detected subject and have no setter of their own.
    /// </summary>
    private void NotifySourcePresentationChanged()
    {
        OnPropertyChanged(nameof(DetectionStateText));
        OnPropertyChanged(nameof(FormatText));
        OnPropertyChanged(nameof(DetectedFormat));
        OnPropertyChanged(nameof(EngineText));
        OnPropertyChanged(nameof(SelectedEngine));
        OnPropertyChanged(nameof(EffectivePolicyText));
        OnPropertyChanged(nameof(EffectivePolicy));
        OnPropertyChanged(nameof(PolicyText));
        OnPropertyChanged(nameof(AutomationName));
    }

    public void UpdateSigningMode(SigningMode mode)
    {
        // Undefined values throw before the no-change and Pending checks, so even a finished row
        // rejects them.
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "未知签名模式");
        }

        if (requestedMode == mode)
        {
            return;
        }

        // Non-pending rows ignore a mode change silently instead of throwing, so the row keeps the
        // mode it had when it left Pending.
        if (State != BatchItemState.Pending)
        {
            return;
        }

        // Engine and policy text depend on EffectiveMode, which combines this value with the
        // capability; e.g. Dual on a PE subject gives SHA-1 + SHA-256 and PE dual-signing text,
        // while Dual on any other capability still shows SHA-256 and Windows single signing.
        requestedMode = mode;
        OnPropertyChanged(nameof(RequestedMode));
        OnPropertyChanged(nameof(EffectiveMode));
        OnPropertyChanged(nameof(EffectiveSigningMode));
        OnPropertyChanged(nameof(EffectivePolicyText));
        OnPropertyChanged(nameof(EffectivePolicy));
        OnPropertyChanged(nameof(PolicyText));
        OnPropertyChanged(nameof(EngineText));
        OnPropertyChanged(nameof(SelectedEngine));
        OnPropertyChanged(nameof(AutomationName));
    }

    public BatchItemRequest? RetainedRequest
    {
        get => retainedRequest;
        private set => SetProperty(ref retainedRequest, value);
    }

    /// <summary>Store a verified plan only for the pending row that supplied its source.</summary>
    public void ReplaceFile(IntakeFile updatedFile)
    {
        ArgumentNullException.ThrowIfNull(updatedFile);
        EnsurePendingExecution("Historical queue items cannot replace their planned file.");
        // The path matches ignoring case and Identity must be equal, so only a plan for this same
        // source can replace the current one.
        if (!string.Equals(updatedFile.OriginalPath, FullPath, StringComparison.OrdinalIgnoreCase)
            || updatedFile.Identity != Source.Identity)
        {
            throw new ArgumentException("The planned file must match the queue source.", nameof(updatedFile));
        }

        currentIntakeFile = updatedFile;
        // Every accepted replacement bumps the local row generation.
        RowGeneration++;
        // Each of these reads currentIntakeFile directly, or through CurrentSubject when no
        // detected source exists, so each is raised.
        OnPropertyChanged(nameof(CurrentIntakeFile));
        OnPropertyChanged(nameof(File));
        OnPropertyChanged(nameof(FullPath));
        OnPropertyChanged(nameof(DestinationPath));
        OnPropertyChanged(nameof(FormatFamily));
        OnPropertyChanged(nameof(DetectedFormatFamily));
        OnPropertyChanged(nameof(Capability));
        OnPropertyChanged(nameof(Engine));
        OnPropertyChanged(nameof(SelectedEngineKind));
        OnPropertyChanged(nameof(Verification));
        OnPropertyChanged(nameof(FormatText));
        OnPropertyChanged(nameof(DetectedFormat));
        OnPropertyChanged(nameof(EngineText));
        OnPropertyChanged(nameof(SelectedEngine));
        OnPropertyChanged(nameof(EffectivePolicyText));
        OnPropertyChanged(nameof(EffectivePolicy));
        OnPropertyChanged(nameof(PolicyText));
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>Commit one output plan produced while the row is planning.</summary>
    public void CommitOutputPlan(IntakeFile updatedFile, long outputGeneration)
    {
        EnsurePendingExecution("Only pending queue items can accept a new output plan.");
        // The plan must arrive while BeginPlan's Planning state is still current; after
        // SetPreflightReady, SetPreflightBlocked, an integrity block or InvalidateOutputPlan it is
        // refused.
        if (PreflightState != QueueItemPreflightState.Planning)
        {
            throw new InvalidOperationException("An output plan can be committed only while planning.");
        }

        if (!string.Equals(updatedFile.OriginalPath, FullPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The output plan source must match the queue item.", nameof(updatedFile));
        }

        // ReplaceFile repeats the path check and adds the identity check. OutputGeneration is
        // recorded only after it succeeds, and PreflightState stays Planning until
        // SetPreflightReady or SetPreflightBlocked.
        ReplaceFile(updatedFile);
        OutputGeneration = outputGeneration;
        OnPropertyChanged(nameof(OutputGeneration));
    }

    /// <summary>Remove the plan state independently of any execution binding.</summary>
    public void InvalidateOutputPlan()
    {
        EnsurePendingExecution("Historical queue items cannot invalidate their output plan.");
        // Marks the plan Stale and bumps RowGeneration and PlanGeneration while keeping the intake
        // file and recorded generations; a new BeginPlan is needed before any commit, because
        // CommitOutputPlan requires Planning.
        RowGeneration++;
        PlanGeneration++;
        PreflightIssue = null;
        PreflightState = QueueItemPreflightState.Stale;
        OnPropertyChanged(nameof(RowGeneration));
        OnPropertyChanged(nameof(PlanGeneration));
    }

    /// <summary>
    /// Whether this pending row has an output plan for the given output generation. BeginPlan
    /// records the generation before the plan is committed, and an invalidated plan keeps it, so a
    /// row that is unplanned, still planning or stale has none.
    /// </summary>
    public bool HasOutputPlan(long outputGeneration) =>
        State == BatchItemState.Pending
            && CurrentIntakeFile is not null
            && OutputGeneration == outputGeneration
            && PreflightState is not (QueueItemPreflightState.Unplanned or QueueItemPreflightState.Planning or QueueItemPreflightState.Stale);


    /// <summary>
    /// Older name for BeginPlan that drops the returned plan generation.
    /// </summary>
    public void SetPreflightChecking(long configGeneration, long outputGeneration)
        => BeginPlan(configGeneration, outputGeneration);


    public void SetPreflightReady()
    {
        EnsurePendingExecution("Historical queue items cannot rewrite their plan state.");
        // Ready is reachable only from Planning, so a row blocked or made stale in the meantime
        // must be planned again.
        if (PreflightState != QueueItemPreflightState.Planning)
        {
            throw new InvalidOperationException("Only a planning queue item can become ready.");
        }

        PreflightIssue = null;
        PreflightState = QueueItemPreflightState.Ready;
    }


    /// <summary>
    /// Accepted from any preflight state while Pending and replaces any earlier issue; a null issue
    /// throws before anything changes.
    /// </summary>
    public void SetPreflightBlocked(QueueItemPreflightIssue issue)
    {
        EnsurePendingExecution("Historical queue items cannot rewrite their plan state.");
        PreflightIssue = issue ?? throw new ArgumentNullException(nameof(issue));
        PreflightState = QueueItemPreflightState.Blocked;
    }


    /// <summary>
    /// Returns the row to Unplanned and clears the issue without touching the intake file or the
    /// generations.
    /// </summary>
    public void SetPreflightUnchecked()
    {
        EnsurePendingExecution("Historical queue items cannot rewrite their plan state.");
        PreflightIssue = null;
        PreflightState = QueueItemPreflightState.Unplanned;
    }

    /// <summary>
    /// Preserve one complete operating-contract snapshot for idempotent low-level retry.
    /// </summary>
    public void RetainRequest(BatchItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Item IDs compare ordinally, so a difference in case counts as a mismatch.
        if (!string.Equals(request.ItemId, ItemId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The retained request item ID must match the queue item.", nameof(request));
        }

        // Write-once: passing the same instance again is a no-op and any other instance throws;
        // this runs before the state check, so repeating the same request still succeeds after the
        // row has left Pending.
        if (RetainedRequest is not null)
        {
            if (ReferenceEquals(RetainedRequest, request))
            {
                return;
            }

            throw new InvalidOperationException("The retained request is immutable for the queue item lifetime.");
        }

        // A first request is taken only while Pending.
        if (State != BatchItemState.Pending)
        {
            throw new InvalidOperationException("Historical queue items cannot accept a new retained request.");
        }

        RetainedRequest = request;
    }

    /// <summary>
    /// Takes the state and receipt the batch reports without any transition or generation check and
    /// rewrites every derived result field from them; a null receipt clears Receipt, HResult and
    /// DetailText.
    /// </summary>
    public void Apply(BatchItemState newState, BatchItemReceipt? receipt = null)
    {
        State = newState;
        ProgressPercent = ProgressFor(newState);
        Receipt = receipt;
        HResult = receipt?.HResult;
        // For Succeeded rows, ResultFor reads EffectiveMode, so the single or dual wording
        // reflects the requested mode and capability at this moment.
        ResultText = ResultFor(newState, receipt?.Code);
        DetailText = FormatFailureDetail(newState, receipt);
        // StateText and AutomationName are computed, so they are raised by hand after the stored
        // fields change.
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(AutomationName));
    }

    /// <summary>
    /// Fixed milestones rather than measured progress: Pending and Ready 0, primary signing 30,
    /// secondary 60, verifying 85; every other state, including Faulted, paused and Cancelled,
    /// shows 100.
    /// </summary>
    private static int ProgressFor(BatchItemState value) => value switch
    {
        BatchItemState.Pending or BatchItemState.Ready => 0,
        BatchItemState.SigningPrimary => 30,
        BatchItemState.SigningSecondary => 60,
        BatchItemState.Verifying => 85,
        _ => 100
    };

    private static string FormatFailureDetail(BatchItemState state, BatchItemReceipt? receipt)
    {
        // Detail text exists only for Faulted and the two paused states when a receipt is present;
        // every other combination yields an empty string.
        if (receipt is null || state is not (BatchItemState.Failed or BatchItemState.PausedProvider or BatchItemState.PausedTimestamp))
        {
            return string.Empty;
        }

        var detail = $"原因代码：{receipt.Code}";
        // Output-save failures take the fixed recovery message ahead of any diagnostic or HRESULT.
        if (receipt.Code == BatchResultCode.OutputSaveFailed)
        {
            return OutputSaveRecoveryMessage;
        }

        // A worker diagnostic is converted and redacted; if it has no failure summary, the
        // reason-code text is used.
        if (receipt.SigningDiagnostic is { } diagnostic)
        {
            return CodeSigner.App.Services.SigningRuntimeDiagnostic
                .FromWorkerResponse(diagnostic)
                .Redact().FailureSummary ?? detail;
        }

        // Only negative HRESULTs, the failure range, are appended as eight hex digits; e.g. -1
        // gives 0xFFFFFFFF, while 0 or a positive value leaves just the reason-code text.
        var hr = receipt.HResult;
        return hr is not null and < 0 ? $"{detail}；公共 HRESULT：0x{hr.Value:X8}" : detail;
    }
    /// <summary>
    /// Maps the listed execution states to Chinese labels; any other value throws rather than
    /// showing blank text.
    /// </summary>
    private static string FormatState(BatchItemState value) => value switch
    {
        BatchItemState.Pending => "待处理",
        BatchItemState.Ready => "就绪",
        BatchItemState.SigningPrimary => "正在主签名",
        BatchItemState.SigningSecondary => "正在辅助签名",
        BatchItemState.Verifying => "正在验证",
        BatchItemState.Published => "已发布",
        BatchItemState.SkippedAlreadySigned => "已跳过：已签名",
        BatchItemState.Failed => "失败",
        BatchItemState.PausedProvider => "已暂停：提供程序",
        BatchItemState.PausedTimestamp => "已暂停：时间戳",
        BatchItemState.Cancelled => "已取消",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "未知的批次项目状态")
    };

    /// <summary>
    /// Supported reads as passed here, whereas DetectionPlaceholder shows awaiting-output-planning
    /// text for the same state in the format cells.
    /// </summary>
    private static string DetectionTextFor(QueueItemDetectionState value) => value switch
    {
        QueueItemDetectionState.Pending => "等待检测",
        QueueItemDetectionState.Running => "正在检测",
        QueueItemDetectionState.Supported => "检测通过",
        QueueItemDetectionState.Blocked => "不支持",
        QueueItemDetectionState.Faulted => "检测失败",
        QueueItemDetectionState.Cancelled => "检测已取消",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "未知检测状态")
    };

    /// <summary>
    /// Succeeded wording depends on EffectiveMode, and Faulted maps specific reason codes, falling
    /// back to a generic retry hint for other or null codes; Pending, Ready and in-progress states
    /// give empty text.
    /// </summary>
    private string ResultFor(BatchItemState state, BatchResultCode? code) => state switch
    {
        BatchItemState.Published => EffectiveMode == SigningMode.Dual ? "双签完成，签名已验证并发布" : "单签完成，签名已验证并发布",
        BatchItemState.SkippedAlreadySigned => "有效签名已存在",
        BatchItemState.PausedProvider => "提供程序授权不可用，请从原始文件重试",
        BatchItemState.PausedTimestamp => "时间戳服务不可用，请从原始文件重试",
        BatchItemState.Cancelled => "签名已取消，原始文件未更改",
        BatchItemState.Failed => code switch
        {
            BatchResultCode.UnsupportedFormat => "不支持的签名文件类型",
            BatchResultCode.PolicyRejected => "签名策略无效",
            BatchResultCode.VerificationFailed => "无法验证工作程序是否成功",
            BatchResultCode.SourceChangedDuringProcessing => "原始文件在签名期间发生变更",
            BatchResultCode.OutputCollision => "目标文件已存在",
            BatchResultCode.StagingCleanupFailed => "暂存清理失败",
            BatchResultCode.OutputSaveFailed => "结果保存失败，请更改输出位置",
            BatchResultCode.FatalWorkerTermination => "签名工作程序意外停止",
            _ => "签名失败，请从原始文件重试或导出诊断信息"
        },
        _ => string.Empty
    };


    /// <summary>
    /// Display label per format family; an unrecognised family throws.
    /// </summary>
    private static string FormatFor(SigningFormatFamily value) => value switch
    {
        SigningFormatFamily.PeImage => "PE 映像",
        SigningFormatFamily.WindowsInstaller => "Windows Installer",
        SigningFormatFamily.Cabinet => "CAB 压缩包",
        SigningFormatFamily.Catalog => "目录文件",
        SigningFormatFamily.AppPackage => "AppX/MSIX 包",
        SigningFormatFamily.PowerShellScript => "PowerShell 脚本",
        SigningFormatFamily.WindowsScript => "Windows 脚本",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "未知签名格式")
    };

    /// <summary>
    /// Only the PE engine shows the effective mode, and the Windows engine always reads as single
    /// signing, matching EffectiveMode, which gives Dual only for the PE capability.
    /// </summary>
    private static string EngineFor(SigningEngine value, SigningMode effectiveMode) => value switch
    {
        SigningEngine.PeImage => effectiveMode == SigningMode.Dual ? "PE 双重签名" : "PE 单次签名",
        SigningEngine.WindowsSip => "Windows 单次签名",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "未知签名引擎")
    };
}
