/*
 * Turns user-selected paths into a deduplicated list of queued sources plus a list of per-path
 * failures, recording ordinary file system problems instead of throwing them. Each input is
 * canonicalized and checked for links, then sent either to the directory walk or to single-file
 * admission. Both routes share one case-insensitive path set and one file-identity set, seeded
 * from the queue's existing sources, so a file already queued or reached twice under another path
 * is skipped without a failure. Cancellation, and a relative path that would escape its input
 * root, still propagate as exceptions.
 */
using CodeSigner.Core.Signing;
using System.Diagnostics.CodeAnalysis;

namespace CodeSigner.Windows.Files;

/// <summary>Admits selected files and directories as queued sources, skipping duplicates by path and file identity.</summary>
public static class QueuedSourceAdmission
{
    /// <summary>Resolves direct file selections and, when requested, recursively enumerates selected directories.</summary>
    public static QueuedSourceAdmissionResult Admit(IReadOnlyCollection<string> inputs, bool recurseDirectories, CancellationToken cancellationToken)
        => Admit(inputs, recurseDirectories, [], true, null, cancellationToken);

    /// <summary>Resolves direct, recursive, and multi-selection sources without breaking the active queue's case-insensitive alias and file identity rules.</summary>
    public static QueuedSourceAdmissionResult Admit(
        IReadOnlyCollection<string> inputs,
        bool recurseDirectories,
        IReadOnlyCollection<QueuedSource> existingSources,
        CancellationToken cancellationToken)
        => Admit(inputs, recurseDirectories, existingSources, true, null, cancellationToken);

    /// <summary>
    /// Directory contents are admitted whatever their extension, because extension filtering is
    /// turned off here.
    /// </summary>
    internal static QueuedSourceAdmissionResult AdmitForCreateAsync(IReadOnlyCollection<string> inputs, bool recurseDirectories, CancellationToken cancellationToken)
        => Admit(inputs, recurseDirectories, [], false, null, cancellationToken);

    /// <summary>
    /// Same as the public overload with no existing sources, but it lets a hook run just before
    /// each directory enumeration and each file open.
    /// </summary>
    internal static QueuedSourceAdmissionResult Admit(IReadOnlyCollection<string> inputs, bool recurseDirectories, Action<QueuedSourceAdmissionTestPoint, string>? testHook, CancellationToken cancellationToken)
        => Admit(inputs, recurseDirectories, [], true, testHook, cancellationToken);

    private static QueuedSourceAdmissionResult Admit(IReadOnlyCollection<string> inputs, bool recurseDirectories, IReadOnlyCollection<QueuedSource> existingSources, bool filterDirectoryExtensions, Action<QueuedSourceAdmissionTestPoint, string>? testHook, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(existingSources);
        var sources = new List<QueuedSource>();
        var failures = new List<QueuedSourceAdmissionFailure>();
        // Ordinal ignore-case means "C:\In\A.exe" and "c:\in\a.EXE" count as one path.
        var paths = new HashSet<string>(existingSources.Select(source => source.CanonicalPath), StringComparer.OrdinalIgnoreCase);
        // Identity catches the same file reached through two different path strings, which the
        // path set alone would admit twice.
        var identities = new HashSet<StableFileIdentity>(existingSources.Select(source => source.Identity));
        foreach (var input in inputs)
        {
            // Cancellation throws out of the loop, so sources gathered for earlier inputs are not
            // returned.
            cancellationToken.ThrowIfCancellationRequested();
            AdmitInput(input, recurseDirectories, filterDirectoryExtensions, sources, failures, paths, identities, testHook, cancellationToken);
        }

        return new QueuedSourceAdmissionResult(sources.AsReadOnly(), failures.AsReadOnly());
    }

    private static void AdmitInput(
        string input,
        bool recurseDirectories,
        bool filterDirectoryExtensions,
        List<QueuedSource> sources,
        List<QueuedSourceAdmissionFailure> failures,
        HashSet<string> paths,
        HashSet<StableFileIdentity> identities,
        Action<QueuedSourceAdmissionTestPoint, string>? testHook,
        CancellationToken cancellationToken)
    {
        string canonicalPath;
        try
        {
            // Failures here become records rather than exceptions; the exception's own path is
            // preferred because it can name the offending component instead of the raw input.
            canonicalPath = PathSafety.Canonicalize(input);
            PathSafety.EnsureNoReparsePoints(canonicalPath);
        }
        catch (IntakeValidationException exception)
        {
            failures.Add(new QueuedSourceAdmissionFailure(MapError(exception.Error), exception.Path ?? input));
            return;
        }
        catch (UnauthorizedAccessException)
        {
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, input));
            return;
        }
        catch (IOException)
        {
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, input));
            return;
        }

        // TryGetAttributes records its own failure, so a false result needs no further handling.
        if (!TryGetAttributes(canonicalPath, failures, out var attributes))
        {
            return;
        }

        // Catches an input whose final component is itself a link, on top of the per-component
        // check above.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.ReparsePoint, canonicalPath));
            return;
        }

        if ((attributes & FileAttributes.Directory) != 0)
        {
            AdmitDirectory(canonicalPath, recurseDirectories, filterDirectoryExtensions, sources, failures, paths, identities, testHook, cancellationToken);
            return;
        }

        // A directly chosen file skips the extension filter, and its relative path is just its
        // file name.
        AdmitFile(canonicalPath, Path.GetFileName(canonicalPath), includeUnknownExtension: true, sources, failures, paths, identities, testHook);
    }

    private static void AdmitDirectory(
        string inputRoot,
        bool recurseDirectories,
        bool filterDirectoryExtensions,
        List<QueuedSource> sources,
        List<QueuedSourceAdmissionFailure> failures,
        HashSet<string> paths,
        HashSet<StableFileIdentity> identities,
        Action<QueuedSourceAdmissionTestPoint, string>? testHook,
        CancellationToken cancellationToken)
    {
        // An explicit stack of open frames replaces recursion, giving a depth-first walk whose
        // directory handles can all be released in one place.
        var frames = new Stack<DirectoryFrame>();
        if (!TryOpenDirectory(inputRoot, failures, testHook, out var rootFrame))
        {
            return;
        }

        frames.Push(rootFrame);
        try
        {
            while (frames.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Peek rather than Pop keeps the parent frame in place, so a child pushed below
                // finishes before the parent's remaining entries continue.
                var frame = frames.Peek();
                if (!frame.TryTakeNext(out var entryPath))
                {
                    frames.Pop().Dispose();
                    continue;
                }

                if (!TryGetAttributes(entryPath, failures, out var entryAttributes))
                {
                    continue;
                }

                if ((entryAttributes & FileAttributes.ReparsePoint) != 0)
                {
                    failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.ReparsePoint, entryPath));
                    continue;
                }

                if ((entryAttributes & FileAttributes.Directory) != 0)
                {
                    // Without recursion, subdirectories are skipped silently; with it, a
                    // subdirectory that fails to open adds a failure and the walk carries on.
                    if (recurseDirectories && TryOpenDirectory(entryPath, failures, testHook, out var childFrame))
                    {
                        frames.Push(childFrame);
                    }

                    continue;
                }

                // Relative paths are taken against the selected root: root C:\in and entry
                // C:\in\sub\a.dll give sub\a.dll.
                AdmitFile(entryPath, Path.GetRelativePath(inputRoot, entryPath), includeUnknownExtension: !filterDirectoryExtensions, sources, failures, paths, identities, testHook);
            }
        }
        finally
        {
            // Runs after cancellation or an exception too, so no frame's directory handle is left
            // open.
            while (frames.TryPop(out var frame))
            {
                frame.Dispose();
            }
        }
    }

    private static bool TryOpenDirectory(
        string path,
        List<QueuedSourceAdmissionFailure> failures,
        Action<QueuedSourceAdmissionTestPoint, string>? testHook,
        [NotNullWhen(true)] out DirectoryFrame? directory)
    {
        Microsoft.Win32.SafeHandles.SafeFileHandle? handle = null;
        try
        {
            testHook?.Invoke(QueuedSourceAdmissionTestPoint.BeforeDirectoryEnumeration, path);
            // The handle is opened without following links, and its attributes are read from the
            // handle itself rather than from the path.
            handle = WindowsFileIdentity.OpenDirectoryNoFollow(path);
            var openedInfo = WindowsFileIdentity.GetInformation(handle);
            if ((openedInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.ReparsePoint, path));
                handle.Dispose();
                directory = null;
                return false;
            }

            if ((openedInfo.Attributes & FileAttributes.Directory) == 0)
            {
                failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, path));
                handle.Dispose();
                directory = null;
                return false;
            }

            // The entry list is a snapshot taken by path when the frame opens; later changes to
            // the directory are not seen.
            var entries = Directory.GetFileSystemEntries(path);
            Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
            directory = new DirectoryFrame(handle, entries);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // The handle has no owning frame yet on this path, so it must be released here.
            handle?.Dispose();
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, path));
            directory = null;
            return false;
        }
    }

    private static void AdmitFile(
        string canonicalPath,
        string relativePath,
        bool includeUnknownExtension,
        List<QueuedSource> sources,
        List<QueuedSourceAdmissionFailure> failures,
        HashSet<string> paths,
        HashSet<StableFileIdentity> identities,
        Action<QueuedSourceAdmissionTestPoint, string>? testHook)
    {
        // A file with an extension that has no signing subject is skipped silently, with no
        // failure recorded.
        if (!includeUnknownExtension)
        {
            var subject = SigningSubject.TryCreateForExtension(Path.GetExtension(canonicalPath));
            if (subject.Value is null)
            {
                return;
            }
        }

        // The cheap path check runs before any file is opened.
        if (paths.Contains(canonicalPath))
        {
            return;
        }

        StableFileIdentity identity;
        try
        {
            testHook?.Invoke(QueuedSourceAdmissionTestPoint.BeforeFileOpen, canonicalPath);
            // The handle stays open while attributes and identity are read, so both describe the
            // same opened file.
            using var handle = WindowsFileIdentity.OpenForReadNoFollow(canonicalPath);
            var information = WindowsFileIdentity.GetInformation(handle);
            if ((information.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.ReparsePoint, canonicalPath));
                return;
            }

            if ((information.Attributes & FileAttributes.Directory) != 0)
            {
                failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, canonicalPath));
                return;
            }

            identity = information.Identity;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, canonicalPath));
            return;
        }

        // On a duplicate identity the path is not recorded either; only accepted files enter the
        // path set.
        if (!identities.Add(identity))
        {
            return;
        }

        paths.Add(canonicalPath);
        // Normalization can throw IntakeValidationException, which is not caught anywhere in this
        // class.
        sources.Add(new QueuedSource(canonicalPath, NormalizeRelativePath(relativePath), identity));
    }

    /// <summary>
    /// Turns "/" into "\" and rejects empty, rooted, or parent-escaping results: "sub/a.dll"
    /// becomes "sub\a.dll", while ".." or "..\x.dll" throws.
    /// </summary>
    private static string NormalizeRelativePath(string relativePath)
    {
        var result = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(result) ||
            Path.IsPathRooted(result) ||
            result.Equals("..", StringComparison.Ordinal) ||
            result.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new IntakeValidationException(IntakeError.InvalidInput, "A queued source relative path must remain below its input root.");
        }

        return result;
    }

    /// <summary>
    /// An IOException counts as InputNotFound and an access denial as InaccessibleInput; any other
    /// exception propagates.
    /// </summary>
    private static bool TryGetAttributes(
        string path,
        List<QueuedSourceAdmissionFailure> failures,
        out FileAttributes attributes)
    {
        try
        {
            attributes = File.GetAttributes(path);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            attributes = FileAttributes.None;
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InaccessibleInput, path));
        }
        catch (IOException)
        {
            attributes = FileAttributes.None;
            failures.Add(new QueuedSourceAdmissionFailure(QueuedSourceAdmissionError.InputNotFound, path));
        }

        return false;
    }

    /// <summary>
    /// Any intake error without its own case falls back to InaccessibleInput.
    /// </summary>
    private static QueuedSourceAdmissionError MapError(IntakeError error) => error switch
    {
        IntakeError.InvalidInput => QueuedSourceAdmissionError.InvalidInput,
        IntakeError.InputNotFound => QueuedSourceAdmissionError.InputNotFound,
        IntakeError.ReparsePoint => QueuedSourceAdmissionError.ReparsePoint,
        _ => QueuedSourceAdmissionError.InaccessibleInput
    };

    /// <summary>
    /// Owns one open directory handle for as long as its snapshot of entries is being walked.
    /// </summary>
    private sealed class DirectoryFrame : IDisposable
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
        private readonly string[] _entries;
        private int _nextIndex;

        public DirectoryFrame(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string[] entries)
        {
            _handle = handle;
            _entries = entries;
            // Reads from the last index backward, so sorted entries [a, B, c] come out as c, B, a.
            _nextIndex = _entries.Length - 1;
        }

        public bool TryTakeNext([NotNullWhen(true)] out string? entry)
        {
            if (_nextIndex < 0)
            {
                entry = null;
                return false;
            }

            entry = Path.GetFullPath(_entries[_nextIndex]);
            _nextIndex--;
            return true;
        }

        public void Dispose() => _handle.Dispose();
    }
}
