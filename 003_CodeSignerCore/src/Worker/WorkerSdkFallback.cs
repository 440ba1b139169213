/*
 * Records shaped for JSON that describe an optional fallback SDK candidate by path, versions,
 * publisher, company, product and SHA-256 hash. Attributes fix the JSON property names.
 */
using System.Text.Json.Serialization;

namespace CodeSigner.Core.Worker;

public sealed record WorkerSdkCandidateIdentity(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("sdkVersion")] string SdkVersion,
    [property: JsonPropertyName("productVersion")] string ProductVersion,
    [property: JsonPropertyName("publisher")] string Publisher,
    [property: JsonPropertyName("companyName")] string CompanyName,
    [property: JsonPropertyName("productName")] string ProductName,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// Disabled is one shared instance with fallback off and no candidate.
/// </summary>
public sealed record WorkerSdkFallback(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("candidate")] WorkerSdkCandidateIdentity? Candidate)
{
    public static WorkerSdkFallback Disabled { get; } = new(false, null);
}
