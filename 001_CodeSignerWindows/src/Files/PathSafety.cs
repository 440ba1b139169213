/*
 * Canonicalizes paths, tests whether one path lies under another, and rejects reparse points
 * anywhere along a path, reporting problems as IntakeValidationException.
 */
using System;
using System.IO;

namespace CodeSigner.Windows.Files;

internal static class PathSafety
{
    public static string Canonicalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new IntakeValidationException(IntakeError.InvalidInput,
                "An input path is required.", path);
        }

        try
        {
            // GetFullPath resolves against the current directory without touching the file system.
            return Path.GetFullPath(path);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new IntakeValidationException(IntakeError.InvalidInput,
                "The input path is invalid.", path, exception);
        }
    }

    /// <summary>
    /// Compares by relative path, not string prefix: with root C:\out, C:\out\a.exe gives "a.exe"
    /// (inside), C:\outer\a gives "..\outer\a" (outside), and another drive comes back rooted
    /// (outside).
    /// </summary>
    public static bool IsWithinOrEqual(string candidate, string root)
    {
        var relative = Path.GetRelativePath(root, candidate);
        return relative == "." ||
               (!Path.IsPathRooted(relative) && !relative.Equals("..", StringComparison.Ordinal) &&
                !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal));
    }

    /// <summary>
    /// Walks from the full path up to the volume root, checking each component that exists; a
    /// missing leaf such as a not-yet-created destination passes.
    /// </summary>
    public static void EnsureNoReparsePoints(string path)
    {
        var current = Path.GetFullPath(path);
        while (current is not null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IntakeValidationException(IntakeError.ReparsePoint,
                    "Reparse points are not accepted in an input or output path.", current);
            }

            var parent = Path.GetDirectoryName(current);
            if (parent is null || parent.Equals(current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }
    }
}
