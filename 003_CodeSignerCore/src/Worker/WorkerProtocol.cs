/*
 * The worker's JSON-lines protocol: one JSON object a line in each direction, UTF-8. The client
 * (WorkerProcessSession) writes requests and reads progress reports and responses; the worker host
 * reads requests and writes the other two. A line with a "success" property is a response and one
 * with a "phase" property a progress report. The file also holds the typed outcome, route and
 * failure enums of a response, the launch reasons, the stderr tail capture and the process start
 * info shared by the client and the health probe.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CodeSigner.Core.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Core.Worker;

[JsonConverter(typeof(JsonStringEnumConverter<WorkerSigningOutcome>))]
public enum WorkerSigningOutcome { Authorized, NotAuthorizedExplicitFailure, FileSkipped, Signed }

[JsonConverter(typeof(JsonStringEnumConverter<WorkerExecutionRoute>))]
public enum WorkerExecutionRoute { Pe, Sip, Sdk, SkippedExistingSignature, StagedFilePath }

[JsonConverter(typeof(JsonStringEnumConverter<WorkerFailureCode>))]
public enum WorkerFailureCode
{
    InvalidRequest,
    InvalidPolicy,
    PlanMismatch,
    PolicyConflict,
    UnsupportedSubject,
    UnsupportedCapability,
    CapabilityDisabled,
    StagingOwnerRejected,
    FileAvailability,
    ExistingSignature,
    SigningFailed,
    VerificationFailed,
    Cancelled,
    InternalError,
    FallbackUnavailable,
    FallbackEligibility,
    FallbackPolicy,
    FallbackLaunch,
    FallbackProcess,
    SipRequestTooLarge,
    SipAttachmentUnsupported,
    SipUnsealUnsupported,
    SipBridgeUnavailable,
    SipBridgeTimedOut,
    SipInternalError,
    CertificateNotFound,
    CertificateHasNoPrivateKey,
    ProviderCancelled,
    TimestampUnavailable,
}

public enum WorkerLaunchReason { None, MissingWorkerAssembly, MissingDotnet, MissingDebuggingTools, LaunchFailure }

public enum WorkerRepairEligibility { NotEligible, Eligible }

public static class WorkerProtocol
{
    /// <summary>The version every request, progress report and response carries.</summary>
    public const int ProtocolVersion = 4;

    /// <summary>The longest line, in characters, that either side accepts.</summary>
    public const int MaxFrameLength = 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>The compatibility code that a typed failure is answered with.</summary>
    public static string FailureCodeFor(WorkerFailureCode failure) => failure switch
    {
        WorkerFailureCode.InvalidRequest => "invalid_request",
        WorkerFailureCode.InvalidPolicy or WorkerFailureCode.PolicyConflict => "invalid_signing_plan",
        WorkerFailureCode.PlanMismatch => "subject_capability_mismatch",
        WorkerFailureCode.UnsupportedSubject => "unsupported_file_type",
        WorkerFailureCode.UnsupportedCapability or WorkerFailureCode.CapabilityDisabled
            or WorkerFailureCode.SipAttachmentUnsupported or WorkerFailureCode.SipUnsealUnsupported => "package_incompatible",
        WorkerFailureCode.StagingOwnerRejected => "invalid_staging_owner",
        WorkerFailureCode.FileAvailability => "original_changed",
        WorkerFailureCode.ExistingSignature => "existing_signature_rejected",
        WorkerFailureCode.VerificationFailed => "verifier_disagreement",
        WorkerFailureCode.Cancelled => "cancelled",
        WorkerFailureCode.SipRequestTooLarge => "frame_too_large",
        WorkerFailureCode.SipBridgeUnavailable or WorkerFailureCode.SipBridgeTimedOut => "windows_powershell_unavailable",
        WorkerFailureCode.SipInternalError => "invalid_bridge_response",
        WorkerFailureCode.InternalError => "handler_failure",
        WorkerFailureCode.CertificateNotFound => "certificate_not_found",
        WorkerFailureCode.CertificateHasNoPrivateKey => "certificate_has_no_private_key",
        WorkerFailureCode.ProviderCancelled => "provider_cancelled",
        WorkerFailureCode.TimestampUnavailable => "timestamp_unavailable",
        _ => "native_signing_failed",
    };

    /// <summary>
    /// Checks that a response is a complete receipt of this protocol: a success carries both
    /// hashes and no failure, a refusal carries its typed failure.
    /// </summary>
    public static void ValidateResponse(WorkerResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.ProtocolVersion != ProtocolVersion)
            throw new WorkerProtocolException("protocol_version_mismatch", "The worker answered with another protocol version.");
        if (response.Success
                ? response.Failure is not null || response.OriginalSha256 is null || response.StagedSha256 is null
                : response.Failure is null && response.Outcome is not null)
            throw new WorkerProtocolException("invalid_frame", "The worker receipt is incomplete.");
    }

    /// <summary>Writes one message as one line and flushes it.</summary>
    public static async Task WriteJsonLineAsync<T>(TextWriter writer, T message, CancellationToken cancellationToken)
    {
        var line = JsonSerializer.Serialize(message, Options);
        await writer.WriteAsync((line + "\n").AsMemory(), cancellationToken).ConfigureAwait(false);
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one line. The end of input gives null; a line that is too long throws
    /// WorkerProtocolException("frame_too_large") and one that is not JSON of T throws JsonException.
    /// </summary>
    public static async Task<T?> ReadJsonLineAsync<T>(TextReader reader, CancellationToken cancellationToken) where T : class
    {
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (line is null) return null;
        if (line.Length > MaxFrameLength)
            throw new WorkerProtocolException("frame_too_large", "The line is longer than the protocol allows.");
        return JsonSerializer.Deserialize<T>(line, Options) ?? throw new JsonException("The line holds no message.");
    }

    internal static async Task<WorkerSessionMessage> ReadSessionMessageAsync(TextReader reader, CancellationToken cancellationToken)
    {
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) ?? throw new WorkerEndOfStreamException(true);
        if (line.Length > MaxFrameLength)
            throw new WorkerInvalidMessageException();
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new WorkerInvalidMessageException();
            if (root.TryGetProperty("success", out _))
                return new(null!, root.Deserialize<WorkerResponse>(Options) ?? throw new WorkerInvalidMessageException());
            if (root.TryGetProperty("phase", out _))
                return new(root.Deserialize<WorkerProgress>(Options) ?? throw new WorkerInvalidMessageException(), null!);
            return new(null!, null!);
        }
        catch (JsonException)
        {
            throw new WorkerInvalidMessageException();
        }
    }
}

internal sealed class WorkerInvalidMessageException() : Exception("The worker wrote a line that is not a protocol message.");

public sealed class WorkerProcessTimeoutException : TimeoutException
{
    internal WorkerProcessTimeoutException(WorkerStderrDiagnostic stderr)
        : base("The signing worker did not answer in time.")
    {
        WorkerStderrTail = stderr.Tail;
        WorkerStderrTruncated = stderr.Truncated;
    }

    public string? WorkerStderrTail { get; }

    public bool WorkerStderrTruncated { get; }
}

/// <summary>The redacted end of what the worker wrote to standard error.</summary>
internal readonly record struct WorkerStderrDiagnostic(string? Tail, bool Truncated)
{
    public static WorkerStderrDiagnostic Empty => default;
}

/// <summary>
/// Reads the worker's standard error to its end in the background, keeping only the last
/// MaxTailBytes bytes.
/// </summary>
internal sealed class WorkerStderrTailCapture
{
    internal const int MaxTailBytes = SigningDiagnosticRedactor.MaxWorkerStderrTailBytes;

    private readonly object gate = new();
    private readonly byte[] tail = new byte[MaxTailBytes];
    private int length;
    private bool truncated;

    private WorkerStderrTailCapture()
    {
        Completion = Task.CompletedTask;
    }

    public Task Completion { get; private set; }

    public static WorkerStderrTailCapture Start(Stream stderr, CancellationToken cancellationToken)
    {
        var capture = new WorkerStderrTailCapture();
        capture.Completion = Task.Run(() => capture.ReadAsync(stderr, cancellationToken));
        return capture;
    }

    public WorkerStderrDiagnostic Snapshot()
    {
        lock (gate)
        {
            if (length == 0) return WorkerStderrDiagnostic.Empty;
            var redacted = SigningDiagnosticRedactor.RedactWorkerStderrTail(tail.AsSpan(0, length).ToArray());
            return new(redacted.Value, truncated || redacted.Truncated);
        }
    }

    private async Task ReadAsync(Stream stderr, CancellationToken cancellationToken)
    {
        var buffer = new byte[1024];
        try
        {
            int read;
            while ((read = await stderr.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                lock (gate)
                {
                    var keep = Math.Min(length, MaxTailBytes - Math.Min(read, MaxTailBytes));
                    truncated |= length + read > MaxTailBytes;
                    Buffer.BlockCopy(tail, length - keep, tail, 0, keep);
                    var take = Math.Min(read, MaxTailBytes);
                    Buffer.BlockCopy(buffer, read - take, tail, keep, take);
                    length = keep + take;
                }
            }
        }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }
}

public static class WorkerProcessClient
{
    /// <summary>Redirected UTF-8 pipes, no shell and no window, started in the worker's folder.</summary>
    public static ProcessStartInfo CreateStartInfo(string workerPath)
    {
        var utf8 = new UTF8Encoding(false);
        return new ProcessStartInfo(workerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8,
            WorkingDirectory = Path.GetDirectoryName(workerPath) ?? string.Empty,
        };
    }
}

public static class WorkerLaunchDiagnosticMapper
{
    public static string GetReasonCode(WorkerLaunchReason reason) => reason switch
    {
        WorkerLaunchReason.None => "none",
        WorkerLaunchReason.MissingWorkerAssembly => "missing-worker-assembly",
        WorkerLaunchReason.MissingDotnet => "missing-dotnet",
        WorkerLaunchReason.MissingDebuggingTools => "missing-debugging-tools",
        _ => "launch-failure",
    };

    public static WorkerLaunchDiagnostic ForReason(WorkerLaunchReason reason) =>
        new(reason, null, null, null, WorkerStderrDiagnostic.Empty);
}

internal static class NativeMethods
{
    internal const uint TokenQuery = 0x0008;

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool OpenProcessToken(SafeProcessHandle processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);
}
