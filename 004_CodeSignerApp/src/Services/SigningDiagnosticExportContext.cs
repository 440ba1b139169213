/*
 * Defines an immutable record in which every positional parameter defaults to null, so a caller
 * can name only the details it knows.
 */
using System;

namespace CodeSigner.App.Services;

/// <summary>
/// As a record, instances compare by value, and a with-expression can copy one while adding
/// details. A null field means that detail was never supplied.
/// </summary>
public sealed record SigningDiagnosticExportContext(
    string? DiagnosticLogPath = null,
    long? SourceSizeBytes = null,
    long? StagedSizeBytes = null,
    int? SignatureCountBefore = null,
    int? SignatureCountAfter = null,
    string? SignatureAlgorithmsBefore = null,
    string? SignatureAlgorithmsAfter = null,
    string? VerificationState = null,
    string? ProviderName = null,
    int? ProviderType = null,
    int? KeySpec = null,
    Uri? TimestampUri = null,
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
    string? FinalVerification = null);
