/*
 * Defines the JSON request record sent to the signing worker, with property names fixed by
 * attributes. Convenience constructors chain toward the primary constructor. The eight-argument
 * overload parses the signing plan once into a WorkerSigningContract, then spreads its subject,
 * capability, engine and verification into separate properties, with SDK fallback set to Disabled.
 */
using System.Text.Json.Serialization;

namespace CodeSigner.Core.Worker;

/// <summary>
/// The attribute makes System.Text.Json deserialize through this primary constructor, matching each
/// parameter to its JSON property name.
/// </summary>
[method: JsonConstructor]
public sealed record WorkerRequest(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("originalPath")] string OriginalPath,
    [property: JsonPropertyName("stagedPath")] string StagedPath,
    [property: JsonPropertyName("signingPlanJson")] string SigningPlanJson,
    [property: JsonPropertyName("stagingOwnerPid")] int StagingOwnerPid,
    [property: JsonPropertyName("stagingOwnerStartUtc")] DateTimeOffset StagingOwnerStartUtc,
    [property: JsonPropertyName("operationId")] string? OperationId,
    [property: JsonPropertyName("subject")] string? Subject,
    [property: JsonPropertyName("capability")] string? Capability,
    [property: JsonPropertyName("engine")] string? Engine,
    [property: JsonPropertyName("verification")] string? Verification,
    [property: JsonPropertyName("sdkFallback")] WorkerSdkFallback? SdkFallback = null)
{
    /// <summary>
    /// Only command and staged path are set. The paths and plan are empty, PID is 0, start time is
    /// default, and every optional field, SdkFallback included, is null rather than Disabled.
    /// </summary>
    public WorkerRequest(int protocolVersion, string command, string stagedPath)
        : this(protocolVersion, command, string.Empty, stagedPath, string.Empty, 0, default, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// This passes a null operation id, so the signing fields are still derived from the plan JSON.
    /// </summary>
    public WorkerRequest(
        int protocolVersion,
        string command,
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc)
        : this(protocolVersion, command, originalPath, stagedPath, signingPlanJson, stagingOwnerPid, stagingOwnerStartUtc, null)
    {
    }

    /// <summary>
    /// Unlike the three-argument form, SdkFallback here is WorkerSdkFallback.Disabled, not null.
    /// </summary>
    public WorkerRequest(
        int protocolVersion,
        string command,
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        string? operationId)
        : this(protocolVersion, command, originalPath, stagedPath, signingPlanJson, stagingOwnerPid, stagingOwnerStartUtc, operationId, WorkerSigningContract.FromSigningPlanJson(signingPlanJson), WorkerSdkFallback.Disabled)
    {
    }

    /// <summary>
    /// This takes the already-parsed contract so FromSigningPlanJson runs once while its four
    /// values fill separate parameters.
    /// </summary>
    private WorkerRequest(
        int protocolVersion,
        string command,
        string originalPath,
        string stagedPath,
        string signingPlanJson,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        string? operationId,
        WorkerSigningContract contract,
        WorkerSdkFallback sdkFallback)
        : this(protocolVersion, command, originalPath, stagedPath, signingPlanJson, stagingOwnerPid, stagingOwnerStartUtc, operationId, contract.Subject, contract.Capability, contract.Engine, contract.Verification, sdkFallback)
    {
    }
}
