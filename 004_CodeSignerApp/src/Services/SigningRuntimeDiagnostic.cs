/*
 * Builds one sanitized diagnostic record for a signing run from one of three sources: a signing
 * helper's WorkerResponse, a helper launch diagnostic, or an output-save failure. Each factory
 * fills only the fields its source provides and leaves the rest null. FromWorkerResponse maps
 * names through SigningDiagnosticVocabulary and derives a failure summary and a final verification
 * state. Redact is a separate step: it returns a copy where identifiers must match a fixed format,
 * enum-like strings must be in allowed sets, and free text and stderr go through
 * SigningDiagnosticRedactor.
 */
using CodeSigner.Core.Diagnostics;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using System.Text;

namespace CodeSigner.App.Services;

/// <summary>
/// Every parameter is optional, so a factory sets only the fields it knows. Redact copies the
/// record with `with`, so any member it does not list (AppendSignature, WorkerExitCode,
/// LegacyFallbackAttempt, SdkSignToolAvailable) keeps its value unchanged.
/// </summary>
public sealed record SigningRuntimeDiagnostic(
    string? OperationId = null,
    string? DiagnosticId = null,
    string? DiagnosticPhase = null,
    string? DiagnosticLeg = null,
    string? DigestAlgorithm = null,
    bool? AppendSignature = null,
    string? NativeCall = null,
    int? SignerSignEx3Flags = null,
    string? NativeReasonCode = null,
    int? HResult = null,
    string? HResultSymbol = null,
    string? HResultOrigin = null,
    long? LegElapsedMilliseconds = null,
    int? WorkerProtocolVersion = null,
    int? WorkerExitCode = null,
    string? WorkerStderrTail = null,
    bool WorkerStderrTruncated = false,
    string? FailureSummary = null,
    string? ResponseCode = null,
    string? Subject = null,
    string? Capability = null,
    string? Engine = null,
    string? Verification = null,
    string? DetectedFormat = null,
    string? ContentProbeResult = null,
    string? RequestedPolicy = null,
    string? EffectivePolicy = null,
    string? SelectedEngine = null,
    bool? LegacyFallbackAttempt = null,
    bool? SdkSignToolAvailable = null,
    string? SdkSignToolVersion = null,
    string? SdkSignToolPathStatus = null,
    string? PowerShellBridgeAvailability = null,
    string? ProviderFamily = null,
    string? StructuredStage = null,
    string? HResultClass = null,
    string? ExitClass = null,
    string? FinalVerification = null)
{
    /// <summary>
    /// Always reports the OutputSaveFailed reason with origin "managed" and a fixed summary that
    /// asks the user to pick another output location. The hResult may be null, and it is passed to
    /// HResultClass as given.
    /// </summary>
    public static SigningRuntimeDiagnostic FromOutputSaveFailure(int? hResult, string operationId) => new(
        OperationId: operationId,
        NativeReasonCode: "OutputSaveFailed",
        HResult: hResult,
        HResultOrigin: "managed",
        FailureSummary: "输出文件保存失败（OutputSaveFailed），请更改输出位置",
        HResultClass: SigningDiagnosticVocabulary.HResultClass(hResult));

    /// <summary>
    /// The optional plan JSON is used only for the requested and effective policy fields. Both stay
    /// null when the JSON is null, empty or whitespace.
    /// </summary>
    public static SigningRuntimeDiagnostic FromWorkerResponse(
        WorkerResponse response,
        string? workerStderrTail = null,
        bool workerStderrTruncated = false,
        string? signingPlanJson = null)
    {
        ArgumentNullException.ThrowIfNull(response);

        SigningPlan? plan = null;
        if (!string.IsNullOrWhiteSpace(signingPlanJson))
        {
            // Only the Value of the parse result is read. The outcome of a parse that fails
            // depends on SigningPlanJson.
            plan = SigningPlanJson.Parse(signingPlanJson).Value;
        }

        var subject = SigningDiagnosticVocabulary.Subject(response.Subject);
        var capability = SigningDiagnosticVocabulary.Capability(response.Capability);
        var engine = SigningDiagnosticVocabulary.Engine(response.Engine);
        var verification = SigningDiagnosticVocabulary.Verification(response.Verification);
        var requestedPolicy = plan is null ? null : SigningDiagnosticVocabulary.Policy(plan.RequestedMode);
        var effectivePolicy = plan is null ? null : SigningDiagnosticVocabulary.Policy(plan.EffectiveMode);
        // A run counts as passed only when Success is true and Code is exactly "signed". Otherwise
        // it is "failed" if the run reached the verifying phase or the verifier disagreed, and
        // "not_started" in every other case. Example: Success true, Code "cancelled", phase
        // "signing_primary" gives not_started.
        var finalVerification = response.Success && response.Code == "signed"
            ? "passed"
            : response.DiagnosticPhase == "verifying" || response.Code == "verifier_disagreement"
                ? "failed"
                : "not_started";

        // DetectedFormat repeats the mapped subject and SelectedEngine repeats the mapped engine.
        // ContentProbeResult is "validated" only when both subject and capability map to non-null
        // values. WorkerExitCode is left unset and ExitClass is fixed to "not_available".
        return new SigningRuntimeDiagnostic(
            OperationId: response.OperationId,
            DiagnosticId: response.DiagnosticId,
            DiagnosticPhase: response.DiagnosticPhase,
            DiagnosticLeg: response.DiagnosticLeg,
            DigestAlgorithm: response.DigestAlgorithm,
            AppendSignature: response.AppendSignature,
            NativeCall: response.NativeCall,
            SignerSignEx3Flags: response.SignerSignEx3Flags,
            NativeReasonCode: response.NativeReasonCode,
            HResult: response.HResult,
            HResultSymbol: response.HResultSymbol,
            HResultOrigin: response.HResultOrigin,
            LegElapsedMilliseconds: response.LegElapsedMilliseconds,
            WorkerProtocolVersion: response.ProtocolVersion,
            WorkerStderrTail: workerStderrTail,
            WorkerStderrTruncated: workerStderrTruncated,
            FailureSummary: FormatFailureSummary(response),
            ResponseCode: response.Code,
            Subject: subject,
            Capability: capability,
            Engine: engine,
            Verification: verification,
            DetectedFormat: subject,
            ContentProbeResult: subject is not null && capability is not null ? "validated" : null,
            RequestedPolicy: requestedPolicy,
            EffectivePolicy: effectivePolicy,
            SelectedEngine: engine,
            LegacyFallbackAttempt: response.LegacyFallbackAttempted,
            ProviderFamily: SigningDiagnosticVocabulary.ProviderFamilyForEngine(engine),
            StructuredStage: response.DiagnosticPhase,
            HResultClass: SigningDiagnosticVocabulary.HResultClass(response.HResult),
            ExitClass: "not_available",
            FinalVerification: finalVerification);
    }

    /// <summary>
    /// A launch diagnostic counts as a failure whenever its Reason is not Success. Only then do the
    /// phase, the stage and a summary joined with the ReasonCode get set.
    /// </summary>
    public static SigningRuntimeDiagnostic FromWorkerLaunchDiagnostic(
        WorkerLaunchDiagnostic diagnostic,
        string? operationId = null)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);

        var managedFailure = diagnostic.Reason != WorkerLaunchReason.None;
        return new SigningRuntimeDiagnostic(
            OperationId: operationId,
            DiagnosticPhase: managedFailure ? "worker_bridge" : null,
            NativeReasonCode: null,
            HResult: diagnostic.HResult,
            HResultOrigin: diagnostic.HResult is null ? null : "worker_bridge",
            WorkerExitCode: diagnostic.ExitCode,
            WorkerStderrTail: diagnostic.WorkerStderrTail,
            WorkerStderrTruncated: diagnostic.WorkerStderrTruncated,
            FailureSummary: managedFailure ? "Worker 通信失败 / " + diagnostic.ReasonCode : null,
            HResultClass: SigningDiagnosticVocabulary.HResultClass(diagnostic.HResult),
            ExitClass: SigningDiagnosticVocabulary.ExitClass(diagnostic.ExitCode),
            StructuredStage: managedFailure ? "worker_bridge" : null,
            FinalVerification: "not_available");
    }

    /// <summary>
    /// Returns a new record and leaves this one untouched. A value that fails its check becomes
    /// null instead of being kept.
    /// </summary>
    internal SigningRuntimeDiagnostic Redact()
    {
        // The stderr tail is redacted as UTF-8 bytes. A null tail becomes a null value that is not
        // marked truncated.
        var stderr = WorkerStderrTail is null
            ? new RedactedDiagnosticText(null, false)
            : SigningDiagnosticRedactor.RedactWorkerStderrTail(Encoding.UTF8.GetBytes(WorkerStderrTail));
        // The HRESULT is carried over unchanged; it is the only numeric code here with no range
        // check.
        var hResult = HResult;

        var diagnostic = this with
        {
            OperationId = IsLowerHexIdentifier(OperationId) ? OperationId : null,
            DiagnosticId = IsLowerHexIdentifier(DiagnosticId) ? DiagnosticId : null,
            DiagnosticPhase = IsOneOf(
                DiagnosticPhase,
                "signing_primary",
                "signing_secondary",
                "verifying",
                "worker_bridge"),
            DiagnosticLeg = IsOneOf(DiagnosticLeg, "primary", "secondary"),
            DigestAlgorithm = IsOneOf(DigestAlgorithm, "sha1", "sha256"),
            NativeCall = IsOneOf(NativeCall, "SignerSignEx3"),
            SignerSignEx3Flags = SignerSignEx3Flags is < 0 ? null : SignerSignEx3Flags,
            NativeReasonCode = SigningDiagnosticRedactor.RedactText(NativeReasonCode, 512),
            HResult = hResult,
            HResultSymbol = SigningDiagnosticRedactor.RedactText(HResultSymbol, 64),
            HResultOrigin = IsOneOf(HResultOrigin, "native", "managed", "worker_bridge"),
            LegElapsedMilliseconds = LegElapsedMilliseconds is < 0L ? null : LegElapsedMilliseconds,
            WorkerProtocolVersion = WorkerProtocolVersion == WorkerProtocol.ProtocolVersion
                ? WorkerProtocolVersion
                : null,
            WorkerStderrTail = stderr.Value,
            WorkerStderrTruncated = WorkerStderrTail is not null && (WorkerStderrTruncated || stderr.Truncated),
            FailureSummary = SigningDiagnosticRedactor.RedactText(FailureSummary, 512),
            ResponseCode = SigningDiagnosticVocabulary.ResponseCode(ResponseCode),
            Subject = SigningDiagnosticVocabulary.Subject(Subject),
            Capability = SigningDiagnosticVocabulary.Capability(Capability),
            Engine = SigningDiagnosticVocabulary.Engine(Engine),
            Verification = SigningDiagnosticVocabulary.Verification(Verification),
            DetectedFormat = SigningDiagnosticVocabulary.Subject(DetectedFormat),
            ContentProbeResult = SigningDiagnosticVocabulary.ContentProbeResult(ContentProbeResult),
            RequestedPolicy = SigningDiagnosticVocabulary.Policy(RequestedPolicy),
            EffectivePolicy = SigningDiagnosticVocabulary.Policy(EffectivePolicy),
            SelectedEngine = SigningDiagnosticVocabulary.Engine(SelectedEngine),
            SdkSignToolVersion = SigningDiagnosticVocabulary.SdkVersion(SdkSignToolVersion),
            SdkSignToolPathStatus = SigningDiagnosticVocabulary.SdkPathStatus(SdkSignToolPathStatus),
            PowerShellBridgeAvailability = SigningDiagnosticVocabulary.PowerShellBridgeAvailability(PowerShellBridgeAvailability),
            ProviderFamily = SigningDiagnosticVocabulary.ProviderFamily(ProviderFamily),
            StructuredStage = SigningDiagnosticVocabulary.Stage(StructuredStage),
            HResultClass = SigningDiagnosticVocabulary.ResultClass(HResultClass),
            ExitClass = SigningDiagnosticVocabulary.ResultClass(ExitClass),
            FinalVerification = SigningDiagnosticVocabulary.FinalVerification(FinalVerification)
        };

        return diagnostic;
    }

    /// <summary>
    /// Precedence matters here. The UnsupportedKeyAlgorithm reason wins first, then a known
    /// response code, then the specific secondary SHA-256 append failure, and finally a summary
    /// based on the phase.
    /// </summary>
    private static string FormatFailureSummary(WorkerResponse response)
    {
        if (string.Equals(response.NativeReasonCode, "UnsupportedKeyAlgorithm", StringComparison.Ordinal))
        {
            return "密钥算法不受 PE 签名引擎支持，符合自动 PE 恢复条件";
        }

        // The two `when` guards apply only to the windowsSip engine. For example,
        // "native_signing_failed" from another engine yields null here and falls through to the
        // phase checks below.
        var message = response.Code switch
        {
            "windows_powershell_unavailable" => "Windows PowerShell 5.1 签名桥不可用",
            "windows_powershell_execution_denied" => "Windows PowerShell 5.1 签名桥被系统策略阻止",
            "windows_sip_unavailable" => "此格式没有可用的 Windows 签名处理程序",
            "secure_sip_publication_unavailable" => "当前系统无法安全发布 SIP 签名结果",
            "package_incompatible" => "应用包结构或摘要策略不兼容",
            "certificate_mismatch" => "证书主题与应用包发布者不匹配",
            "certificate_not_found" => "未找到所选签名证书",
            "certificate_has_no_private_key" => "所选证书没有可用私钥",
            "existing_signature_rejected" => "现有签名状态不允许覆盖",
            "provider_cancelled" => "签名提供程序操作已取消",
            "timestamp_unavailable" => "RFC 3161 时间戳不可用",
            "verifier_disagreement" => "最终签名验证失败",
            "invalid_bridge_response" => "Windows 签名桥返回无效结果",
            "native_signing_failed" when response.Engine == "windowsSip" =>
                "Windows 签名处理程序执行失败",
            "original_changed" => "原始文件在签名期间发生变更",
            "cancelled" => "签名操作已取消",
            "invalid_input" => "签名输入无效",
            "handler_failure" when response.Engine == "windowsSip" =>
                "Windows 签名处理程序发生故障",
            _ => null
        };

        if (message is not null)
        {
            return message;
        }

        // All five conditions must hold for this case: secondary phase and leg, sha256, appending,
        // and the SignerSignEx3 call. Missing any one of them drops to the generic phase summary.
        if (response.DiagnosticPhase == "signing_secondary" &&
            response.DiagnosticLeg == "secondary" &&
            response.DigestAlgorithm == "sha256" &&
            response.AppendSignature == true &&
            response.NativeCall == "SignerSignEx3")
        {
            return $"追加 SHA-256 签名失败 / SignerSignEx3 / {FormatHResult(response.HResult, response.HResultSymbol)}";
        }

        // Only the primary-signing summary includes the HRESULT. Example: phase signing_primary,
        // HResult -1 and no symbol ends with "/ 0xFFFFFFFF". Any unknown or null phase gets the
        // plain signing-failed text.
        var generic = response.DiagnosticPhase switch
        {
            "signing_primary" => $"SHA-1 主签名失败 / {FormatHResult(response.HResult, response.HResultSymbol)}",
            "verifying" => "最终签名验证失败",
            "worker_bridge" => "Worker 通信失败",
            _ => "签名失败"
        };

        return generic;
    }

    /// <summary>
    /// Returns a fixed "not provided" text when no HRESULT is given. Otherwise it returns eight
    /// uppercase hex digits, followed by the symbol in parentheses when the symbol is not blank.
    /// </summary>
    private static string FormatHResult(int? hResult, string? symbol)
    {
        if (!hResult.HasValue)
        {
            return "HRESULT 未提供";
        }

        // The unchecked cast turns a negative int into its two's-complement bit pattern. That is
        // how -1 prints as FFFFFFFF instead of with a minus sign.
        var uint32 = unchecked((uint)hResult.Value);
        var formatted = $"0x{uint32:X8}";
        return string.IsNullOrWhiteSpace(symbol) ? formatted : formatted + " (" + symbol + ")";
    }

    /// <summary>
    /// Accepts exactly 32 characters from 0-9 and a-f. Uppercase hex, a null value or any other
    /// length is rejected.
    /// </summary>
    private static bool IsLowerHexIdentifier(string? value) =>
        value is { Length: 32 } && value.All(character =>
            character is >= 'a' and <= 'f' or >= '0' and <= '9');

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "SHA256" fails against "sha256". Null
    /// input, or a value outside the allowed list, returns null.
    /// </summary>
    private static string? IsOneOf(string? value, params string[] allowed) =>
        value is not null && allowed.Contains(value, StringComparer.Ordinal) ? value : null;
}
