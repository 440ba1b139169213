/*
 * Owns the attempt directories in which a file is staged for signing. Each attempt directory sits
 * in the output root under the .codesigner-staging- prefix and records the process that created it
 * (its id and start time). A staged file is accepted only inside such a directory whose recorded
 * owner is the expected process and is still running; Recover removes the attempts whose owner is
 * gone and leaves every other one in place.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace CodeSigner.Windows.Files;

public static class TransactionalStaging
{
    internal const string AttemptPrefix = ".codesigner-staging-";
    private const string OwnerFileName = ".owner";

    /// <summary>Creates a new attempt directory in the output root, owned by this process.</summary>
    internal static string CreateAttemptDirectory(string outputRoot)
    {
        using Process owner = Process.GetCurrentProcess();
        string directory = Path.Combine(outputRoot, AttemptPrefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(
            Path.Combine(directory, OwnerFileName),
            owner.Id.ToString(CultureInfo.InvariantCulture) + "\n"
                + StartUtc(owner).ToString("O", CultureInfo.InvariantCulture));
        return directory;
    }

    /// <summary>
    /// Returns the full staged path when it names a file directly inside an attempt directory that
    /// the given process owns and that process is still running; otherwise throws InvalidPlan.
    /// </summary>
    public static string EnsureActiveOwnedStagedFile(string stagedPath, int ownerPid, DateTimeOffset ownerStartUtc)
    {
        string fullPath = Path.GetFullPath(stagedPath);
        string? directory = Path.GetDirectoryName(fullPath);
        if (directory is null
            || !Path.GetFileName(directory).StartsWith(AttemptPrefix, StringComparison.Ordinal)
            || !File.Exists(fullPath))
        {
            throw NotOwned();
        }

        PathSafety.EnsureNoReparsePoints(fullPath);
        if (!TryReadOwner(directory, out int pid, out DateTimeOffset startUtc)
            || pid != ownerPid
            || Math.Abs((startUtc - ownerStartUtc).TotalSeconds) >= 1
            || !IsActive(pid, startUtc))
        {
            throw NotOwned();
        }

        return fullPath;
    }

    /// <summary>
    /// Removes each attempt directory of the output root whose recorded owner no longer runs. An
    /// attempt with no readable owner, a live owner, a reparse point or a failed delete is skipped.
    /// </summary>
    public static StagingRecoveryReceipt Recover(string outputRoot)
    {
        int removed = 0;
        int skipped = 0;
        if (!Directory.Exists(outputRoot))
        {
            return new StagingRecoveryReceipt(removed, skipped);
        }

        foreach (string directory in Directory.GetDirectories(outputRoot, AttemptPrefix + "*"))
        {
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
                || !TryReadOwner(directory, out int pid, out DateTimeOffset startUtc)
                || IsActive(pid, startUtc))
            {
                skipped++;
                continue;
            }

            try
            {
                Directory.Delete(directory, recursive: true);
                removed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        return new StagingRecoveryReceipt(removed, skipped);
    }

    private static bool TryReadOwner(string directory, out int pid, out DateTimeOffset startUtc)
    {
        pid = 0;
        startUtc = default;
        try
        {
            string[] lines = File.ReadAllLines(Path.Combine(directory, OwnerFileName));
            return lines.Length == 2
                && int.TryParse(lines[0], NumberStyles.None, CultureInfo.InvariantCulture, out pid)
                && DateTimeOffset.TryParseExact(lines[1], "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out startUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool IsActive(int pid, DateTimeOffset startUtc)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            return !process.HasExited && Math.Abs((StartUtc(process) - startUtc).TotalSeconds) < 1;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    private static DateTimeOffset StartUtc(Process process) =>
        new(process.StartTime.ToUniversalTime(), TimeSpan.Zero);

    private static FilePipelineException NotOwned() =>
        new(FilePipelineError.InvalidPlan, "The staged file is not inside an active attempt owned by the given process.");
}
