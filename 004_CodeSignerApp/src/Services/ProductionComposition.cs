/*
 * Builds the production view model by wiring worker-based adapters, the shell, health and repair
 * services, and a repair confirmation around one shared runtime event log. If the log cannot be
 * created, these services run without it, and queue auditing falls back to an unavailable sink.
 */
using System.IO;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.App.Services;

internal static class ProductionComposition
{
    public static CodeSigner.App.ViewModels.SigningWorkbenchViewModel CreateViewModel()
    {
        var workerPath = Path.Combine(AppContext.BaseDirectory, "CodeSigner.Worker.exe");
        // When ProcessPath is null, the app executable is assumed to sit in the base directory.
        var appPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "CodeSigner.App.exe");
        var runtimeEventLog = CreateRuntimeEventLog();
        var readiness = new ProductionReadinessAdapter();
        var intake = new ProductionIntakeAdapter();
        var batch = new SequentialBatchAdapter(workerPath, runtimeEventLog);
        var shell = new WindowsOperatorShell();
        var health = new ProductionWorkerHealthService(appPath, workerPath, runtimeEventLog);
        var repair = new ProductionWorkerRepairService();
        Func<CancellationToken, ValueTask<bool>> confirmRepair = ConfirmWorkerRepairAsync;
        var sdkSignToolState = new SdkSignToolReadinessState(new TrustedSdkSignToolLocator());
        CodeSigner.App.ViewModels.IQueueAuditSink queueAudit = runtimeEventLog is null
            ? new CodeSigner.App.ViewModels.UnavailableQueueAuditSink()
            : new CodeSigner.App.ViewModels.SigningRuntimeQueueAuditSink(runtimeEventLog);
        return new(readiness, intake, batch, shell, health, repair, confirmRepair, sdkSignToolState, queueAudit);
    }

    private static ValueTask<bool> ConfirmWorkerRepairAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked only before the modal Yes/No warning appears; only Yes returns
        // true.
        return ValueTask.FromResult(System.Windows.MessageBox.Show("继续后将出现 Windows 用户帐户控制（UAC）提示；只会重新安装 Worker 组件，不会重新安装应用或自动签名。是否继续？", "修复 Worker", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes);
    }

    private static SigningRuntimeEventLog? CreateRuntimeEventLog()
    {
        // Only I/O and access errors yield null; any other exception stops composition.
        try { return new(SigningRuntimeEventLog.DefaultDiagnosticsRoot); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
