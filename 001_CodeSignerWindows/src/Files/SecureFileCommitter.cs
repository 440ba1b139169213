/*
 * Moves a prepared candidate file onto its reserved staging file in the same directory, and proves
 * the content is unchanged before and after the move. The request's paths must already be full and
 * normalized, share a directory, and carry the declared extension. The candidate is hashed through
 * a read stream while its identity is captured; it is then moved by handle only if that handle
 * still shows the same identity. The published file is reopened and must match that identity, hash
 * and length before a receipt is returned. Every mismatch throws FilePipelineException with
 * InvalidPlan.
 */
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;

namespace CodeSigner.Windows.Files;

/// <summary>Identifies one exact candidate and its reserved staging file.</summary>
internal sealed record SecureFileCommitRequest(
    string CandidatePath,
    string StagingPath,
    string CandidateExtension,
    string CandidateSha256,
    long CandidateLength);

/// <summary>Proves the final path and content identity published by a secure committer.</summary>
public sealed record SecureFileCommitReceipt(string PublishedPath, string PublishedSha256, long PublishedLength);

/// <summary>Publishes an exact prepared candidate into its reserved owned staging file.</summary>
internal sealed class LocalStagingFileCommitter : ISecureFileCommitter
{
    /// <summary>
    /// Private, so the single shared Instance is the only object of this type.
    /// </summary>
    private LocalStagingFileCommitter()
    {
    }

    public static LocalStagingFileCommitter Instance { get; } = new();

    public bool IsAvailable => true;

    public async Task<SecureFileCommitReceipt> CommitAsync(SecureFileCommitRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var candidatePath = Path.GetFullPath(request.CandidatePath);
        var stagingPath = Path.GetFullPath(request.StagingPath);
        var candidateDirectory = Path.GetDirectoryName(candidatePath);
        var stagingDirectory = Path.GetDirectoryName(stagingPath);
        // Comparing each path with its own full form rejects relative or unnormalized input, so
        // "C:\out\..\out\a.exe" fails; 64 is the length of a hex-encoded SHA-256.
        if (!candidatePath.Equals(request.CandidatePath, StringComparison.OrdinalIgnoreCase) ||
            !stagingPath.Equals(request.StagingPath, StringComparison.OrdinalIgnoreCase) ||
            candidateDirectory is null ||
            !candidateDirectory.Equals(stagingDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(candidatePath).Equals(request.CandidateExtension, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(stagingPath).Equals(request.CandidateExtension, StringComparison.OrdinalIgnoreCase) ||
            request.CandidateLength < 0 ||
            request.CandidateSha256.Length != 64)
        {
            throw InvalidCommit();
        }

        EnsureSafePath(candidatePath);
        EnsureSafePath(stagingPath);
        StableFileIdentity candidateIdentity;
        string candidateHash;
        long candidateLength;
        // The stream is closed before the move, and the captured identity lets the later move
        // handle be matched to the file that was hashed.
        await using (var candidate = OpenForStableRead(candidatePath))
        {
            candidateIdentity = WindowsFileIdentity.FromHandle(candidate.SafeFileHandle);
            (candidateHash, candidateLength) = await ReadIdentityAsync(candidate, cancellationToken).ConfigureAwait(false);
        }

        // Ignore-case is needed because ToHexString gives uppercase and the request may hold
        // lowercase hex.
        if (candidateLength != request.CandidateLength ||
            !candidateHash.Equals(request.CandidateSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw InvalidCommit();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // When the candidate already sits at the staging path, no move happens and only the
        // verification below runs.
        if (!candidatePath.Equals(stagingPath, StringComparison.OrdinalIgnoreCase))
        {
            using var source = WindowsFileIdentity.OpenForMove(candidatePath);
            // A file swapped in between hashing and moving has a different identity and is
            // rejected here.
            if (WindowsFileIdentity.FromHandle(source) != candidateIdentity)
            {
                throw InvalidCommit();
            }

            // Overwrites the reserved staging file in place of it.
            WindowsFileIdentity.MoveByHandleReplace(source, stagingPath, replaceExisting: true);
        }

        EnsureSafePath(stagingPath);
        await using var published = OpenForStableRead(stagingPath);
        if (WindowsFileIdentity.FromHandle(published.SafeFileHandle) != candidateIdentity)
        {
            throw InvalidCommit();
        }

        // Once the file has moved, verification runs without the caller's token, so it cannot be
        // abandoned partway.
        var (publishedHash, publishedLength) = await ReadIdentityAsync(published, CancellationToken.None).ConfigureAwait(false);
        // Both hashes come from ToHexString, so an ordinal comparison is exact.
        if (publishedLength != candidateLength || !publishedHash.Equals(candidateHash, StringComparison.Ordinal))
        {
            throw InvalidCommit();
        }

        return new SecureFileCommitReceipt(stagingPath, publishedHash, publishedLength);
    }

    /// <summary>
    /// Sharing Read and Delete, but not Write, lets other readers in while blocking writers for as
    /// long as the stream is open.
    /// </summary>
    private static FileStream OpenForStableRead(string path) => new(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read | FileShare.Delete,
        bufferSize: 65536,
        FileOptions.SequentialScan | FileOptions.Asynchronous);

    private static void EnsureSafePath(string path)
    {
        try
        {
            PathSafety.EnsureNoReparsePoints(path);
        }
        catch (IntakeValidationException exception)
        {
            throw new FilePipelineException(FilePipelineError.InvalidPlan, "The verified candidate path is not safe for local staging commit.", exception);
        }
    }

    private static async Task<(string Hash, long Length)> ReadIdentityAsync(FileStream stream, CancellationToken cancellationToken)
    {
        // Rewinding makes the hash cover the whole file, whatever position the stream was left at.
        stream.Position = 0;
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return (Convert.ToHexString(hash), stream.Length);
    }

    private static FilePipelineException InvalidCommit() => new(
        FilePipelineError.InvalidPlan,
        "The verified candidate cannot be committed to the owned staging file.");
}
