/*
 * The small tokens and work items of the workbench view model: the audit tokens that pair a
 * started event with its closing one (Disabled when nothing is recorded), the suppression scope,
 * the queued detection of one row, the running preflight of the selected row, an intake request
 * and the first reason that blocks signing.
 */
using CodeSigner.App.Services;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel
{
    private sealed record ActionAudit(string? ItemId, string ActionId, string Action, bool Enabled)
    {
        public static ActionAudit Disabled { get; } = new(null, string.Empty, string.Empty, false);
    }

    private sealed record AdmissionAudit(string OperationId, bool Enabled)
    {
        public static AdmissionAudit Disabled { get; } = new(string.Empty, false);
    }

    private sealed record DetectionAudit(string ItemId, string OperationId, bool Enabled)
    {
        public static DetectionAudit Disabled { get; } = new(string.Empty, string.Empty, false);
    }

    private sealed record PlanningAudit(string ItemId, string OperationId, bool Enabled)
    {
        public static PlanningAudit Disabled { get; } = new(string.Empty, string.Empty, false);
    }

    /// <summary>Ends one SuppressActionAudit scope: the counter goes back down once.</summary>
    private sealed class AuditSuppression(SigningWorkbenchViewModel owner) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            owner.auditSuppression--;
        }
    }

    /// <summary>One row waiting for or running its detection, and its place in the pending list.</summary>
    private sealed class DetectionWork(QueueItemViewModel row, CancellationTokenSource cancellation)
    {
        public QueueItemViewModel Row { get; } = row;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public LinkedListNode<DetectionWork>? Node { get; set; }
    }

    /// <summary>The preflight of the selected row that is running now.</summary>
    private sealed class ActivePreflight(SelectedFilePreflightCapture capture, CancellationTokenSource cancellation, PlanningAudit planningAudit)
    {
        public SelectedFilePreflightCapture Capture { get; } = capture;
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public PlanningAudit PlanningAudit { get; } = planningAudit;
        public PreflightCancellationKind CancellationKind { get; set; }
        public Task Task { get; set; } = Task.CompletedTask;
    }

    /// <summary>The paths of one Add files / Add folder request.</summary>
    private sealed record IntakeSource(string[] Paths, bool RecurseDirectories);

    /// <summary>The diagnostic retention periods, in days, that the settings accept.</summary>
    private static readonly int[] AllowedRetentionDays = [7, 30, 90];

    private const string SkippedVerifiedStatus = "当前签名文件项目已有有效签名，已跳过";
    private const string SkippedUnknownLogStatus = "当前签名文件项目已跳过，签名记录未知";

    /// <summary>
    /// Set while a change of the current item's plan holds the toolbar; nothing takes that
    /// reservation yet, so it stays false.
    /// </summary>
    private bool currentPlanChangeReserved;

    /// <summary>A preflight check whose audit record could not be written.</summary>
    private sealed class AuditWriteException() : Exception("The preflight audit record could not be written.");

    /// <summary>The first thing that blocks signing; the default blocks nothing.</summary>
    private readonly record struct BlockingReason(string? Reason, string? FocusTarget);
}
