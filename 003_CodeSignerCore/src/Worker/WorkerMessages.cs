using System.Text.Json.Serialization;

namespace CodeSigner.Core.Worker;

/// <summary>
/// Represents one versioned progress message. <c>Phase</c> is the sole authoritative worker
/// state machine. <c>Subject</c>, <c>Capability</c>, <c>Engine</c>, and <c>Verification</c> are
/// optional observation snapshots, not independent or prioritized state machines.
/// </summary>
/// <param name="ProtocolVersion">Versioned worker protocol number for this message.</param>
/// <param name="Phase">Sole authoritative worker state-machine phase token.</param>
/// <param name="Subject">Optional subject snapshot; not authoritative for state order.</param>
/// <param name="Capability">Optional capability observation; not authoritative for state order.</param>
/// <param name="Engine">Optional engine observation; not authoritative for state order.</param>
/// <param name="Verification">Optional verification observation; not authoritative for state order.</param>
public sealed record WorkerProgress(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("subject")] string? Subject = null,
    [property: JsonPropertyName("capability")] string? Capability = null,
    [property: JsonPropertyName("engine")] string? Engine = null,
    [property: JsonPropertyName("verification")] string? Verification = null);

/// <summary>
/// Represents the one complete terminal worker result.
/// </summary>
/// <remarks>
/// <para><c>Outcome</c>, <c>Route</c>, and <c>Failure</c> are authoritative for signing control flow.</para>
/// </remarks>
/// <param name="ProtocolVersion">Versioned worker protocol number for the terminal result.</param>
/// <param name="Success">True only when the requested outcome completed without failure.</param>
/// <param name="Code">Human-readable compatibility code.</param>
/// <param name="HResult">Optional completed-leg result value, when applicable.</param>
/// <param name="FailedLegIndex">Optional index of the failed verification or signing leg.</param>
/// <param name="OriginalSha256">Digest of the original package, when known.</param>
/// <param name="StagedSha256">Digest of the staged package, when known.</param>
/// <param name="OperationId">Opaque operation identifier.</param>
/// <param name="DiagnosticId">Private diagnostic root identifier.</param>
/// <param name="DiagnosticPhase">Private diagnostic phase token.</param>
/// <param name="DiagnosticLeg">Private diagnostic leg token.</param>
/// <param name="DigestAlgorithm">Digest algorithm selected for a signing leg, when known.</param>
/// <param name="AppendSignature">True for AppendSignature legs, false for primary signing legs.</param>
/// <param name="NativeCall">Wrapped native entry point name, when completed through native code.</param>
/// <param name="SignerSignEx3Flags">Exact SignerSignEx3 flags completed or attempted by native signing.</param>
/// <param name="NativeReasonCode">Native or compatibility reason for the terminal result.</param>
/// <param name="HResultSymbol">Symbolic name for the terminal HResult, when available.</param>
/// <param name="HResultOrigin">Origin of the terminal HResult, where produced.</param>
/// <param name="LegElapsedMilliseconds">Elapsed milliseconds for a completed verification or signing leg.</param>
/// <param name="Subject">Optional subject snapshot associated with the terminal result.</param>
/// <param name="Capability">Optional selected capability snapshot associated with the terminal result.</param>
/// <param name="Engine">Optional selected engine snapshot associated with the terminal result.</param>
/// <param name="Verification">Optional terminal verification snapshot.</param>
/// <param name="LegacyFallbackAttempted">True when the pinned signing leg attempted the legacy fallback.</param>
/// <param name="Outcome">Authoritative signing outcome for this terminal result.</param>
/// <param name="Route">Authoritative leg-engine route for this terminal result.</param>
/// <param name="Failure">Authoritative typed failure when the outcome or operation was not completed.</param>
public sealed record WorkerResponse(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("hresult")] int? HResult = null,
    [property: JsonPropertyName("failedLegIndex")] int? FailedLegIndex = null,
    [property: JsonPropertyName("originalSha256")] string? OriginalSha256 = null,
    [property: JsonPropertyName("stagedSha256")] string? StagedSha256 = null,
    [property: JsonPropertyName("operationId")] string? OperationId = null,
    [property: JsonPropertyName("diagnosticId")] string? DiagnosticId = null,
    [property: JsonPropertyName("diagnosticPhase")] string? DiagnosticPhase = null,
    [property: JsonPropertyName("diagnosticLeg")] string? DiagnosticLeg = null,
    [property: JsonPropertyName("digestAlgorithm")] string? DigestAlgorithm = null,
    [property: JsonPropertyName("appendSignature")] bool? AppendSignature = null,
    [property: JsonPropertyName("nativeCall")] string? NativeCall = null,
    [property: JsonPropertyName("signerSignEx3Flags")] int? SignerSignEx3Flags = null,
    [property: JsonPropertyName("nativeReasonCode")] string? NativeReasonCode = null,
    [property: JsonPropertyName("hresultSymbol")] string? HResultSymbol = null,
    [property: JsonPropertyName("hresultOrigin")] string? HResultOrigin = null,
    [property: JsonPropertyName("legElapsedMilliseconds")] long? LegElapsedMilliseconds = null,
    [property: JsonPropertyName("subject")] string? Subject = null,
    [property: JsonPropertyName("capability")] string? Capability = null,
    [property: JsonPropertyName("engine")] string? Engine = null,
    [property: JsonPropertyName("verification")] string? Verification = null,
    [property: JsonPropertyName("legacyFallbackAttempted")] bool? LegacyFallbackAttempted = null,
    [property: JsonPropertyName("outcome")] WorkerSigningOutcome? Outcome = null,
    [property: JsonPropertyName("route")] WorkerExecutionRoute? Route = null,
    [property: JsonPropertyName("failure")] WorkerFailureCode? Failure = null);
