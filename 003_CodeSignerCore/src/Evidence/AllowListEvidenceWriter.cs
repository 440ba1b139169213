/*
 * Serializes one diagnostic record per call. WriteAsync walks the fixed field list in its own
 * order, looks each name up in the caller's dictionary and passes present values to
 * WriteAllowedValue, which picks a JSON token by runtime type. Strings go through
 * RedactAllowedString, which applies a per-field rule: SigningDiagnosticRedactor calls,
 * exact-match vocabularies, a version round-trip check or host-name validation. A null result
 * means the string is rejected. The class keeps no mutable state, and each record is a complete
 * JSON object followed by a line feed.
 */
using System.Text;
using System.Text.Json;
using CodeSigner.Core.Diagnostics;

namespace CodeSigner.Core.Evidence;

public static class AllowListEvidenceWriter
{
    /// <summary>
    /// Output order follows this array, not the candidate dictionary. Candidate keys that are not
    /// listed here are never read, and each lookup uses whatever key comparer the candidate
    /// dictionary was built with.
    /// </summary>
    private static readonly string[] AllowedFields =
    [
        "schemaVersion",
        "timestampUtc",
        "event",
        "itemId",
        "processId",
        "detail",
        "operationId",
        "diagnosticId",
        "diagnosticPhase",
        "diagnosticLeg",
        "appendSignature",
        "nativeCall",
        "signerSignEx3Flags",
        "nativeReasonCode",
        "hresultHex",
        "hresultSymbol",
        "hresultOrigin",
        "legElapsedMilliseconds",
        "workerProtocolVersion",
        "workerStderrTail",
        "workerStderrTruncated",
        "failureSummary",
        "diagnosticLogFileName",
        "sourceSizeBytes",
        "stagedSizeBytes",
        "signatureCountBefore",
        "signatureCountAfter",
        "signatureAlgorithmsBefore",
        "signatureAlgorithmsAfter",
        "verificationState",
        "providerName",
        "providerType",
        "keySpec",
        "timestampScheme",
        "timestampHost",
        "diagnosticMode",
        "failedLegIndex",
        "status",
        "reasonCode",
        "osVersion",
        "osBuild",
        "applicationVersion",
        "publicCertificateSubject",
        "publicCertificateIssuer",
        "publicCertificateThumbprint",
        "publicCertificateSerialNumber",
        "publicCertificateNotBefore",
        "publicCertificateNotAfter",
        "publicCertificateHasPrivateKey",
        "publicCertificateEnhancedKeyUsages",
        "certificateStoreLocation",
        "certificateStoreName",
        "publicKeyAlgorithm",
        "digestAlgorithm",
        "timestampDigestAlgorithm",
        "hresult",
        "workerHealthState",
        "workerLaunchReason",
        "workerRepairEligible",
        "workerHresult",
        "workerNativeErrorCode",
        "workerExitCode",
        "workerRepairOutcome",
        "workerRepairStarted",
        "workerRepairExitCode",
        "workerRepairNativeErrorCode",
        "workerRepairRestartRequired",
        "workerInstallationStatus",
        "workerInstallationDiagnosticCode",
        "sha256",
        "durationMs",
        "lastRuntimeEvent",
        "lastRuntimeEventTimestampUtc",
        "lastRuntimeEventItemId",
        "lastRuntimeEventProcessId",
        "lastRuntimeEventDetail",
        "fileName",
        "fileFormat",
        "fixtureState",
        "project",
        "package",
        "version",
        "count",
        "responseCode",
        "subject",
        "capability",
        "engine",
        "verification",
        "detectedFormat",
        "contentProbeResult",
        "requestedPolicy",
        "effectivePolicy",
        "selectedEngine",
        "legacyFallbackAttempt",
        "sdkSignToolAvailable",
        "sdkSignToolVersion",
        "sdkSignToolPathStatus",
        "powerShellBridgeAvailability",
        "providerFamily",
        "structuredStage",
        "hresultClass",
        "exitClass",
        "finalVerification"
    ];

    /// <summary>
    /// A field missing from the candidate is left out of the object. A field present with a null
    /// value, or with a string its rule rejects, is written as JSON null. Cancellation is checked
    /// only at the flush and the newline write, after the whole object sits in the writer's buffer.
    /// </summary>
    public static async Task WriteAsync(
        Stream destination,
        IReadOnlyDictionary<string, object?> candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(candidate);

        // Non-indented output keeps each record on one physical line, because the writer also
        // escapes control characters such as line feeds inside strings.
        await using var writer = new Utf8JsonWriter(destination, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        foreach (var field in AllowedFields)
        {
            if (!candidate.TryGetValue(field, out var value))
            {
                continue;
            }

            WriteAllowedValue(writer, field, value);
        }

        writer.WriteEndObject();
        // The writer buffers its output, so it must be flushed before the newline goes straight to
        // the stream; otherwise the terminator could land ahead of the object's bytes.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A single line feed ends each record, which makes the output newline-delimited JSON.
        await destination.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Values of any type not matched below, such as float, short, Guid or DateTime, write nothing
    /// at all. The field is then absent from the record rather than null.
    /// </summary>
    private static void WriteAllowedValue(Utf8JsonWriter writer, string field, object? value)
    {
        switch (value)
        {
            case null:
                writer.WriteNull(field);
                break;
            case string text:
                var redacted = RedactAllowedString(field, text);
                if (redacted is null)
                {
                    writer.WriteNull(field);
                }
                else
                {
                    writer.WriteString(field, redacted);
                }

                break;
            case bool boolean:
                writer.WriteBoolean(field, boolean);
                break;
            case int number:
                writer.WriteNumber(field, number);
                break;
            case long number:
                writer.WriteNumber(field, number);
                break;
            // JSON has no literal for NaN or infinity, so such doubles fall through and the field
            // is omitted.
            case double number when double.IsFinite(number):
                writer.WriteNumber(field, number);
                break;
            case decimal number:
                writer.WriteNumber(field, number);
                break;
            // Written as an ISO 8601 string that keeps the offset.
            case DateTimeOffset timestamp:
                writer.WriteString(field, timestamp);
                break;
        }
    }

    /// <summary>
    /// Returns the text to write, or null to reject it. Fields without a specific rule, including
    /// allow-listed ones like hresultSymbol, fall through to the generic RedactText call with 512.
    /// The stderr tail is encoded to UTF-8 bytes for the byte-based redactor, and only the result's
    /// Value is kept. Vocabulary matches are exact and case-sensitive, so "Dual" for
    /// requestedPolicy becomes null. A sdkSignToolVersion value is kept only if it parses and
    /// prints back identically: "01.2" parses to 1.2, which prints as "1.2", so it is rejected.
    /// </summary>
    private static string? RedactAllowedString(string field, string value)
    {
        return field switch
        {
            "diagnosticLogFileName" or "fileName" => SigningDiagnosticRedactor.RedactFileName(value, 255),
            "detail" or "failureSummary" => SigningDiagnosticRedactor.RedactText(value, 512),
            "workerStderrTail" => SigningDiagnosticRedactor
                .RedactWorkerStderrTail(Encoding.UTF8.GetBytes(value)).Value,
            "providerName" => SigningDiagnosticRedactor.RedactText(value, 256),
            "timestampHost" => RedactTimestampHost(value),
            "responseCode" => WorkerResponseCode(value),
            "detectedFormat" or "subject" => IsOneOf(value, "peImage", "windowsInstaller", "cabinet", "catalog",
                                                      "appPackage", "powerShellScript", "windowsScript"),
            "capability" => IsOneOf(value, "peImageDualCapable", "windowsSipSingleOnly"),
            "engine" or "selectedEngine" => IsOneOf(value, "peImage", "windowsSip"),
            "verification" => IsOneOf(value, "peImage", "windowsSip"),
            "contentProbeResult" => IsOneOf(value, "validated", "failed", "not_available"),
            "requestedPolicy" or "effectivePolicy" => IsOneOf(value, "single", "dual"),
            "sdkSignToolVersion" => Version.TryParse(value, out var sdkVersion)
                                    && sdkVersion.ToString() == value
                ? value
                : null,
            "sdkSignToolPathStatus" => IsOneOf(value, "canonical_verified", "not_found", "rejected"),
            "powerShellBridgeAvailability" => IsOneOf(value, "available", "unavailable", "execution_denied",
                                                      "unsupported_version"),
            "providerFamily" => IsOneOf(value, "windows_native", "windows_sip", "cng", "csp", "unknown"),
            "structuredStage" => IsOneOf(value, "signing_primary", "signing_secondary", "verifying",
                                         "worker_bridge"),
            "hresultClass" or "exitClass" => IsOneOf(value, "success", "failure", "not_available"),
            "finalVerification" => IsOneOf(value, "not_started", "passed", "failed", "not_available"),
            _ => SigningDiagnosticRedactor.RedactText(value, 512)
        };
    }

    /// <summary>
    /// Compares with StringComparer.Ordinal, so case and surrounding whitespace must match exactly.
    /// On a match the caller's own string instance is returned.
    /// </summary>
    private static string? IsOneOf(string value, params string[] allowed)
    {
        return allowed.Contains(value, StringComparer.Ordinal) ? value : null;
    }

    /// <summary>
    /// Only the listed worker response codes pass through unchanged. Any other value, including one
    /// that differs only in case, becomes null.
    /// </summary>
    private static string? WorkerResponseCode(string value)
    {
        return value switch
        {
            "ready" or "unsupported_command" or "invalid_staged_path" or "protocol_version_mismatch"
                or "invalid_request" or "frame_too_large" or "handler_failure" or "invalid_frame"
                or "invalid_input" or "response_too_large" or "provider_cancelled"
                or "signed" or "invalid_signing_plan" or "package_incompatible"
                or "certificate_mismatch" or "subject_capability_mismatch" or "existing_signature_rejected"
                or "invalid_staging_owner" or "unsupported_file_type" or "certificate_not_found"
                or "timestamp_unavailable" or "native_signing_failed" or "verifier_disagreement"
                or "certificate_has_no_private_key" or "windows_powershell_unavailable"
                or "original_changed" or "cancelled" or "windows_powershell_execution_denied"
                or "windows_sip_unavailable" or "invalid_bridge_response"
                or "secure_sip_publication_unavailable"
                => value,
            _ => null
        };
    }

    /// <summary>
    /// Accepts only a bare host name or IP address, after trimming and lowercasing. The 253 limit
    /// is the longest DNS name. Rejecting '/', '\\', '?', '#' and ':' screens out URLs, paths,
    /// queries and ports, and the colon check also excludes IPv6 literals. Names that
    /// Uri.CheckHostName cannot classify, such as ones containing spaces, are dropped too. For
    /// example, " Host:80 " normalizes to "host:80", contains ':' and yields null.
    /// </summary>
    private static string? RedactTimestampHost(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.Length is 0 or > 253
            || normalized.IndexOfAny(['/', '\\', '?', '#', ':']) >= 0
            || Uri.CheckHostName(normalized) == UriHostNameType.Unknown)
        {
            return null;
        }

        return SigningDiagnosticRedactor.RedactText(normalized, 253);
    }
}
