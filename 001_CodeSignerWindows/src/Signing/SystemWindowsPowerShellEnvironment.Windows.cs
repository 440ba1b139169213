/*
 * Forwards queries about the platform, the Windows directory, file existence and file attributes
 * straight to the .NET runtime, giving callers a live-system implementation.
 */
using System.IO;

namespace CodeSigner.Windows.Signing;

internal sealed class SystemWindowsPowerShellEnvironment : IWindowsPowerShellEnvironment
{
    public bool IsWindows => OperatingSystem.IsWindows();

    public string WindowsDirectory => Environment.GetFolderPath(
        Environment.SpecialFolder.Windows);

    public bool FileExists(string path)
    {
        return File.Exists(path);
    }

    public FileAttributes GetAttributes(string path)
    {
        return File.GetAttributes(path);
    }
}
