/*
 * Opens folders in Windows Explorer and writes diagnostics to timestamped JSON files, deleting
 * older diagnostics files first. The process launcher can be replaced through the internal
 * constructor.
 */
using System.Diagnostics;
using System.IO;

namespace CodeSigner.App.Services;

internal sealed class WindowsOperatorShell : IOperatorShell
{
    public WindowsOperatorShell() : this(Process.Start) { }

    internal WindowsOperatorShell(Func<ProcessStartInfo, Process?> startProcess)
    {
        _startProcess = startProcess ?? throw new ArgumentNullException(nameof(startProcess));
    }

    public void OpenFolder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The folder is created first, so Explorer can open an output folder that does not exist
        // yet.
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            UseShellExecute = true
        };
        // ArgumentList passes a path with spaces as a single argument.
        startInfo.ArgumentList.Add(full);
        // The returned Process is disposed right away; a null result raises
        // InvalidOperationException.
        using var process = _startProcess(startInfo)
            ?? throw new InvalidOperationException("Windows Explorer did not start.");
    }

    public async Task<string> ExportDiagnosticsAsync(IReadOnlyDictionary<string, object?> diagnostics, int retentionDays, CancellationToken cancellationToken)
    {
        var root = SigningRuntimeEventLog.DefaultDiagnosticsRoot;
        Directory.CreateDirectory(root);
        DeleteExpiredDiagnostics(root, retentionDays);
        // The name carries the UTC time down to milliseconds, and CreateNew fails instead of
        // overwriting when that name already exists.
        var path = Path.Combine(root, $"{DiagnosticPrefix}{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}.json");
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
        await CodeSigner.Core.Evidence.AllowListEvidenceWriter.WriteAsync(stream, diagnostics, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static void DeleteExpiredDiagnostics(string root, int retentionDays)
    {
        // With retentionDays 0 the cutoff is now, so every matching file written before it is
        // deleted.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (var file in Directory.EnumerateFiles(root, $"{DiagnosticPrefix}*.json", SearchOption.TopDirectoryOnly))
        {
            // Files that cannot be read or deleted are skipped and left in place.
            try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private const string DiagnosticPrefix = "CodeSigner-diagnostics-";
    private readonly Func<ProcessStartInfo, Process?> _startProcess;
}
