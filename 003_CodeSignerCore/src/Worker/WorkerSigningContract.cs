/*
 * Maps a signing plan's enum choices to four fixed camel-case strings (subject, capability,
 * engine, verification) and compares them ordinally with the same four strings carried by worker
 * requests, progress reports and responses. FromSigningPlanJson parses the JSON and then defers to
 * FromSigningPlan, so both paths yield the same contract. An enum value without a mapping throws
 * rather than producing a string. The file also pairs a progress report with its response and
 * defines a protocol error that carries a code and a truncated-frame error that records whether
 * the stream ended cleanly.
 */
namespace CodeSigner.Core.Worker;

/// <summary>
/// Holds one progress report together with one response; nothing here checks that the two agree.
/// </summary>
public sealed record WorkerSessionMessage(WorkerProgress Progress, WorkerResponse Response);

public sealed record WorkerSigningContract(
    string Subject,
    string Capability,
    string Engine,
    string Verification)
{
    /// <summary>
    /// Each of the four plan values goes through its own switch, so a plan using an unmapped enum
    /// member fails here with ArgumentOutOfRangeException; for example PeImage with
    /// PeImageDualCapable gives "peImage" and "peImageDualCapable".
    /// </summary>
    public static WorkerSigningContract FromSigningPlan(Signing.SigningPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return new(
            SubjectFor(plan.Subject.FormatFamily),
            CapabilityFor(plan.Subject.Capability),
            EngineFor(plan.Engine),
            VerificationFor(plan.Verification));
    }

    public static WorkerSigningContract FromSigningPlanJson(string signingPlanJson)
    {
        var parsed = Signing.SigningPlanJson.Parse(signingPlanJson);
        // Any parse failure becomes an ArgumentException naming the parameter, and the parser's
        // own error detail is dropped.
        if (!parsed.IsSuccess)
        {
            throw new ArgumentException("A valid signing plan is required.", nameof(signingPlanJson));
        }

        return FromSigningPlan(parsed.Value);
    }

    /// <summary>
    /// All four fields must be equal under ordinal comparison, so case matters: "PeImage" against
    /// "peImage" is a mismatch.
    /// </summary>
    public bool Matches(WorkerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return string.Equals(Subject, request.Subject, StringComparison.Ordinal)
            && string.Equals(Capability, request.Capability, StringComparison.Ordinal)
            && string.Equals(Engine, request.Engine, StringComparison.Ordinal)
            && string.Equals(Verification, request.Verification, StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies the same four-field ordinal check as the request overload; a field added to the
    /// contract has to be compared in each of the three overloads.
    /// </summary>
    public bool Matches(WorkerProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        return string.Equals(Subject, progress.Subject, StringComparison.Ordinal)
            && string.Equals(Capability, progress.Capability, StringComparison.Ordinal)
            && string.Equals(Engine, progress.Engine, StringComparison.Ordinal)
            && string.Equals(Verification, progress.Verification, StringComparison.Ordinal);
    }

    public bool Matches(WorkerResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        return string.Equals(Subject, response.Subject, StringComparison.Ordinal)
            && string.Equals(Capability, response.Capability, StringComparison.Ordinal)
            && string.Equals(Engine, response.Engine, StringComparison.Ordinal)
            && string.Equals(Verification, response.Verification, StringComparison.Ordinal);
    }

    /// <summary>
    /// These strings are the exact values Matches compares against, so changing one changes which
    /// requests, progress reports and responses are accepted.
    /// </summary>
    private static string SubjectFor(Signing.SigningFormatFamily value) => value switch
    {
        Signing.SigningFormatFamily.PeImage => "peImage",
        Signing.SigningFormatFamily.WindowsInstaller => "windowsInstaller",
        Signing.SigningFormatFamily.Cabinet => "cabinet",
        Signing.SigningFormatFamily.Catalog => "catalog",
        Signing.SigningFormatFamily.AppPackage => "appPackage",
        Signing.SigningFormatFamily.PowerShellScript => "powerShellScript",
        Signing.SigningFormatFamily.WindowsScript => "windowsScript",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing subject."),
    };

    private static string CapabilityFor(Signing.SigningCapability value) => value switch
    {
        Signing.SigningCapability.PeImageDualCapable => "peImageDualCapable",
        Signing.SigningCapability.WindowsSipSingleOnly => "windowsSipSingleOnly",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing capability."),
    };

    private static string EngineFor(Signing.SigningEngine value) => value switch
    {
        Signing.SigningEngine.PeImage => "peImage",
        Signing.SigningEngine.WindowsSip => "windowsSip",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing engine."),
    };

    private static string VerificationFor(Signing.SigningVerification value) => value switch
    {
        Signing.SigningVerification.PeImage => "peImage",
        Signing.SigningVerification.WindowsSip => "windowsSip",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown signing verification."),
    };
}

public sealed class WorkerProtocolException : Exception
{
    /// <summary>
    /// Code is stored apart from the message, so callers can branch on it without parsing text.
    /// </summary>
    public WorkerProtocolException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

internal sealed class WorkerEndOfStreamException : EndOfStreamException
{
    /// <summary>
    /// The message is the same whichever value the flag has; only IsCleanEof tells the cases apart.
    /// </summary>
    public WorkerEndOfStreamException(bool isCleanEof)
        : base("The worker frame ended before the declared length.")
    {
        IsCleanEof = isCleanEof;
    }

    internal bool IsCleanEof { get; }
}
