/*
 * Builds a flat, string-keyed record from a signing runtime event plus an export context. Raw
 * event fields are copied as they are. For most context fields, the value is run through
 * SigningDiagnosticVocabulary first, and the event's own field is used when that returns null.
 * Sizes, counts, provider type and key spec lose negative values. Algorithm lists and verification
 * state are kept only if they match a fixed set. The timestamp URI is reduced to a lower-cased
 * scheme and a redacted host.
 */
using System;
using System.Collections.Generic;
using CodeSigner.Core.Diagnostics;

namespace CodeSigner.App.Services;

public static class SigningDiagnosticExportProjection
{
  /// <summary>
  /// Each call returns a new dictionary, so callers never share one result between exports.
  /// </summary>
  public static IReadOnlyDictionary<string, object?> Create(
    SigningRuntimeEvent runtimeEvent,
    SigningDiagnosticExportContext context)
  {
    // Both arguments are checked before any field is read, so a null argument throws
    // ArgumentNullException instead of giving a partial record.
    ArgumentNullException.ThrowIfNull(runtimeEvent);
    ArgumentNullException.ThrowIfNull(context);
    // The null-conditional chain gives null when there is no timestamp URI, and that null then
    // fails the scheme test below as well.
    var timestampScheme = context.TimestampUri?.Scheme.ToLowerInvariant();
    // Any scheme other than http or https, such as "ftp", is exported as null and not as its real
    // value.
    if (timestampScheme is not ("http" or "https"))
    {
      timestampScheme = null;
    }
    // IdnHost gives the ASCII (punycode) form of an internationalized host. It is lower-cased and
    // then redacted with a cap of 253 characters, the length limit of a DNS name.
    var timestampHost = context.TimestampUri is not null
      ? SigningDiagnosticRedactor.RedactText(context.TimestampUri.IdnHost.ToLowerInvariant(), 253)
      : null;
    // Keys use ordinal comparison, so lookups must match the exact case. hresultClass and
    // exitClass fall back in three steps: the normalized context value, then the event's stored
    // class, then a class derived from the raw HResult or worker exit code.
    return new Dictionary<string, object?>(StringComparer.Ordinal)
    {
      ["schemaVersion"] = 3,
      ["timestampUtc"] = runtimeEvent.TimestampUtc.ToUniversalTime(),
      ["event"] = runtimeEvent.Event,
      ["itemId"] = runtimeEvent.ItemId,
      ["processId"] = runtimeEvent.ProcessId,
      ["detail"] = runtimeEvent.Detail,
      ["operationId"] = runtimeEvent.OperationId,
      ["diagnosticId"] = runtimeEvent.DiagnosticId,
      ["diagnosticPhase"] = runtimeEvent.DiagnosticPhase,
      ["diagnosticLeg"] = runtimeEvent.DiagnosticLeg,
      ["digestAlgorithm"] = runtimeEvent.DigestAlgorithm,
      ["appendSignature"] = runtimeEvent.AppendSignature,
      ["nativeCall"] = runtimeEvent.NativeCall,
      ["signerSignEx3Flags"] = runtimeEvent.SignerSignEx3Flags,
      ["nativeReasonCode"] = runtimeEvent.NativeReasonCode,
      ["hresult"] = runtimeEvent.HResult,
      ["hresultHex"] = runtimeEvent.HResultHex,
      ["hresultSymbol"] = runtimeEvent.HResultSymbol,
      ["hresultOrigin"] = runtimeEvent.HResultOrigin,
      ["legElapsedMilliseconds"] = runtimeEvent.LegElapsedMilliseconds,
      ["workerProtocolVersion"] = runtimeEvent.WorkerProtocolVersion,
      ["workerExitCode"] = runtimeEvent.WorkerExitCode,
      ["workerStderrTail"] = runtimeEvent.WorkerStderrTail,
      ["workerStderrTruncated"] = runtimeEvent.WorkerStderrTruncated,
      ["failureSummary"] = runtimeEvent.FailureSummary,
      ["responseCode"] = runtimeEvent.ResponseCode,
      ["subject"] = runtimeEvent.Subject,
      ["capability"] = runtimeEvent.Capability,
      ["engine"] = runtimeEvent.Engine,
      ["verification"] = runtimeEvent.Verification,
      ["detectedFormat"] = SigningDiagnosticVocabulary.Subject(context.DetectedFormat) ?? runtimeEvent.DetectedFormat,
      ["contentProbeResult"] = SigningDiagnosticVocabulary.ContentProbeResult(context.ContentProbeResult) ?? runtimeEvent.ContentProbeResult,
      ["requestedPolicy"] = SigningDiagnosticVocabulary.Policy(context.RequestedPolicy) ?? runtimeEvent.RequestedPolicy,
      ["effectivePolicy"] = SigningDiagnosticVocabulary.Policy(context.EffectivePolicy) ?? runtimeEvent.EffectivePolicy,
      ["selectedEngine"] = SigningDiagnosticVocabulary.Engine(context.SelectedEngine) ?? runtimeEvent.SelectedEngine,
      ["legacyFallbackAttempt"] = context.LegacyFallbackAttempt ?? runtimeEvent.LegacyFallbackAttempt,
      ["sdkSignToolAvailable"] = context.SdkSignToolAvailable ?? runtimeEvent.SdkSignToolAvailable,
      ["sdkSignToolVersion"] = SigningDiagnosticVocabulary.SdkVersion(context.SdkSignToolVersion) ?? runtimeEvent.SdkSignToolVersion,
      ["sdkSignToolPathStatus"] = SigningDiagnosticVocabulary.SdkPathStatus(context.SdkSignToolPathStatus) ?? runtimeEvent.SdkSignToolPathStatus,
      ["powerShellBridgeAvailability"] = SigningDiagnosticVocabulary.PowerShellBridgeAvailability(context.PowerShellBridgeAvailability) ?? runtimeEvent.PowerShellBridgeAvailability,
      ["providerFamily"] = SigningDiagnosticVocabulary.ProviderFamily(context.ProviderFamily) ?? runtimeEvent.ProviderFamily,
      ["structuredStage"] = SigningDiagnosticVocabulary.Stage(context.StructuredStage) ?? runtimeEvent.StructuredStage,
      ["hresultClass"] = SigningDiagnosticVocabulary.ResultClass(context.HResultClass) ?? runtimeEvent.HResultClass ?? SigningDiagnosticVocabulary.HResultClass(runtimeEvent.HResult),
      ["exitClass"] = SigningDiagnosticVocabulary.ResultClass(context.ExitClass) ?? runtimeEvent.ExitClass ?? SigningDiagnosticVocabulary.ExitClass(runtimeEvent.WorkerExitCode),
      ["finalVerification"] = SigningDiagnosticVocabulary.FinalVerification(context.FinalVerification) ?? runtimeEvent.FinalVerification,
      ["diagnosticLogFileName"] = SigningDiagnosticRedactor.RedactFileName(context.DiagnosticLogPath, 255),
      ["sourceSizeBytes"] = NonNegative(context.SourceSizeBytes),
      ["stagedSizeBytes"] = NonNegative(context.StagedSizeBytes),
      ["signatureCountBefore"] = NonNegative(context.SignatureCountBefore),
      ["signatureCountAfter"] = NonNegative(context.SignatureCountAfter),
      ["signatureAlgorithmsBefore"] = SignatureAlgorithms(context.SignatureAlgorithmsBefore),
      ["signatureAlgorithmsAfter"] = SignatureAlgorithms(context.SignatureAlgorithmsAfter),
      ["verificationState"] = VerificationState(context.VerificationState),
      ["providerName"] = SigningDiagnosticRedactor.RedactText(context.ProviderName, 256),
      ["providerType"] = NonNegative(context.ProviderType),
      ["keySpec"] = NonNegative(context.KeySpec),
      ["timestampScheme"] = timestampScheme,
      ["timestampHost"] = timestampHost
    };
  }

  /// <summary>
  /// A null input fails the pattern and stays null. For example, -1 becomes null, while 0 is kept.
  /// </summary>
  private static long? NonNegative(long? value) => value is >= 0 ? value : null;

  /// <summary>
  /// Same rule as the long overload, used for the int-valued context fields provider type and key
  /// spec.
  /// </summary>
  private static int? NonNegative(int? value) => value is >= 0 ? value : null;

  /// <summary>
  /// The match is exact and case-sensitive, so "SHA256" or "sha256,sha1" are exported as null.
  /// </summary>
  private static string? SignatureAlgorithms(string? value) =>
    value is "sha1" or "sha256" or "sha1,sha256" ? value : null;

  /// <summary>
  /// Any state outside these four exact strings, including a different case, becomes null.
  /// </summary>
  private static string? VerificationState(string? value) =>
    value is "not_started" or "passed" or "failed" or "not_available" ? value : null;
}
