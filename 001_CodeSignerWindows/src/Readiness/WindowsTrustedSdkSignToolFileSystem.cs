/*
 * Passes each query straight to System.IO and reads the ProgramFiles(x86) environment value, from
 * which the locator builds its bin root.
 */
namespace CodeSigner.Windows.Readiness;

internal sealed class WindowsTrustedSdkSignToolFileSystem :
    ITrustedSdkSignToolFileSystem
{
    /// <summary>
    /// An unset value throws InvalidOperationException, which the locator treats as a probe
    /// failure.
    /// </summary>
    public string ProgramFilesX86 =>
        Environment.GetEnvironmentVariable("ProgramFiles(x86)") ??
        throw new InvalidOperationException(
            "The ProgramFiles(x86) environment value is unavailable.");
    public string GetFullPath(string path) => Path.GetFullPath(path);
    public bool DirectoryExists(string path) => Directory.Exists(path);
    public bool FileExists(string path) => File.Exists(path);
    public IEnumerable<string> EnumerateDirectories(string path) =>
        Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly);
    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
}
