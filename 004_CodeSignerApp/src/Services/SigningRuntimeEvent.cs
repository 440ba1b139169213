/*
 * Holds one immutable signing diagnostic event as a sealed positional record, whose primary
 * constructor is also the JSON deserialisation entry point and whose generated properties carry
 * the serialised field names. The first six parameters have no defaults, so every caller must
 * supply schema version, timestamp, event, item id, process id and detail; ProcessId is nullable
 * but still has to be passed. All later parameters are optional. Because it is a record, two
 * events compare equal only when every one of these values matches.
 */
using System;
using System.Text.Json.Serialization;

namespace CodeSigner.App.Services;

/// <summary>
/// The method target puts JsonConstructor on the primary constructor, and each property target
/// moves its attribute onto the generated property, where System.Text.Json reads it. Only reason,
/// repairEligible, nativeErrorCode, exitCode, phase, check, action and outcome are dropped when
/// null. Other nullable fields are written as JSON null unless the serializer options change that.
/// WorkerStderrTruncated is a plain bool, so it is always written. For example, an event built with
/// only the six required values omits "reason" but writes "operationId": null and
/// "workerStderrTruncated": false.
/// </summary>
[method: JsonConstructor]
public sealed record SigningRuntimeEvent(
    [property: JsonPropertyName("schemaVersion")]
    int SchemaVersion,
    [property: JsonPropertyName("timestampUtc")]
    DateTimeOffset TimestampUtc,
    [property: JsonPropertyName("event")]
    string Event,
    [property: JsonPropertyName("itemId")]
    string ItemId,
    [property: JsonPropertyName("processId")]
    int? ProcessId,
    [property: JsonPropertyName("detail")]
    string Detail,
    [property: JsonPropertyName("reason")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Reason = null,
    [property: JsonPropertyName("repairEligible")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? RepairEligible = null,
    [property: JsonPropertyName("hresult")]
    int? HResult = null,
    [property: JsonPropertyName("nativeErrorCode")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? NativeErrorCode = null,
    [property: JsonPropertyName("exitCode")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? ExitCode = null,
    [property: JsonPropertyName("operationId")]
    string? OperationId = null,
    [property: JsonPropertyName("diagnosticId")]
    string? DiagnosticId = null,
    [property: JsonPropertyName("diagnosticPhase")]
    string? DiagnosticPhase = null,
    [property: JsonPropertyName("diagnosticLeg")]
    string? DiagnosticLeg = null,
    [property: JsonPropertyName("digestAlgorithm")]
    string? DigestAlgorithm = null,
    [property: JsonPropertyName("appendSignature")]
    bool? AppendSignature = null,
    [property: JsonPropertyName("nativeCall")]
    string? NativeCall = null,
    [property: JsonPropertyName("signerSignEx3Flags")]
    int? SignerSignEx3Flags = null,
    [property: JsonPropertyName("nativeReasonCode")]
    string? NativeReasonCode = null,
    [property: JsonPropertyName("hresultHex")]
    string? HResultHex = null,
    [property: JsonPropertyName("hresultSymbol")]
    string? HResultSymbol = null,
    [property: JsonPropertyName("hresultOrigin")]
    string? HResultOrigin = null,
    [property: JsonPropertyName("legElapsedMilliseconds")]
    long? LegElapsedMilliseconds = null,
    [property: JsonPropertyName("workerProtocolVersion")]
    int? WorkerProtocolVersion = null,
    [property: JsonPropertyName("workerExitCode")]
    int? WorkerExitCode = null,
    [property: JsonPropertyName("workerStderrTail")]
    string? WorkerStderrTail = null,
    [property: JsonPropertyName("workerStderrTruncated")]
    bool WorkerStderrTruncated = false,
    [property: JsonPropertyName("failureSummary")]
    string? FailureSummary = null,
    [property: JsonPropertyName("responseCode")]
    string? ResponseCode = null,
    [property: JsonPropertyName("subject")]
    string? Subject = null,
    [property: JsonPropertyName("capability")]
    string? Capability = null,
    [property: JsonPropertyName("engine")]
    string? Engine = null,
    [property: JsonPropertyName("verification")]
    string? Verification = null,
    [property: JsonPropertyName("detectedFormat")]
    string? DetectedFormat = null,
    [property: JsonPropertyName("contentProbeResult")]
    string? ContentProbeResult = null,
    [property: JsonPropertyName("requestedPolicy")]
    string? RequestedPolicy = null,
    [property: JsonPropertyName("effectivePolicy")]
    string? EffectivePolicy = null,
    [property: JsonPropertyName("selectedEngine")]
    string? SelectedEngine = null,
    [property: JsonPropertyName("legacyFallbackAttempt")]
    bool? LegacyFallbackAttempt = null,
    [property: JsonPropertyName("sdkSignToolAvailable")]
    bool? SdkSignToolAvailable = null,
    [property: JsonPropertyName("sdkSignToolVersion")]
    string? SdkSignToolVersion = null,
    [property: JsonPropertyName("sdkSignToolPathStatus")]
    string? SdkSignToolPathStatus = null,
    [property: JsonPropertyName("powerShellBridgeAvailability")]
    string? PowerShellBridgeAvailability = null,
    [property: JsonPropertyName("providerFamily")]
    string? ProviderFamily = null,
    [property: JsonPropertyName("structuredStage")]
    string? StructuredStage = null,
    [property: JsonPropertyName("hresultClass")]
    string? HResultClass = null,
    [property: JsonPropertyName("exitClass")]
    string? ExitClass = null,
    [property: JsonPropertyName("finalVerification")]
    string? FinalVerification = null,
    [property: JsonPropertyName("phase")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Phase = null,
    [property: JsonPropertyName("check")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Check = null,
    [property: JsonPropertyName("action")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Action = null,
    [property: JsonPropertyName("outcome")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Outcome = null);
