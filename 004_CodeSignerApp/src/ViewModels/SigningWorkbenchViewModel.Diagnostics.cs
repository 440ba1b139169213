/*
 * Diagnostics export and the installation folder of the workbench: the last signing diagnostic
 * (or a bare export event when there is none) is projected with the current settings and written
 * through the operator shell, which keeps exports for the configured retention period.
 */
using CodeSigner.App.Services;

namespace CodeSigner.App.ViewModels;

public sealed partial class SigningWorkbenchViewModel
{
    /// <summary>The queue audit contract names no export action, so the export is not audited.</summary>
    private async Task ExportDiagnosticsCoreAsync()
    {
        SigningRuntimeEvent runtimeEvent = lastSigningDiagnosticEvent ?? new SigningRuntimeEvent(
            3, DateTimeOffset.UtcNow, "diagnostics-export", CurrentItem?.ItemId ?? string.Empty, null, string.Empty);
        var context = new SigningDiagnosticExportContext(
            DiagnosticLogPath: batchAdapter.RuntimeEventLogPath,
            TimestampUri: timestampUri,
            SdkSignToolAvailable: SdkSignToolAvailable,
            SdkSignToolVersion: SdkSignToolCandidate?.SdkVersion.ToString(),
            SdkSignToolPathStatus: SdkSignToolPathStatus(),
            PowerShellBridgeAvailability: PowerShellBridgeAvailability());
        try
        {
            string path = await operatorShell.ExportDiagnosticsAsync(
                SigningDiagnosticExportProjection.Create(runtimeEvent, context)!,
                diagnosticRetentionDays,
                CancellationToken.None);
            LastDiagnosticsPath = path;
            StatusMessage = "诊断信息已导出：" + path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "无法导出诊断信息：无法写入诊断目录。";
            FocusTargetAutomationId = "SummaryRegion";
        }
    }

    /// <summary>Opens the folder that the app (and its worker) is installed in.</summary>
    private void OpenInstallationDirectory() => operatorShell.OpenFolder(AppContext.BaseDirectory);
}
