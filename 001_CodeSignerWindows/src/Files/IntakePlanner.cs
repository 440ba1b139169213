/*
 * Builds a sorted plan for copying signable files into an output root without overwriting anything
 * or following links. CreateAsync first canonicalizes the inputs and fixes the output root.
 * QueuedSourceAdmission then expands and admits the sources. Each source goes through DetectCore
 * and PlanOutput, and the first failure rejects the whole plan. DetectCore opens a no-follow
 * handle, asks the injected probe whether the file is a signing subject, and hashes the content
 * through that handle, with identity, length and write-time checks before and after. The resulting
 * fingerprint lets VerifyIntegrity later confirm the file is unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>
/// Creates a deterministic no-overwrite, no-follow intake plan.
/// </summary>
public sealed class IntakePlanner
{
    /// <summary>
    /// Decides whether a path is an approved signing subject; its SignableSubjectProbeException
    /// errors become Blocked results.
    /// </summary>
    private readonly ISignableSubjectProbe _subjectProbe;

    public IntakePlanner(ISignableSubjectProbe subjectProbe)
    {
        _subjectProbe = subjectProbe;
    }

    /// <summary>
    /// Needs a non-null, non-empty input list; validation problems surface as
    /// IntakeValidationException and no partial plan is ever returned.
    /// </summary>
    public Task<IntakePlan> CreateAsync(
        IReadOnlyCollection<string> inputs,
        bool recurseDirectories,
        string? outputRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        if (inputs.Count == 0)
        {
            throw new IntakeValidationException(IntakeError.InvalidInput, "At least one input is required.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var canonicalInputs = inputs.Select(PathSafety.Canonicalize).ToArray();
        // Without an explicit root, the default comes from the first input only: file C:\src\a.exe
        // gives C:\src\Signed, and directory C:\src also gives C:\src\Signed.
        var root = outputRoot is null ? DefaultOutputRoot(canonicalInputs[0]) : PathSafety.Canonicalize(outputRoot);
        PathSafety.EnsureNoReparsePoints(root);

        foreach (var input in canonicalInputs)
        {
            // Rejects an input that equals the root or lies under it, e.g. C:\out\a.exe with root
            // C:\out.
            if (PathSafety.IsWithinOrEqual(input, root))
            {
                throw new IntakeValidationException(
                    IntakeError.InputInsideOutputRoot,
                    "An input cannot be located inside the selected output root.",
                    input);
            }
        }

        var admission = QueuedSourceAdmission.AdmitForCreateAsync(
            canonicalInputs,
            recurseDirectories,
            cancellationToken);
        // Only the first admission failure is reported, with its path and mapped error.
        if (admission.Failures.Count > 0)
        {
            var failure = admission.Failures[0];
            throw new IntakeValidationException(
                MapAdmissionError(failure.Error),
                "An input could not be safely admitted.",
                failure.Path);
        }

        // Case-insensitive, as Windows file names are: C:\a\tool.exe and C:\b\Tool.exe, each with
        // only its file name as RelativePath, both map to the same destination under the root and
        // collide.
        var seenDestinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new List<IntakeFile>();
        // Recursion can reach the output root: input directory C:\proj with default root
        // C:\proj\Signed passes the check above, but C:\proj\Signed\old.exe found inside it is
        // skipped below.
        foreach (var admitted in admission.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sources inside the output tree are skipped.
            if (PathSafety.IsWithinOrEqual(admitted.CanonicalPath, root))
            {
                continue;
            }

            // Any status other than Supported aborts planning; the exception carries the result's
            // error and the underlying cause.
            var detection = DetectCore(admitted, cancellationToken);
            if (detection.Result.Status != QueuedSourceDetectionStatus.Supported)
            {
                throw DetectionException(admitted, detection);
            }

            var file = PlanOutput(detection.Result.DetectedSource!, root, cancellationToken);
            if (!seenDestinations.Add(file.DestinationPath))
            {
                throw new IntakeValidationException(
                    IntakeError.DestinationCollision,
                    "Multiple inputs resolve to the same destination.",
                    file.DestinationPath);
            }

            planned.Add(file);
        }

        // Reached when admission produced no sources or every source lay under the output root.
        if (planned.Count == 0)
        {
            throw new IntakeValidationException(
                IntakeError.NoSignableInputs,
                "No supported signable files were found.");
        }

        // Sorting by relative path makes plan order independent of input and enumeration order.
        planned.Sort((left, right) =>
            StringComparer.OrdinalIgnoreCase.Compare(left.RelativePath, right.RelativePath));

        // All work runs synchronously, so exceptions are thrown from the call itself rather than
        // stored in the returned, already completed task.
        return Task.FromResult(new IntakePlan(root, planned.AsReadOnly()));
    }

    public QueuedSourceDetectionResult Detect(QueuedSource source, CancellationToken cancellationToken)
        => DetectCore(source, cancellationToken).Result;

    /// <summary>
    /// Pairs the result with the exception behind a Blocked or Unavailable status; CreateAsync
    /// attaches it as the inner cause, while Detect drops it.
    /// </summary>
    private DetectionOutcome DetectCore(QueuedSource source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();

        SafeFileHandle? observationHandle = null;

        try
        {
            // Holding this handle across the probe lets the later checks compare against the same
            // open file.
            observationHandle = WindowsFileIdentity.OpenForReadNoFollow(source.CanonicalPath);
            var pre = WindowsFileIdentity.GetInformation(observationHandle);
            // A reparse point, a directory, or an identity other than the admitted one means the
            // path now refers to something else.
            if ((pre.Attributes & FileAttributes.ReparsePoint) != 0 ||
                (pre.Attributes & FileAttributes.Directory) != 0 ||
                pre.Identity != source.Identity)
            {
                return new DetectionOutcome(Changed(), Cause: null);
            }

            SignableSubject subject;
            try
            {
                // The probe works from the path, not the handle, so the checks after hashing are
                // what catch a replacement or write during probing.
                subject = _subjectProbe.Probe(source.CanonicalPath);
            }
            catch (SignableSubjectProbeException exception)
            {
                return new DetectionOutcome(Blocked(MapProbeError(exception.Error)), exception);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any other non-cancellation probe failure counts as not signable, keeping the
                // exception as cause.
                return new DetectionOutcome(Blocked(IntakeError.NotSignableSubject), exception);
            }

            using var stream = new FileStream(
                observationHandle,
                FileAccess.Read,
                bufferSize: 64 * 1024,
                isAsync: false);
            // The FileStream now owns the handle and disposes it with the stream; clearing the
            // local keeps the finally block from disposing it again.
            observationHandle = null;

            // Nothing has read the handle yet, so the hash covers the file from its start.
            var fingerprintKey = Convert.ToHexString(SHA256.HashData(stream));
            var post = WindowsFileIdentity.GetInformation(stream.SafeFileHandle);
            cancellationToken.ThrowIfCancellationRequested();

            // A change in identity, length or last-write time between opening and hashing means
            // the hash may not describe a stable file, so it is discarded.
            if (pre.Identity != post.Identity ||
                pre.Length != post.Length ||
                pre.LastWriteTimeUtc != post.LastWriteTimeUtc)
            {
                return new DetectionOutcome(Changed(), Cause: null);
            }

            var fingerprint = new SourceFingerprint(
                post.Identity,
                post.Length,
                post.LastWriteTimeUtc,
                fingerprintKey);
            return new DetectionOutcome(
                new QueuedSourceDetectionResult(
                    QueuedSourceDetectionStatus.Supported,
                    new DetectedQueuedSource(source, subject, fingerprint),
                    Error: null),
                Cause: null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Failures opening or querying the file become Unavailable with InaccessibleInput;
            // cancellation still propagates.
            return new DetectionOutcome(Unavailable(), exception);
        }
        finally
        {
            observationHandle?.Dispose();
        }
    }

    /// <summary>
    /// Repeats the open, attribute and hash steps against a stored detection, without probing, and
    /// drops any exception rather than returning it.
    /// </summary>
    public static QueuedSourceDetectionResult VerifyIntegrity(
        DetectedQueuedSource detectedSource,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(detectedSource);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var handle = WindowsFileIdentity.OpenForReadNoFollow(detectedSource.Source.CanonicalPath);
            var pre = WindowsFileIdentity.GetInformation(handle);
            if ((pre.Attributes & FileAttributes.ReparsePoint) != 0 ||
                (pre.Attributes & FileAttributes.Directory) != 0 ||
                pre.Identity != detectedSource.Fingerprint.Identity)
            {
                return Changed();
            }

            using var stream = new FileStream(handle, FileAccess.Read, 64 * 1024, false);
            var key = Convert.ToHexString(SHA256.HashData(stream));
            var post = WindowsFileIdentity.GetInformation(stream.SafeFileHandle);
            cancellationToken.ThrowIfCancellationRequested();

            var current = new SourceFingerprint(
                post.Identity,
                post.Length,
                post.LastWriteTimeUtc,
                key);
            // Success depends on == between the fingerprint rebuilt from current identity, length,
            // write time and hash and the stored one.
            return current == detectedSource.Fingerprint
                ? new QueuedSourceDetectionResult(
                    QueuedSourceDetectionStatus.Supported,
                    detectedSource,
                    Error: null)
                : Changed();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return Unavailable();
        }
    }

    /// <summary>
    /// Usable apart from CreateAsync; it canonicalizes and re-checks the root itself instead of
    /// relying on the caller.
    /// </summary>
    public static IntakeFile PlanOutput(
        DetectedQueuedSource detectedSource,
        string outputRoot,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(detectedSource);
        cancellationToken.ThrowIfCancellationRequested();

        var root = PathSafety.Canonicalize(outputRoot);
        PathSafety.EnsureNoReparsePoints(root);

        if (PathSafety.IsWithinOrEqual(detectedSource.Source.CanonicalPath, root))
        {
            throw new IntakeValidationException(
                IntakeError.InputInsideOutputRoot,
                "An input cannot be located inside the selected output root.",
                detectedSource.Source.CanonicalPath);
        }

        // Path.Combine discards the root when RelativePath is rooted, and GetFullPath folds ".."
        // segments, so root C:\out with "..\x.exe" becomes C:\x.exe and is rejected below.
        var destination = Path.GetFullPath(Path.Combine(root, detectedSource.Source.RelativePath));
        if (!PathSafety.IsWithinOrEqual(destination, root))
        {
            throw new IntakeValidationException(IntakeError.InvalidInput,
                "The destination escapes the output root.", destination);
        }

        PathSafety.EnsureNoReparsePoints(destination);
        // A file or a directory at the destination blocks the plan, so nothing is overwritten.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new IntakeValidationException(
                IntakeError.DestinationExists,
                "The destination already exists and will not be overwritten.",
                destination);
        }

        return new IntakeFile(
            detectedSource.Source.CanonicalPath,
            detectedSource.Source.RelativePath,
            destination,
            root,
            detectedSource.Fingerprint.Identity,
            detectedSource.Subject);
    }

    /// <summary>
    /// A directory input serves as its own parent; otherwise the containing directory is used, and
    /// a root path that is not an existing directory has none and is rejected.
    /// </summary>
    private static string DefaultOutputRoot(string firstInput)
    {
        var parent = Directory.Exists(firstInput)
            ? firstInput
            : Path.GetDirectoryName(firstInput)
              ?? throw new IntakeValidationException(IntakeError.InvalidInput,
                "The first input has no parent directory.", firstInput);
        return Path.Combine(parent, "Signed");
    }

    /// <summary>
    /// Changed results carry no error, so they are reported as NotSignableSubject.
    /// </summary>
    private static IntakeValidationException DetectionException(
        QueuedSource source,
        DetectionOutcome outcome)
        => new(
            outcome.Result.Error ?? IntakeError.NotSignableSubject,
            "The file is not an approved content-validated signing subject.",
            source.CanonicalPath,
            outcome.Cause);

    /// <summary>
    /// Admission errors not listed fall back to InaccessibleInput.
    /// </summary>
    private static IntakeError MapAdmissionError(QueuedSourceAdmissionError error)
        => error switch
        {
            QueuedSourceAdmissionError.InvalidInput => IntakeError.InvalidInput,
            QueuedSourceAdmissionError.InputNotFound => IntakeError.InputNotFound,
            QueuedSourceAdmissionError.ReparsePoint => IntakeError.ReparsePoint,
            _ => IntakeError.InaccessibleInput
        };

    private static IntakeError MapProbeError(SignableSubjectProbeError error)
        => error switch
        {
            SignableSubjectProbeError.UnsupportedExtension => IntakeError.UnsupportedExtension,
            SignableSubjectProbeError.SipUnavailable => IntakeError.SipUnavailable,
            _ => IntakeError.NotSignableSubject
        };

    private static QueuedSourceDetectionResult Blocked(IntakeError error)
        => new(QueuedSourceDetectionStatus.Blocked, null, error);

    private static QueuedSourceDetectionResult Unavailable()
        => new(QueuedSourceDetectionStatus.Unavailable, null, IntakeError.InaccessibleInput);

    private static QueuedSourceDetectionResult Changed()
        => new(QueuedSourceDetectionStatus.Changed, null, null);

    private sealed record DetectionOutcome(QueuedSourceDetectionResult Result, Exception? Cause);
}
