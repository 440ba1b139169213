/*
 * Appends diagnostic events as JSON lines to a uniquely named file for each log instance, and
 * flushes each line through to disk before reporting success. Write builds a redacted event with
 * CreateEvent and remembers it as LastEvent. WriteQueueEvent first checks the field values. It
 * then uses the in-memory queueOperations table to check the start/complete order for the
 * operation ID, and records the transition only after the line is persisted. One lock guards the
 * file appends, lastEvent and the operation table. ReadAll parses a file back, and
 * MonitorForStallAsync watches LastEvent so it can write one stall record after a quiet period.
 */
using System.Text.Json;
using CodeSigner.Core.Diagnostics;
using CodeSigner.Core.Worker;

namespace CodeSigner.App.Services;

/// <summary>Append-only one-line-per-event runtime log.</summary>
public sealed class SigningRuntimeEventLog
{
    /// <summary>
    /// Every log file name starts with this prefix. The constructor appends a UTC timestamp, the
    /// process ID and a GUID to it.
    /// </summary>
    private const string RuntimeLogPrefix = "CodeSigner-runtime-";

    /// <summary>
    /// Records what an operation ID was opened for, so a completion can be matched to the start
    /// kind it closes. Selection is used for select and deselect events, which have no completion.
    /// </summary>
    private enum QueueOperationKind
    {
        Selection,
        Admission,
        Detection,
        Planning,
        Preflight,
        UserAction,
    }

    /// <summary>
    /// State of one queue operation ID: the item it was opened for, its kind, and whether it is
    /// already closed. For user actions it also holds the action name that a completion must
    /// repeat.
    /// </summary>
    private sealed record QueueOperationState(
        string ItemId,
        QueueOperationKind Kind,
        bool Terminal,
        string? Action);

    /// <summary>
    /// Newest event persisted by Write, including the stall record. Queue events never update it.
    /// It is read and assigned only under sync.
    /// </summary>
    private SigningRuntimeEvent? lastEvent;
    /// <summary>
    /// Single lock over file appends, lastEvent and queueOperations. The transition check, the
    /// append and the state update therefore run as one step.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Operation IDs seen so far, compared ordinally. Entries are never removed, so an ID can open
    /// only one operation for the lifetime of this instance.
    /// </summary>
    private readonly Dictionary<string, QueueOperationState> queueOperations = new(StringComparer.Ordinal);

    /// <summary>Creates a runtime log in <paramref name="root"/> without replacing existing lines.</summary>
    public SigningRuntimeEventLog(string root)
    {
        // The root is made absolute and created if missing. The file itself is not created here;
        // it appears on the first append. The name combines the UTC time to milliseconds, the
        // process ID and a GUID in N format, so a new instance does not append to an earlier log.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var fullRoot = System.IO.Path.GetFullPath(root);
        Directory.CreateDirectory(fullRoot);
        Path = System.IO.Path.Combine(
            fullRoot,
            $"{RuntimeLogPrefix}{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
    }

    /// <summary>The current log path.</summary>
    public string Path { get; }

    /// <summary>The newest successfully persisted event.</summary>
    public SigningRuntimeEvent? LastEvent
    {
        get
        {
            lock (sync)
            {
                return this.lastEvent;
            }
        }
    }

    /// <summary>The conventional diagnostics root.</summary>
    public static string DefaultDiagnosticsRoot
    {
        get
        {
            // The constructor does not default to this location; it has to be passed in as root.
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CodeSigner",
                "Diagnostics");
        }
    }

    /// <summary>Appends one inspected runtime event.</summary>
    public bool Write(
        string eventName,
        string? itemId = null,
        int? processId = null,
        string? detail = null,
        WorkerLaunchDiagnostic? diagnostic = null,
        SigningRuntimeDiagnostic? signingDiagnostic = null)
    {
        // An explicit signingDiagnostic takes precedence. If only a worker launch diagnostic is
        // given, it is converted instead. The launch diagnostic is still passed on, so its reason
        // code, repair flag, native error and exit code are kept either way.
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        var signing = signingDiagnostic
            ?? (diagnostic is null ? null : SigningRuntimeDiagnostic.FromWorkerLaunchDiagnostic(diagnostic));
        var entry = CreateEvent(
            eventName,
            itemId,
            processId,
            detail,
            signing,
            launchDiagnostic: diagnostic);
        lock (sync)
        {
            // Serialization and the append run under the lock. TryAppend makes the entry LastEvent
            // only after the line is flushed, and it returns false when the file could not be
            // written.
            var payload = JsonSerializer.SerializeToUtf8Bytes(entry);
            return this.TryAppend(payload, entry);
        }
    }

    /// <summary>Appends one redacted, order-derived queue-state lifecycle transition.</summary>
    public bool WriteQueueEvent(
        string eventName,
        string? itemId,
        string operationId,
        string phase,
        string? check = null,
        string? action = null,
        string? outcome = null,
        string? reason = null)
    {
        // The field values are checked outside the lock because the check depends only on the
        // arguments. An invalid combination returns false, and nothing is written or recorded.
        if (!TryValidateQueueEvent(eventName, itemId, operationId, phase, check, action, outcome, reason))
        {
            return false;
        }

        // The event record and the payload share one timestamp, so both describe the same moment.
        var timestamp = DateTimeOffset.UtcNow;
        // This schema-5 record carries the queue fields. It is handed to TryAppend with
        // updateLastEvent false, so queue events do not reset the stall monitor's quiet period.
        var entry = new SigningRuntimeEvent(
            SchemaVersion: 5,
            TimestampUtc: timestamp,
            Event: eventName,
            ItemId: itemId,
            ProcessId: null,
            Detail: null,
            Reason: reason,
            RepairEligible: null,
            HResult: null,
            NativeErrorCode: null,
            ExitCode: null,
            OperationId: operationId,
            Phase: phase,
            Check: check,
            Action: action,
            Outcome: outcome);
        // This is the shape written to the line. Check, action, outcome and reason are left out
        // when null, while itemId is written even when null, as it is for admission events.
        var payload = new QueueAuditEventPayload(
            SchemaVersion: 5,
            TimestampUtc: timestamp,
            Event: eventName,
            ItemId: itemId,
            OperationId: operationId,
            Phase: phase,
            Check: check,
            Action: action,
            Outcome: outcome,
            Reason: reason);

        lock (this.sync)
        {
            // The order check, the append and the state update share one lock section. Two callers
            // therefore cannot both start the same operation ID or both close it.
            if (!AllowsQueueTransition(eventName, itemId, operationId, action))
            {
                return false;
            }

            // The transition is recorded only after the line is on disk. If the append fails, the
            // table is unchanged, so the same start or completion can be sent again.
            if (!this.TryAppend(
                    JsonSerializer.SerializeToUtf8Bytes(payload),
                    entry,
                    updateLastEvent: false))
            {
                return false;
            }

            RecordQueueTransition(eventName, itemId, operationId, action);
            return true;
        }
    }

    /// <summary>Confirms the current log can durably accept a queue event without writing to it.</summary>
    public bool CheckQueueAuditHealth()
    {
        // Takes the same lock as the writers, so the probe cannot interleave with an append.
        lock (this.sync)
        {
            try
            {
                // Opens the file in append mode with write-through and flushes it, which shows
                // that the path accepts writes without adding any bytes. Append mode creates an
                // empty file if none exists yet. A buffer size of 1 turns off FileStream
                // buffering, since nothing is buffered anyway.
                using var stream = new FileStream(
                    Path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite,
                    bufferSize: 1,
                    FileOptions.WriteThrough);
                stream.Flush(flushToDisk: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Builds a schema-3 event. The event name, item ID and detail are redacted here, and the
    /// diagnostic is redacted through Redact. The failure reason, repair flag, native error code
    /// and exit code are copied from the launch diagnostic as given.
    /// </summary>
    internal static SigningRuntimeEvent CreateEvent(
        string eventName,
        string? itemId,
        int? processId,
        string? detail,
        SigningRuntimeDiagnostic? diagnostic,
        DateTimeOffset? timestampUtc = null,
        WorkerLaunchDiagnostic? launchDiagnostic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventName);
        // A missing diagnostic becomes one built from five nulls, so every sanitized field below
        // can be read without null checks.
        var source = diagnostic ?? new(null, null, null, null, null);
        var sanitized = source.Redact();
        // If redaction returns null for the event name, it falls back to batch-failed. A processId
        // of 0 or below is stored as null. The timestamp defaults to now and is converted to UTC.
        // Win32Error re-renders the sanitized HResult as 0x plus eight uppercase hex digits, so 5
        // becomes 0x00000005.
        return new SigningRuntimeEvent(
            SchemaVersion: 3,
            TimestampUtc: (timestampUtc ?? DateTimeOffset.UtcNow).ToUniversalTime(),
            Event: SigningDiagnosticRedactor.RedactText(eventName, maxLength: 512) ?? "batch-failed",
            ItemId: NormalizeItemId(itemId),
            ProcessId: processId is > 0 ? processId : null,
            Detail: RedactPersistenceText(detail),
            Reason: launchDiagnostic?.ReasonCode,
            RepairEligible: launchDiagnostic?.RepairEligible,
            HResult: sanitized.HResult,
            NativeErrorCode: launchDiagnostic?.NativeErrorCode,
            ExitCode: launchDiagnostic?.ExitCode,
            OperationId: sanitized.OperationId,
            DiagnosticId: sanitized.DiagnosticId,
            DiagnosticPhase: sanitized.DiagnosticPhase,
            DiagnosticLeg: sanitized.DiagnosticLeg,
            DigestAlgorithm: sanitized.DigestAlgorithm,
            AppendSignature: sanitized.AppendSignature,
            NativeCall: sanitized.NativeCall,
            SignerSignEx3Flags: sanitized.SignerSignEx3Flags,
            NativeReasonCode: sanitized.NativeReasonCode,
            HResultHex: sanitized.HResult is { } winError ? $"0x{winError:X8}" : null,
            HResultSymbol: sanitized.HResultSymbol,
            HResultOrigin: sanitized.HResultOrigin,
            LegElapsedMilliseconds: sanitized.LegElapsedMilliseconds,
            WorkerProtocolVersion: sanitized.WorkerProtocolVersion,
            WorkerExitCode: sanitized.WorkerExitCode,
            WorkerStderrTail: sanitized.WorkerStderrTail,
            WorkerStderrTruncated: sanitized.WorkerStderrTruncated,
            FailureSummary: sanitized.FailureSummary,
            ResponseCode: sanitized.ResponseCode,
            Subject: sanitized.Subject,
            Capability: sanitized.Capability,
            Engine: sanitized.Engine,
            Verification: sanitized.Verification,
            DetectedFormat: sanitized.DetectedFormat,
            ContentProbeResult: sanitized.ContentProbeResult,
            RequestedPolicy: sanitized.RequestedPolicy,
            EffectivePolicy: sanitized.EffectivePolicy,
            SelectedEngine: sanitized.SelectedEngine,
            LegacyFallbackAttempt: sanitized.LegacyFallbackAttempt,
            SdkSignToolAvailable: sanitized.SdkSignToolAvailable,
            SdkSignToolVersion: sanitized.SdkSignToolVersion,
            SdkSignToolPathStatus: sanitized.SdkSignToolPathStatus,
            PowerShellBridgeAvailability: sanitized.PowerShellBridgeAvailability,
            ProviderFamily: sanitized.ProviderFamily,
            StructuredStage: sanitized.StructuredStage,
            HResultClass: sanitized.HResultClass,
            ExitClass: sanitized.ExitClass,
            FinalVerification: sanitized.FinalVerification);
    }

    /// <summary>Reads all persisted events in order.</summary>
    public IReadOnlyList<SigningRuntimeEvent> Read()
    {
        // Appends from this instance also hold this lock, so a read here does not see one of them
        // half written.
        lock (sync)
        {
            return ReadAll(Path);
        }
    }

    /// <summary>Reads all persisted events from an exact log path in order.</summary>
    public static IReadOnlyList<SigningRuntimeEvent> ReadAll(string path)
    {
        // Static, so it works on any log path and not only on this instance's file. A missing file
        // gives an empty list rather than an error.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = System.IO.Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            return Array.Empty<SigningRuntimeEvent>();
        }

        var events = new List<SigningRuntimeEvent>();
        // Lines are read lazily one at a time, and blank lines are skipped.
        foreach (var line in File.ReadLines(fullPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Each of these aborts the whole read with no partial list: a line that deserializes
            // to null, a schema outside 1 to 5, or malformed JSON, which makes the deserializer
            // throw.
            var entry = JsonSerializer.Deserialize<SigningRuntimeEvent>(line)
                ?? throw new InvalidDataException("The runtime event line was empty.");
            if (entry.SchemaVersion is not (1 or 2 or 3 or 4 or 5))
            {
                throw new InvalidDataException("Unsupported runtime event schema.");
            }

            events.Add(entry);
        }

        return events;
    }

    /// <summary>Waits until no event is written for <paramref name="threshold"/>, then records a stall once.</summary>
    public async Task MonitorForStallAsync(TimeSpan threshold, CancellationToken cancellationToken)
    {
        // Zero, negative and infinite thresholds are rejected because the loop passes the
        // threshold to Task.Delay.
        if (threshold <= TimeSpan.Zero || threshold == Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold));
        }

        while (true)
        {
            // Cancellation is checked here and inside each Task.Delay. In both places it surfaces
            // as an OperationCanceledException instead of a normal return.
            cancellationToken.ThrowIfCancellationRequested();
            var observed = LastEvent;
            // If nothing has been written yet, or the newest event is already a stall record,
            // there is no activity to time. The loop just waits a full threshold and looks again.
            if (observed is null || string.Equals(observed.Event, "stall-detected", StringComparison.Ordinal))
            {
                await Task.Delay(threshold, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Sleeps only for what is left of the threshold. With a 30 s threshold and an event 12
            // s old, remaining is 18 s. An event already 40 s old gives zero, so the method goes
            // straight to the comparison.
            var quietFor = DateTimeOffset.UtcNow - observed.TimestampUtc;
            var remaining = quietFor >= threshold
                ? TimeSpan.Zero
                : threshold - quietFor;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining, cancellationToken).ConfigureAwait(false);
            }

            // Restart the observation whenever any other event arrived while sleeping.
            if (!Equals(LastEvent, observed))
            {
                continue;
            }

            // The stall record repeats the quiet event's item and process IDs and puts that
            // event's name in Detail. Because it goes through Write it becomes LastEvent, and the
            // method ends after this one record.
            Write("stall-detected", observed.ItemId, observed.ProcessId, observed.Event);
            return;
        }
    }

    /// <summary>Persists the plain queue item position, never file content or paths.</summary>
    private static string? NormalizeItemId(string? itemId)
    {
        // Redaction runs first, and only a non-empty, all-digit result survives. For example, 17
        // stays 17, while a name such as setup.exe or an empty string becomes null.
        var redacted = SigningDiagnosticRedactor.RedactText(itemId, maxLength: 512);
        return redacted is { Length: > 0 } && redacted.All(character => character is >= '0' and <= '9')
            ? redacted
            : null;
    }

    private static string? RedactPersistenceText(string? value)
    {
        // If redaction changed the text at all, the whole value is replaced with [redacted]
        // instead of storing a partly edited string. Unchanged text and null input keep whatever
        // RedactText returned.
        var redacted = SigningDiagnosticRedactor.RedactText(value, maxLength: 512);
        return value is null || string.Equals(value, redacted, StringComparison.Ordinal)
            ? redacted
            : "[redacted]";
    }

    /// <summary>Persists the line durably before advertising it as the newest event.</summary>
    private bool TryAppend(
        byte[] payload,
        SigningRuntimeEvent entry,
        bool updateLastEvent = true)
    {
        try
        {
            // Callers must hold sync because lastEvent is assigned here. Each call opens the file
            // for append, writes the JSON bytes and a newline as one line, and forces the data to
            // disk. FileShare.ReadWrite lets readers keep the file open during the append.
            using var stream = new FileStream(
                Path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite,
                bufferSize: 4096,
                FileOptions.WriteThrough);
            stream.Write(payload);
            stream.WriteByte((byte)'\n');
            stream.Flush(flushToDisk: true);
            // lastEvent moves only after the flush succeeds, so the stall monitor never times from
            // an event that failed to persist.
            if (updateLastEvent)
            {
                this.lastEvent = entry;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Durability was not established, so preserve the previous advertised event.
            return false;
        }
    }

    /// <summary>
    /// Checks values only, not order. The operation ID must be 32 lowercase hex characters. The
    /// phase, and any non-null check, action, outcome or reason, must belong to the matching
    /// QueueAudit set.
    /// </summary>
    private static bool TryValidateQueueEvent(
        string eventName,
        string? itemId,
        string operationId,
        string phase,
        string? check,
        string? action,
        string? outcome,
        string? reason)
    {
        if (!IsOperationId(operationId)
            || !QueueAuditPhases.Contains(phase)
            || (check is not null && !QueueAuditChecks.Contains(check))
            || (action is not null && !QueueAuditActions.Contains(action))
            || (outcome is not null && !QueueAuditOutcomes.Contains(outcome))
            || (reason is not null && !QueueAuditReasons.Contains(reason)))
        {
            return false;
        }

        // Each event name fixes its phase and says which optional fields are required or
        // forbidden. Admission events take no item ID; all others need a numeric one. Started
        // events allow no outcome or reason, and user-action events need an action. For example,
        // detection-completed for item 3 with outcome blocked and reason unsupported-format
        // passes, but the same event with a null reason fails. Unknown names are rejected.
        return eventName switch
        {
            "admission-started" => itemId is null
                && phase == "admission" && check is null && action is null
                && outcome is null && reason is null,
            "admission-completed" => itemId is null
                && phase == "admission" && check is null && action is null
                && IsAdmissionTerminal(outcome, reason),
            "detection-started" => IsNumericItemId(itemId)
                && phase == "detection" && check is null && action is null
                && outcome is null && reason is null,
            "detection-completed" => IsNumericItemId(itemId)
                && phase == "detection" && check is null && action is null
                && IsDetectionTerminal(outcome, reason),
            "planning-started" => IsNumericItemId(itemId)
                && phase == "planning" && check is null && action is null
                && outcome is null && reason is null,
            "planning-completed" => IsNumericItemId(itemId)
                && phase == "planning" && check is null && action is null
                && IsPlanningTerminal(outcome, reason),
            "item-selected" or "item-deselected" => IsNumericItemId(itemId)
                && phase == "selection" && check is null && action is null
                && outcome is null && reason is null,
            "preflight-started" => IsNumericItemId(itemId)
                && phase == "preflight" && check is null && action is null
                && outcome is null && reason is null,
            "preflight-check-completed" => IsNumericItemId(itemId)
                && phase == "preflight" && check is not null && action is null
                && outcome is "passed" or "failed",
            "preflight-completed" => IsNumericItemId(itemId)
                && phase == "preflight" && check is null && action is null
                && outcome is "ready" or "blocked" or "superseded" or "cancelled" or "faulted",
            "user-action-started" => IsNumericItemId(itemId)
                && phase == "user-action" && check is null && action is not null
                && outcome is null && reason is null,
            "user-action-completed" => IsNumericItemId(itemId)
                && phase == "user-action" && check is null && action is not null
                && outcome is "completed" or "cancelled",
            "user-action-rejected" => IsNumericItemId(itemId)
                && phase == "user-action" && check is null && action is not null
                && outcome == "rejected" && reason is not null,
            _ => false,
        };
    }

    /// <summary>
    /// An accepted or partial admission must carry no reason, and a rejected one must carry a
    /// reason.
    /// </summary>
    private static bool IsAdmissionTerminal(string? outcome, string? reason)
    {
        return (outcome is "accepted" or "partial" && reason is null)
            || (outcome == "rejected" && reason is not null);
    }

    /// <summary>
    /// Supported takes no reason. Unavailable allows either of two source reasons, and every other
    /// outcome requires its one matching reason.
    /// </summary>
    private static bool IsDetectionTerminal(string? outcome, string? reason)
    {
        return (outcome == "supported" && reason is null)
            || (outcome == "blocked" && reason == "unsupported-format")
            || (outcome == "unavailable"
                && reason is "source-unavailable" or "source-access-denied")
            || (outcome == "changed" && reason == "source-changed")
            || (outcome == "superseded" && reason == "stale-validation")
            || (outcome == "cancelled" && reason == "cancelled")
            || (outcome == "faulted" && reason == "unexpected-failure");
    }

    /// <summary>
    /// Only blocked accepts several reasons. Ready takes no reason, and each remaining outcome
    /// requires its single matching reason.
    /// </summary>
    private static bool IsPlanningTerminal(string? outcome, string? reason)
    {
        return (outcome == "ready" && reason is null)
            || (outcome == "blocked" && reason is
                "output-required"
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
                or "source-changed")
            || (outcome == "superseded" && reason == "stale-validation")
            || (outcome == "cancelled" && reason == "cancelled")
            || (outcome == "faulted" && reason == "unexpected-failure");
    }

    /// <summary>
    /// Checks ordering against queueOperations; the caller must already hold sync.
    /// </summary>
    private bool AllowsQueueTransition(
        string eventName,
        string? itemId,
        string operationId,
        string? action)
    {
        // Selection and start events open a new entry, so their ID must not have been used before,
        // whatever its kind.
        if (eventName is "item-selected" or "item-deselected")
        {
            return !this.queueOperations.ContainsKey(operationId);
        }

        if (eventName
            is "admission-started"
            or "detection-started"
            or "planning-started"
            or "preflight-started"
            or "user-action-started")
        {
            return !this.queueOperations.ContainsKey(operationId);
        }

        // Every other event acts on an open operation. The ID must exist, must not be closed yet,
        // and must have been opened for the same item ID.
        if (!this.queueOperations.TryGetValue(operationId, out var operation)
            || operation.Terminal
            || operation.ItemId != itemId)
        {
            return false;
        }

        // A completion must match its start kind, so planning-completed cannot close a detection
        // operation. A user-action completion or rejection must also name the same action as its
        // start.
        return eventName switch
        {
            "admission-completed" => operation.Kind == QueueOperationKind.Admission,
            "detection-completed" => operation.Kind == QueueOperationKind.Detection,
            "planning-completed" => operation.Kind == QueueOperationKind.Planning,
            "preflight-check-completed" or "preflight-completed" =>
                operation.Kind == QueueOperationKind.Preflight,
            "user-action-completed" or "user-action-rejected" =>
                operation.Kind == QueueOperationKind.UserAction
                && operation.Action == action,
            _ => false,
        };
    }

    /// <summary>
    /// Runs only after a successful append. Selection entries are stored already closed, so their
    /// ID can be neither reused nor completed. preflight-check-completed has no case here, so the
    /// preflight stays open and any number of checks can follow before preflight-completed.
    /// </summary>
    private void RecordQueueTransition(
        string eventName,
        string itemId,
        string operationId,
        string? action)
    {
        switch (eventName)
        {
            case "item-selected" or "item-deselected":
                this.queueOperations.Add(
                    operationId,
                    new QueueOperationState(itemId, QueueOperationKind.Selection, true, null));
                break;
            case "admission-started" or "detection-started" or "planning-started" or "preflight-started":
                this.queueOperations.Add(
                    operationId,
                    new QueueOperationState(itemId, GetLifecycleKind(eventName), false, null));
                break;
            case "user-action-started":
                this.queueOperations.Add(
                    operationId,
                    new QueueOperationState(itemId, QueueOperationKind.UserAction, false, action));
                break;
            // Closing replaces the record with a copy marked terminal and keeps its item, kind and
            // action.
            case "admission-completed"
                or "detection-completed"
                or "planning-completed"
                or "preflight-completed"
                or "user-action-completed"
                or "user-action-rejected":
                this.queueOperations[operationId] = this.queueOperations[operationId] with { Terminal = true };
                break;
        }
    }

    /// <summary>
    /// Maps the four lifecycle start names to their kinds, and throws for anything else.
    /// user-action-started is handled separately because it also stores the action.
    /// </summary>
    private static QueueOperationKind GetLifecycleKind(string eventName)
    {
        return eventName switch
        {
            "admission-started" => QueueOperationKind.Admission,
            "detection-started" => QueueOperationKind.Detection,
            "planning-started" => QueueOperationKind.Planning,
            "preflight-started" => QueueOperationKind.Preflight,
            _ => throw new ArgumentOutOfRangeException(nameof(eventName), eventName, "Unknown lifecycle start event."),
        };
    }

    /// <summary>
    /// Unlike NormalizeItemId, this applies no redaction: the raw value must be non-empty and made
    /// only of ASCII digits.
    /// </summary>
    private static bool IsNumericItemId(string? value)
    {
        return !string.IsNullOrEmpty(value)
            && value.All(character => character is >= '0' and <= '9');
    }

    /// <summary>
    /// Accepts exactly 32 characters of 0 to 9 and lowercase a to f, which is the length of a GUID
    /// formatted with N. Uppercase hex fails.
    /// </summary>
    private static bool IsOperationId(string? value)
    {
        return value is { Length: 32 }
            && value.All(character => character is >= 'a' and <= 'f' or >= '0' and <= '9');
    }

    /// <summary>
    /// Fixed camel-case property names make the queue line's JSON independent of the serializer's
    /// naming options.
    /// </summary>
    private sealed record QueueAuditEventPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
        int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("timestampUtc")]
        DateTimeOffset TimestampUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("event")]
        string Event,
        [property: System.Text.Json.Serialization.JsonPropertyName("itemId")]
        string? ItemId,
        [property: System.Text.Json.Serialization.JsonPropertyName("operationId")]
        string OperationId,
        [property: System.Text.Json.Serialization.JsonPropertyName("phase")]
        string Phase,
        [property: System.Text.Json.Serialization.JsonPropertyName("check"),
            System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? Check,
        [property: System.Text.Json.Serialization.JsonPropertyName("action"),
            System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? Action,
        [property: System.Text.Json.Serialization.JsonPropertyName("outcome"),
            System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? Outcome,
        [property: System.Text.Json.Serialization.JsonPropertyName("reason"),
            System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        string? Reason);
}
