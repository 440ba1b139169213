/*
 * Signs a copy of an intake file in a staging directory and moves the verified copy to its
 * destination by file handle, refusing to replace anything already there. ExecuteAttemptAsync
 * drives the sequence. It opens the original under a handle checked against the intake identity,
 * hashes it, copies it into the attempt directory, then calls the signer and the verifier. After
 * that it keeps comparing SHA-256 hashes and file identities of the original, the staged copy and
 * the published file. A mismatch throws a FilePipelineException with a specific error code, and an
 * AttemptCleanupState passed in by the caller records what the attempt touched.
 */
namespace CodeSigner.Windows.Files;

using CodeSigner.Windows;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Coordinates staged signing and transactional publication for intake files.
/// </summary>
public sealed class TransactionalFilePublisher {
    private readonly IStagedFileSigner signer;
    private readonly IStagedFileVerifier verifier;
    private readonly TransactionalFilePipelineHooks? hooks;
    /// <summary>
    /// Optional observers. runtimeEventSink receives fixed progress markers such as "signer-enter";
    /// the other two are called with the destination path just after the published file is verified
    /// and just before an owned output is deleted.
    /// </summary>
    private readonly Action<string>? runtimeEventSink;
    private readonly Action<string>? afterPublishedVerification;
    private readonly Action<string>? beforePublishedOutputDelete;

    /// <summary>
    /// Needs only the signer and verifier, both null-checked by the innermost constructor; hooks
    /// and observers stay null.
    /// </summary>
    public TransactionalFilePublisher(
        IStagedFileSigner signer,
        IStagedFileVerifier verifier) : this(signer, verifier, null, null, null, null) {
    }

    internal TransactionalFilePublisher(
        IStagedFileSigner signer,
        IStagedFileVerifier verifier,
        TransactionalFilePipelineHooks? hooks) : this(
        signer,
        verifier,
        hooks,
        null,
        null,
        null) {
    }

    internal TransactionalFilePublisher(
        IStagedFileSigner signer,
        IStagedFileVerifier verifier,
        TransactionalFilePipelineHooks? hooks,
        Action<string>? runtimeEventSink,
        Action<string>? afterPublishedVerification = null,
        Action<string>? beforePublishedOutputDelete = null) {
        this.signer = signer ?? throw new ArgumentNullException(nameof(signer));
        this.verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        this.hooks = hooks;
        this.runtimeEventSink = runtimeEventSink;
        this.afterPublishedVerification = afterPublishedVerification;
        this.beforePublishedOutputDelete = beforePublishedOutputDelete;
    }

    /// <summary>
    /// Signs and publishes one intake file in a new attempt directory of its output root. A failure
    /// while the output is being written becomes OutputSaveFailed; the attempt directory is removed
    /// afterwards unless the attempt found its staged path replaced.
    /// </summary>
    public async Task<PublishReceipt> PublishAsync(IntakeFile file, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(file);
        ValidatePlan(file);
        string attemptDirectory = TransactionalStaging.CreateAttemptDirectory(file.OutputRoot);
        AttemptCleanupState cleanupState = new();
        try {
            return await ExecuteAttemptAsync(file, attemptDirectory, cleanupState, cancellationToken).ConfigureAwait(false);
        } catch (Exception exception) when (cleanupState.IsPublishingOutput && exception is not FilePipelineException) {
            throw new FilePipelineException(FilePipelineError.OutputSaveFailed, "The signed output could not be saved.", exception);
        } finally {
            if (cleanupState.AllowRecursiveCleanup) {
                try {
                    Directory.Delete(attemptDirectory, recursive: true);
                } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    // Left for TransactionalStaging.Recover once this process has ended.
                }
            }
        }
    }

    /// <summary>
    /// Mutable flags shared between the caller and an attempt. IsPublishingOutput is true from just
    /// after the commit-boundary hash check until the published file's identity and hash are
    /// confirmed. AllowRecursiveCleanup starts true and is cleared when the staged path is found to
    /// name something other than the verified file.
    /// </summary>
    private sealed class AttemptCleanupState {
        public bool IsPublishingOutput { get; set; }

        public bool AllowRecursiveCleanup { get; set; } = true;
    }

    /// <summary>
    /// Runs one signing attempt inside attemptDirectory and returns a receipt only if every
    /// identity and hash check passes; every failure surfaces as an exception.
    /// </summary>
    private async Task<PublishReceipt> ExecuteAttemptAsync(
        IntakeFile file,
        string attemptDirectory,
        AttemptCleanupState cleanupState,
        CancellationToken cancellationToken) {
        this.runtimeEventSink?.Invoke("source-hash-start");
        // The source stays open so the same handle can be rehashed at each boundary.
        // FileShare.Read keeps other processes from opening the original for writing while it is
        // held.
        await using FileStream source = OpenStableSource(file);
        string originalHash = await HashAsync(source, cancellationToken).ConfigureAwait(false);
        this.runtimeEventSink?.Invoke("source-hash-done");
        // HashAsync leaves the stream at its end, and the copy reads from the current position, so
        // the stream is rewound first.
        source.Position = 0;

        // The staged copy keeps the original extension: C:\in\tool.exe is staged as payload.exe in
        // the attempt directory.
        string stagedPath = Path.Combine(attemptDirectory, $"payload{Path.GetExtension(file.OriginalPath)}");
        this.runtimeEventSink?.Invoke("copy-to-staging-start");
        await CopySourceAsync(source, stagedPath, cancellationToken).ConfigureAwait(false);
        this.runtimeEventSink?.Invoke("copy-to-staging-done");
        cancellationToken.ThrowIfCancellationRequested();

        this.runtimeEventSink?.Invoke("signer-enter");
        await this.signer.SignAsync(stagedPath, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // The signer worked through the path, so the path is checked for reparse points before it
        // is opened and its identity captured.
        PathSafety.EnsureNoReparsePoints(stagedPath);

        // FileShare.Delete lets the later handle-based move and delete succeed while this stream
        // is still open.
        await using FileStream staged = new(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // This identity is the reference for every later check on the staged, committed and
        // published file.
        StableFileIdentity stagedIdentity = WindowsFileIdentity.FromHandle(staged.SafeFileHandle);

        await this.verifier.VerifyAsync(stagedPath, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // After verification the original is checked by name and by content: the path must still
        // open the intake file, and its hash must equal the first one.
        ValidateOriginalPathAndIdentity(file, source);
        string currentHash = await HashAsync(source, cancellationToken).ConfigureAwait(false);
        if (!originalHash.Equals(currentHash, StringComparison.Ordinal)) {
            throw new FilePipelineException(FilePipelineError.OriginalChanged, "The original file changed during the signing attempt.");
        }

        // Taken from the already-open staged handle, this hash is the one the receipt reports and
        // the published file must match.
        string publishedHash = await HashAsync(staged, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        using SafeFileHandle publishHandle = WindowsFileIdentity.OpenForMove(stagedPath);
        // A fresh handle opened for the move must name the same file as the verified stream;
        // otherwise the staged path was swapped after verification.
        if (WindowsFileIdentity.FromHandle(publishHandle) != stagedIdentity) {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The staged path no longer identifies the verified file before publication.");
        }

        // BeforeCommit receives the staged path, so the path is checked again afterwards. On a
        // mismatch the file held by publishHandle is deleted by handle, not by name, and recursive
        // cleanup is disabled.
        this.hooks?.BeforeCommit?.Invoke(stagedPath);
        if (!PathIdentifiesFile(stagedPath, stagedIdentity)) {
            cleanupState.AllowRecursiveCleanup = false;
            DeleteVerifiedStagedFile(publishHandle);
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The staged path no longer identifies the verified file at the commit boundary.");
        }

        this.runtimeEventSink?.Invoke("publish-start");
        // From here the hashes use CancellationToken.None, so cancellation cannot interrupt the
        // checks once the commit boundary is reached.
        string originalHashRecheck = await HashAsync(source, CancellationToken.None)
            .ConfigureAwait(false);
        if (!originalHash.Equals(originalHashRecheck, StringComparison.Ordinal)) {
            throw new FilePipelineException(
                FilePipelineError.OriginalChanged,
                "The original file changed at the commit boundary.");
        }
        
        // Set before the destination is touched, so any failure from here on is known to involve
        // output.
        cleanupState.IsPublishingOutput = true;

        string? destinationParent = Path.GetDirectoryName(file.DestinationPath);
        if (destinationParent is null) {
            throw new FilePipelineException(FilePipelineError.InvalidPlan, "The destination has no parent directory.");
        }

        // The parent directory is created if needed and then checked for reparse points. An
        // existing file or directory at the destination is rejected before the move is tried.
        Directory.CreateDirectory(destinationParent);
        PathSafety.EnsureNoReparsePoints(destinationParent);
        if (File.Exists(file.DestinationPath) || Directory.Exists(file.DestinationPath)) {
            throw DestinationCollision(file.DestinationPath);
        }

        try {
            // The move goes through the verified handle with no replace. If it fails and something
            // now exists at the destination, the error is reported as a collision; any other Win32
            // failure becomes an IOException.
            WindowsFileIdentity.MoveByHandleNoReplace(publishHandle, file.DestinationPath, true);
        } catch (Win32Exception exception) when (File.Exists(file.DestinationPath) || Directory.Exists(file.DestinationPath)) {
            throw DestinationCollision(file.DestinationPath, exception);
        } catch (Win32Exception exception) {
            throw new IOException("The verified staged file could not be published by identity.", exception);
        }
        // After a successful move the staged name should be empty. If anything exists there, the
        // attempt fails with InvalidPlan and recursive cleanup is disabled.
        if (File.Exists(stagedPath) || Directory.Exists(stagedPath)) {
            cleanupState.AllowRecursiveCleanup = false;
            DeleteVerifiedStagedFile(publishHandle);
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The staged path was replaced while the verified file was being published.");
        }

        // The destination is reopened by name. It is hashed only if it carries the staged
        // identity, and the attempt fails unless that hash equals publishedHash.
        await using FileStream published = new(
            file.DestinationPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        bool identityMatch = false;
        if (WindowsFileIdentity.FromHandle(published.SafeFileHandle) == stagedIdentity) {
            string currentPublishedFileHash = await HashAsync(published, CancellationToken.None)
                .ConfigureAwait(false);
            identityMatch = publishedHash.Equals(currentPublishedFileHash, StringComparison.Ordinal);
        }
        if (!identityMatch) {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The published file does not match the verified staged file.");
        }

        // The published file passed its checks, so the output flag is cleared before the final
        // check on the original.
        cleanupState.IsPublishingOutput = false;
        // The original handle is closed and the file is reopened through OpenStableSource, which
        // checks the intake identity again, so a replacement made after the close is caught.
        await source.DisposeAsync().ConfigureAwait(false);
        this.afterPublishedVerification?.Invoke(file.DestinationPath);
        await using FileStream publicationSource = OpenStableSource(file);
        string publicationOriginalHash = await HashAsync(publicationSource, CancellationToken.None)
            .ConfigureAwait(false);
        if (!originalHash.Equals(publicationOriginalHash, StringComparison.Ordinal)) {
            // If the original's content no longer matches the first hash, the new output is
            // removed, but only while the destination still has the staged identity.
            DeletePublishedOutputIfOwned(file.DestinationPath, stagedIdentity);
            throw new FilePipelineException(
                FilePipelineError.OriginalChanged,
                "The original file changed at the publication boundary.");
        }
        // The attempt id is the directory name after the .codesigner-staging- prefix: for
        // .codesigner-staging-7f3a the receipt carries 7f3a.
        PublishReceipt receipt = new(
            PublishStatus.Published,
            file.OriginalPath,
            file.DestinationPath,
            originalHash,
            publishedHash,
            Path.GetFileName(attemptDirectory)[".codesigner-staging-".Length..]);
        this.runtimeEventSink?.Invoke("publish-done");
        this.hooks?.AfterCommit();
        return receipt;
    }

    /// <summary>
    /// Opens the destination and deletes through that same handle, so the file whose identity was
    /// checked is the one removed.
    /// </summary>
    private void DeletePublishedOutputIfOwned(string destinationPath, StableFileIdentity expectedIdentity) {
        try {
            using SafeFileHandle destinationHandle = WindowsFileIdentity.OpenForMove(destinationPath);
            if (WindowsFileIdentity.FromHandle(destinationHandle) != expectedIdentity) {
                throw new FilePipelineException(
                    FilePipelineError.CleanupFailed,
                    "The published path no longer identifies the output created by this attempt.");
            }

            this.beforePublishedOutputDelete?.Invoke(destinationPath);
            WindowsFileIdentity.DeleteByHandle(destinationHandle);
        } catch (FilePipelineException) {
            throw;
        } catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException) {
            throw new FilePipelineException(
                FilePipelineError.CleanupFailed,
                "The output created by the failed publication attempt could not be removed.",
                exception);
        }
    }

    /// <summary>
    /// Returns false instead of throwing on I/O, access and intake-validation errors, so a missing
    /// or inaccessible path counts as not matching.
    /// </summary>
    private static bool PathIdentifiesFile(string path, StableFileIdentity expectedIdentity) {
        try {
            PathSafety.EnsureNoReparsePoints(path);
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return WindowsFileIdentity.FromHandle(file.SafeFileHandle) == expectedIdentity;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or IntakeValidationException) {
            return false;
        }
    }

    /// <summary>
    /// Only Win32 failures are converted to CleanupFailed; other exceptions propagate unchanged.
    /// </summary>
    private static void DeleteVerifiedStagedFile(SafeFileHandle handle) {
        try {
            WindowsFileIdentity.DeleteByHandle(handle);
        } catch (Win32Exception exception) {
            throw new FilePipelineException(
                FilePipelineError.CleanupFailed,
                "The verified staged file could not be removed by identity.",
                exception);
        }
    }

    /// <summary>
    /// The caller owns the returned stream. On an identity mismatch the stream is disposed before
    /// throwing so no handle is left open, and I/O or access errors are reported with the same
    /// OriginalChanged code.
    /// </summary>
    private static FileStream OpenStableSource(IntakeFile file) {
        try {
            FileStream stream = new(file.OriginalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (WindowsFileIdentity.FromHandle(stream.SafeFileHandle) != file.Identity) {
                stream.Dispose();
                throw new FilePipelineException(FilePipelineError.OriginalChanged,
                    "The original file identity changed after intake.");
            }
            return stream;
        } catch (FilePipelineException) {
            throw;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            throw new FilePipelineException(FilePipelineError.OriginalChanged,
                "The original file is no longer available for a stable read.",
                exception);
        }
    }

    /// <summary>
    /// Rejects reparse points on the path, then opens the original a second time and requires three
    /// identities to agree: the named file, the held stream and the intake record.
    /// </summary>
    private static void ValidateOriginalPathAndIdentity(IntakeFile file, FileStream stableSource) {
        PathSafety.EnsureNoReparsePoints(file.OriginalPath);
        try {
            using FileStream sameName = new(file.OriginalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            StableFileIdentity namedIdentity = WindowsFileIdentity.FromHandle(sameName.SafeFileHandle);
            StableFileIdentity openIdentity = WindowsFileIdentity.FromHandle(stableSource.SafeFileHandle);
            if (namedIdentity != openIdentity || namedIdentity != file.Identity) {
                throw new FilePipelineException(
                    FilePipelineError.OriginalChanged,
                    "The original path no longer names the intake file.");
            }
        } catch (FilePipelineException) {
            throw;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            throw new FilePipelineException(
                FilePipelineError.OriginalChanged,
                "The original path could not be revalidated.",
                exception);
        }
    }

    /// <summary>
    /// CreateNew makes the copy fail if a file already exists at the staged path, and
    /// FileShare.None keeps other openers out until the data is flushed and the stream closed.
    /// </summary>
    private static async Task CopySourceAsync(FileStream source, string stagedPath, CancellationToken cancellationToken) {
        await using FileStream destination = new(stagedPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes the whole file wherever the stream was positioned and leaves it at the end. Results
    /// are uppercase hex, compared ordinally by the callers.
    /// </summary>
    private static async Task<string> HashAsync(FileStream stream, CancellationToken cancellationToken) {
        stream.Position = 0;
        using SHA256 algorithm = SHA256.Create();
        byte[] hash = await algorithm.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private static void ValidatePlan(IntakeFile file) {
        string expectedOriginal = Path.GetFullPath(file.OriginalPath);
        string expectedRoot = Path.GetFullPath(file.OutputRoot);
        string expectedDestination = Path.GetFullPath(file.DestinationPath);
        
        if (!expectedOriginal.Equals(file.OriginalPath, StringComparison.OrdinalIgnoreCase) ||
            !expectedRoot.Equals(file.OutputRoot, StringComparison.OrdinalIgnoreCase) ||
            !expectedDestination.Equals(file.DestinationPath, StringComparison.OrdinalIgnoreCase) ||
            !PathSafety.IsWithinOrEqual(expectedDestination, expectedRoot) ||
            PathSafety.IsWithinOrEqual(expectedOriginal, expectedRoot)) {
            throw new FilePipelineException(FilePipelineError.InvalidPlan, "The intake plan contains unsafe or non-canonical paths.");
        }

        PathSafety.EnsureNoReparsePoints(expectedOriginal);
        PathSafety.EnsureNoReparsePoints(expectedRoot);
    }

    /// <summary>
    /// The message includes the destination path; the optional inner exception carries the failed
    /// move.
    /// </summary>
    private static FilePipelineException DestinationCollision(
        string destination,
        Exception? innerException = null) {
        return new FilePipelineException(
            FilePipelineError.DestinationCollision,
            "The destination already exists and will not be overwritten: " + destination,
            innerException);
    }
}
