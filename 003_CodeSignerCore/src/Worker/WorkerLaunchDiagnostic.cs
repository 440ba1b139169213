namespace CodeSigner.Core.Worker;

/// <summary>The Core's own limited reason for a worker-launch failure.</summary>
public sealed record WorkerLaunchDiagnostic
{
    internal WorkerLaunchDiagnostic(
        WorkerLaunchReason reason,
        int? hResult,
        int? nativeErrorCode,
        int? exitCode,
        WorkerStderrDiagnostic stderr)
    {
        Reason = reason;
        RepairEligibility = reason is
            WorkerLaunchReason.MissingWorkerAssembly
            or WorkerLaunchReason.MissingDotnet
            or WorkerLaunchReason.MissingDebuggingTools
            ? WorkerRepairEligibility.Eligible
            : WorkerRepairEligibility.NotEligible;
        HResult = hResult;
        NativeErrorCode = nativeErrorCode;
        ExitCode = exitCode;
        WorkerStderrTail = stderr.Tail;
        WorkerStderrTruncated = stderr.Truncated;
    }

    /// <summary>Classified reason.</summary>
    public WorkerLaunchReason Reason { get; }

    /// <summary>Reason identifier.</summary>
    public string ReasonCode => WorkerLaunchDiagnosticMapper.GetReasonCode(Reason);

    /// <summary>Core-declared eligibility.</summary>
    public WorkerRepairEligibility RepairEligibility { get; }

    /// <summary>True only for eligible reasons.</summary>
    public bool RepairEligible =>
        RepairEligibility == WorkerRepairEligibility.Eligible;

    /// <summary>Start-failure HRESULT, when available.</summary>
    public int? HResult { get; }

    /// <summary>Win32 error for process-creation failures, when available.</summary>
    public int? NativeErrorCode { get; }

    /// <summary>Child exit code, when available.</summary>
    public int? ExitCode { get; }

    /// <summary>Bounded stderr tail, when available.</summary>
    public string? WorkerStderrTail { get; }

    /// <summary>Whether available stderr was longer than the retained tail.</summary>
    public bool WorkerStderrTruncated { get; }
}
