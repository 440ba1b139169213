/*
 * Fixes the only spellings allowed in audit and runtime log entries and narrows raw signing
 * diagnostic values to fixed allow-lists. The public static classes hold kebab-case constants, and
 * all but the event-name class expose an internal Contains that accepts exactly its own constants,
 * so a caller can reject an unknown word before writing it. SigningDiagnosticVocabulary works as a
 * filter: each method returns the input unchanged when it matches an allowed spelling and null
 * otherwise. It also turns nullable numeric codes into coarse outcome classes.
 */
using CodeSigner.Core.Signing;

namespace CodeSigner.App.Services;

/// <summary>
/// Event names have no Contains method; the All list is the set to test against. A new constant is
/// missing from that set until it is added to All.
/// </summary>
public static class SigningRuntimeEventNames
{
    public const string WorkerProbeStart = "worker-probe-start";
    public const string WorkerProbeSucceeded = "worker-probe-succeeded";
    public const string WorkerProbeFailed = "worker-probe-failed";
    public const string BatchStart = "batch-start";
    public const string WorkerStarting = "worker-starting";
    public const string WorkerStarted = "worker-started";
    public const string WorkerStartFailed = "worker-start-failed";
    public const string StagingCreateStart = "staging-create-start";
    public const string StagingCreateDone = "staging-create-done";
    public const string SourceHashStart = "source-hash-start";
    public const string SourceHashDone = "source-hash-done";
    public const string CopyToStagingStart = "copy-to-staging-start";
    public const string CopyToStagingDone = "copy-to-staging-done";
    public const string SignerEnter = "signer-enter";
    public const string SigningPrimaryEnter = "signing-primary-enter";
    public const string SigningSecondaryEnter = "signing-secondary-enter";
    public const string VerifyingEnter = "verifying-enter";
    public const string PublishStart = "publish-start";
    public const string PublishDone = "publish-done";
    public const string BatchFailed = "batch-failed";
    public const string BatchCancelled = "batch-cancelled";
    public const string BatchCompleted = "batch-completed";
    public const string StallDetected = "stall-detected";

    public const string ItemSelected = "item-selected";
    public const string ItemDeselected = "item-deselected";
    public const string PreflightStarted = "preflight-started";
    public const string PreflightCheckCompleted = "preflight-check-completed";
    public const string PreflightCompleted = "preflight-completed";
    public const string UserActionStarted = "user-action-started";
    public const string UserActionCompleted = "user-action-completed";
    public const string UserActionRejected = "user-action-rejected";
    public const string AdmissionStarted = "admission-started";
    public const string AdmissionCompleted = "admission-completed";
    public const string DetectionStarted = "detection-started";
    public const string DetectionCompleted = "detection-completed";
    public const string PlanningStarted = "planning-started";
    public const string PlanningCompleted = "planning-completed";

    /// <summary>
    /// Lists all 37 constants declared above, each once, in declaration order. The property is
    /// initialised once and returns the same list on every read.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        WorkerProbeStart, WorkerProbeSucceeded, WorkerProbeFailed,
        BatchStart, WorkerStarting, WorkerStarted, WorkerStartFailed,
        StagingCreateStart, StagingCreateDone,
        SourceHashStart, SourceHashDone,
        CopyToStagingStart, CopyToStagingDone,
        SignerEnter, SigningPrimaryEnter, SigningSecondaryEnter,
        VerifyingEnter,
        PublishStart, PublishDone,
        BatchFailed, BatchCancelled, BatchCompleted,
        StallDetected,
        ItemSelected, ItemDeselected, PreflightStarted,
        PreflightCheckCompleted, PreflightCompleted, UserActionStarted,
        UserActionCompleted, UserActionRejected, AdmissionStarted,
        AdmissionCompleted, DetectionStarted, DetectionCompleted,
        PlanningStarted, PlanningCompleted
    ];
}

/// <summary>
/// Phase words that tag which step of queue handling an audit entry belongs to. Contains must name
/// every constant here, or a valid phase is refused.
/// </summary>
public static class QueueAuditPhases
{
    public const string Selection = "selection";

    public const string Preflight = "preflight";

    public const string UserAction = "user-action";

    public const string Admission = "admission";

    public const string Detection = "detection";

    public const string Planning = "planning";

    /// <summary>
    /// The constant pattern compares strings ordinally, so "Preflight" or "preflight " is refused.
    /// A null argument does not throw; it fails every pattern and gives false.
    /// </summary>
    internal static bool Contains(string value) =>
        value is Selection or Preflight or UserAction or Admission or Detection or Planning;
}

/// <summary>
/// Names of the readiness checks an audit entry can report on. Several share a stem with a reason
/// in QueueAuditReasons, but the two sets stay separate.
/// </summary>
public static class QueueAuditChecks
{
    public const string AuditWritable = "audit-writable";

    public const string SourceIdentity = "source-identity";

    public const string SourceAccess = "source-access";

    public const string Intake = "intake";

    public const string Workstation = "workstation";

    public const string FormatHandler = "format-handler";

    public const string SimplySign = "simplysign";

    public const string CertificateCatalog = "certificate-catalog";

    public const string PrimaryCertificate = "primary-certificate";

    public const string SecondaryCertificate = "secondary-certificate";

    public const string Timestamp = "timestamp";

    public const string DestinationSafety = "destination-safety";

    /// <summary>
    /// Covers all twelve check constants; the order of the or-chain does not matter. A constant
    /// left out of this chain is still public but fails validation.
    /// </summary>
    internal static bool Contains(string value) =>
        value is AuditWritable or FormatHandler or SourceIdentity or SourceAccess
            or Intake or Workstation or SimplySign or CertificateCatalog
            or PrimaryCertificate or SecondaryCertificate or Timestamp
            or DestinationSafety;
}

/// <summary>
/// User-initiated actions an audit entry can name. Several match the UserAction event names, which
/// carry the action word alongside them.
/// </summary>
public static class QueueAuditActions
{
    public const string CurrentSelection = "current-selection";

    public const string CurrentDeselection = "current-deselection";

    public const string OutputReplan = "output-replan";

    public const string ModeChange = "mode-change";

    public const string PrimaryCertificateRoleChange = "primary-certificate-role-change";

    public const string SecondaryCertificateRoleChange = "secondary-certificate-role-change";

    public const string TimestampSettingsApply = "timestamp-settings-apply";

    public const string ReadinessRefresh = "readiness-refresh";

    public const string Sign = "sign";

    public const string Retry = "retry";

    public const string Cancel = "cancel";

    public const string Remove = "remove";

    public const string ReAdd = "re-add";

    /// <summary>
    /// Covers all thirteen action constants. The match is exact and case-sensitive, so "re_add" or
    /// "Re-Add" gives false.
    /// </summary>
    internal static bool Contains(string value) =>
        value is CurrentSelection or ReadinessRefresh or CurrentDeselection
            or OutputReplan or ModeChange or PrimaryCertificateRoleChange
            or SecondaryCertificateRoleChange or TimestampSettingsApply
            or Sign or Retry or Cancel or Remove or ReAdd;
}

/// <summary>
/// Outcome words shared across phases and checks. Failed, Cancelled and Faulted are separate words,
/// so a reader can tell a failed check from a stopped or crashed step.
/// </summary>
public static class QueueAuditOutcomes
{
    public const string Passed = "passed";

    public const string Failed = "failed";

    public const string Ready = "ready";

    public const string Blocked = "blocked";

    public const string Superseded = "superseded";

    public const string Cancelled = "cancelled";

    public const string Faulted = "faulted";

    public const string Completed = "completed";

    public const string Rejected = "rejected";

    public const string Accepted = "accepted";

    public const string Partial = "partial";

    public const string Supported = "supported";

    public const string Unavailable = "unavailable";

    public const string Changed = "changed";

    /// <summary>
    /// Covers all fourteen outcome constants, listed in an order unlike the declarations. Count
    /// both lists when editing.
    /// </summary>
    internal static bool Contains(string value) =>
        value is Passed or Failed or Ready or Blocked or Faulted or Partial
            or Changed or Superseded or Cancelled or Completed or Supported
            or Rejected or Accepted or Unavailable;
}

/// <summary>
/// Reason codes that explain a blocked, failed or rejected outcome. Cancelled has the same spelling
/// as the outcome QueueAuditOutcomes.Cancelled, so one string passes both checks.
/// </summary>
public static class QueueAuditReasons
{
    public const string AuditLogUnavailable = "audit-log-unavailable";

    public const string SourceUnavailable = "source-unavailable";

    public const string SourceChanged = "source-changed";

    public const string SourceAccessDenied = "source-access-denied";

    public const string UnsupportedFormat = "unsupported-format";

    public const string IntakeFailed = "intake-failed";

    public const string OutputRequired = "output-required";

    public const string DestinationUnsafe = "destination-unsafe";

    public const string DestinationExists = "destination-exists";

    public const string WorkstationUnavailable =
        "workstation-unavailable";

    public const string HandlerUnavailable = "handler-unavailable";

    public const string ProviderUnavailable = "provider-unavailable";

    public const string CertificateCatalogUnavailable =
        "certificate-catalog-unavailable";

    public const string PrimaryCertificateUnavailable =
        "primary-certificate-unavailable";

    public const string SecondaryCertificateUnavailable =
        "secondary-certificate-unavailable";

    public const string TimestampUnavailable =
        "timestamp-unavailable";

    public const string StaleValidation = "stale-validation";

    public const string Cancelled = "cancelled";

    public const string UnexpectedFailure = "unexpected-failure";

    public const string InvalidState = "invalid-state";

    public const string Busy = "busy";

    public const string NoCurrentItem = "no-current-item";

    public const string ActionUnavailable = "action-unavailable";

    /// <summary>
    /// Covers all twenty-three reason constants. As in the other classes, matching is ordinal and
    /// null gives false.
    /// </summary>
    internal static bool Contains(string value) =>
        value is WorkstationUnavailable or HandlerUnavailable
            or AuditLogUnavailable or SourceUnavailable or SourceChanged
            or SourceAccessDenied or UnsupportedFormat
            or IntakeFailed or OutputRequired or DestinationUnsafe
            or DestinationExists or ProviderUnavailable
            or CertificateCatalogUnavailable
            or PrimaryCertificateUnavailable
            or SecondaryCertificateUnavailable
            or TimestampUnavailable or StaleValidation or Cancelled
            or UnexpectedFailure or InvalidState or Busy
            or NoCurrentItem or ActionUnavailable;
}

/// <summary>
/// Each filter returns the very string it was given, never a rewritten one, or null. A caller can
/// pass the result straight through and treat null as "not a known value". Matching is
/// case-sensitive: "PEImage" returns null.
/// </summary>
internal static class SigningDiagnosticVocabulary
{
    /// <summary>
    /// Shared by ContentProbeResult's allow-list, so code that produces the validated probe result
    /// and this filter use one spelling.
    /// </summary>
    public const string ValidatedContentProbe = "validated";

    /// <summary>
    /// Camel-case subject kinds. "peImage" also appears in Engine and Verification, so the same
    /// string can pass several filters with different meanings.
    /// </summary>
    public static string? Subject(string? value) =>
        IsOneOf(
            value,
            "peImage",
            "windowsInstaller",
            "cabinet",
            "catalog",
            "appPackage",
            "powerShellScript",
            "windowsScript");

    /// <summary>
    /// Only two capability spellings pass. Any other value, including an empty string, returns
    /// null.
    /// </summary>
    public static string? Capability(string? value) =>
        IsOneOf(
            value,
            "peImageDualCapable",
            "windowsSipSingleOnly");

    /// <summary>
    /// Engine and Verification accept the same two words but are separate methods, so either list
    /// can change without touching the other.
    /// </summary>
    public static string? Engine(string? value) =>
        IsOneOf(value, "peImage", "windowsSip");

    public static string? Verification(string? value) =>
        IsOneOf(value, "peImage", "windowsSip");

    /// <summary>
    /// Uses one pattern chain rather than IsOneOf, which avoids building a 31-element array on
    /// every call. The result is the same: an exact ordinal match returns the input, anything else
    /// null.
    /// </summary>
    public static string? ResponseCode(string? value)
    {
        // Snake-case codes; "cancelled" overlaps the kebab-case reason word only because that word
        // has no separator. A null input matches no constant and falls to null.
        return value is
            "ready"
            or "unsupported_command"
            or "invalid_staged_path"
            or "protocol_version_mismatch"
            or "invalid_request"
            or "frame_too_large"
            or "handler_failure"
            or "invalid_frame"
            or "invalid_input"
            or "response_too_large"
            or "provider_cancelled"
            or "signed"
            or "invalid_signing_plan"
            or "package_incompatible"
            or "certificate_mismatch"
            or "subject_capability_mismatch"
            or "existing_signature_rejected"
            or "invalid_staging_owner"
            or "unsupported_file_type"
            or "certificate_not_found"
            or "timestamp_unavailable"
            or "native_signing_failed"
            or "verifier_disagreement"
            or "certificate_has_no_private_key"
            or "windows_powershell_unavailable"
            or "original_changed"
            or "cancelled"
            or "windows_powershell_execution_denied"
            or "windows_sip_unavailable"
            or "invalid_bridge_response"
            or "secure_sip_publication_unavailable"
                ? value
                : null;
    }

    /// <summary>
    /// Accepts "validated", "failed" or "not_available"; "passed" is not accepted here even though
    /// FinalVerification accepts it.
    /// </summary>
    public static string? ContentProbeResult(string? value) =>
        IsOneOf(
            value,
            ValidatedContentProbe,
            "failed",
            "not_available");

    /// <summary>
    /// Takes a string. A null literal binds to this overload, because null cannot convert to the
    /// SigningMode enum.
    /// </summary>
    public static string? Policy(string? value) =>
        IsOneOf(value, "single", "dual");

    /// <summary>
    /// Turns the enum into the same words the string overload accepts. A cast integer that names no
    /// member, such as (SigningMode)7, throws instead of logging an unknown policy.
    /// </summary>
    public static string Policy(SigningMode value) =>
        value switch
        {
            SigningMode.Single => "single",
            SigningMode.Dual => "dual",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing mode.")
        };

    /// <summary>
    /// Accepts only a version string already in canonical form, so the logged text is exactly what
    /// was parsed.
    /// </summary>
    public static string? SdkVersion(string? value)
    {
        // Parses, then requires the parsed Version to print back identically. For example "10.0.1"
        // prints as "10.0.1" and is kept, "10.00.1" prints as "10.0.1" and is dropped, and "10"
        // fails TryParse because it needs at least two parts.
        return value is not null
            && Version.TryParse(value, out var version)
            && version.ToString() == value
                ? value
                : null;
    }

    /// <summary>
    /// Status of an SDK location lookup; only these three snake-case words pass.
    /// </summary>
    public static string? SdkPathStatus(string? value) =>
        IsOneOf(
            value,
            "canonical_verified",
            "not_found",
            "rejected");

    /// <summary>
    /// Availability words for the PowerShell bridge. "execution_denied" and "unsupported_version"
    /// are kept separate from plain "unavailable".
    /// </summary>
    public static string? PowerShellBridgeAvailability(string? value) =>
        IsOneOf(
            value,
            "available",
            "unavailable",
            "execution_denied",
            "unsupported_version");

    /// <summary>
    /// "unknown" is itself allowed, so the fallback from ProviderFamilyForEngine passes this filter
    /// rather than becoming null.
    /// </summary>
    public static string? ProviderFamily(string? value) =>
        IsOneOf(
            value,
            "windows_native",
            "windows_sip",
            "cng",
            "csp",
            "unknown");

    /// <summary>
    /// Stage words use snake case, unlike the kebab-case runtime event names for similar steps such
    /// as "signing-primary-enter".
    /// </summary>
    public static string? Stage(string? value) =>
        IsOneOf(
            value,
            "signing_primary",
            "signing_secondary",
            "verifying",
            "worker_bridge");

    /// <summary>
    /// Accepts the same three words that HResultClass and ExitClass produce, so their outputs
    /// always pass this filter.
    /// </summary>
    public static string? ResultClass(string? value) =>
        IsOneOf(value, "success", "failure", "not_available");

    /// <summary>
    /// "not_started" separates a verification that never ran from "not_available", where no result
    /// could be read.
    /// </summary>
    public static string? FinalVerification(string? value) =>
        IsOneOf(
            value,
            "not_started",
            "passed",
            "failed",
            "not_available");

    /// <summary>
    /// Never returns null. Any non-negative value counts as success, so 0 and 1 are both "success",
    /// and any negative value (high bit set) is "failure". A missing code is "not_available".
    /// </summary>
    public static string HResultClass(int? value) =>
        value is null ? "not_available" :
        value.Value >= 0 ? "success" : "failure";

    /// <summary>
    /// Stricter than HResultClass: only exactly 0 is success, so an exit code of 1 or -1 is
    /// "failure", and null is "not_available".
    /// </summary>
    public static string ExitClass(int? value) =>
        value is null ? "not_available" :
        value is 0 ? "success" : "failure";

    /// <summary>
    /// Maps the two Engine words onto ProviderFamily words; null or any other string becomes
    /// "unknown". The match is case-sensitive, so "PeImage" gives "unknown".
    /// </summary>
    public static string ProviderFamilyForEngine(string? engine) =>
        engine switch
        {
            "peImage" => "windows_native",
            "windowsSip" => "windows_sip",
            _ => "unknown"
        };

    /// <summary>
    /// The params array is built on each call. Contains here is the LINQ overload taking an ordinal
    /// comparer, so matching is exact and case-sensitive. A null value short-circuits to null
    /// before the array is searched.
    /// </summary>
    private static string? IsOneOf(
        string? value,
        params string[] allowed) =>
        value is not null && allowed.Contains(value, StringComparer.Ordinal)
            ? value
            : null;
}
