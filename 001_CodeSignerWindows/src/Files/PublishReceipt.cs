/*
 * Records the outcome of publishing one file: its status, source and destination paths, the
 * original file's SHA-256, the published file's hash (which may be null), and an attempt
 * identifier. FilePipelineException carries a typed pipeline error.
 */
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>Result of one publication pipeline.</summary>
public sealed record PublishReceipt(
    PublishStatus Status,
    string OriginalPath,
    string DestinationPath,
    string OriginalSha256,
    string? PublishedSha256,
    string AttemptId);

public sealed class FilePipelineException : Exception
{
    public FilePipelineException(
        FilePipelineError error,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
    }

    public FilePipelineError Error { get; }
}
