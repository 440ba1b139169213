/*
 * Starts the signing utility and waits for it to exit, limited by a timeout and the caller's
 * token. Standard output and error are read at the same time as the wait, and each keeps its first
 * 8,192 characters plus a truncation flag. If the timeout or cancellation comes first, the whole
 * process tree is killed and the text read so far is still returned.
 */
using System.Diagnostics;
using System.Text;

namespace CodeSigner.Windows.Signing;

internal sealed class TrustedSdkSignToolProcessRunner : ITrustedSdkSignToolProcessRunner
{
    private const int OutputLimit = 8 * 1024;

    /// <summary>
    /// Precondition: startInfo must redirect standard output and error, because both readers are
    /// opened without a check. Cancellation before start throws, but once the process is running it
    /// is reported as an outcome.
    /// </summary>
    public async Task<SdkSignToolProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Process? process;

        try
        {
            process = Process.Start(startInfo);
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new SdkSignToolProcessResult(
                SdkSignToolProcessOutcome.StartFailed,
                null,
                string.Empty,
                string.Empty,
                false,
                false);
        }

        if (process is null)
        {
            return new SdkSignToolProcessResult(
                SdkSignToolProcessOutcome.StartFailed,
                null,
                string.Empty,
                string.Empty,
                false,
                false);
        }

        using (process)
        {
            Task<BoundedText> stdout = ReadBoundedAsync(process.StandardOutput, OutputLimit);
            Task<BoundedText> stderr = ReadBoundedAsync(process.StandardError, OutputLimit);
            // The exit wait uses CancellationToken.None so that only the delay reacts to the
            // token; a cancelled delay completes WhenAny without throwing and leads to the kill
            // branch.
            Task exit = process.WaitForExitAsync(CancellationToken.None);
            Task delay = Task.Delay(timeout, cancellationToken);
            Task completed = await Task.WhenAny(exit, delay).ConfigureAwait(false);

            if (!ReferenceEquals(completed, exit))
            {
                // The process can exit between WhenAny and this check, and in that case the kill
                // is skipped.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }

                // Waiting for exit lets the pipes close, so both readers reach end of stream.
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }

            BoundedText standardOutput = await stdout.ConfigureAwait(false);
            BoundedText standardError = await stderr.ConfigureAwait(false);

            if (ReferenceEquals(completed, exit))
            {
                await exit.ConfigureAwait(false);
                return new SdkSignToolProcessResult(
                    SdkSignToolProcessOutcome.Exited,
                    process.ExitCode,
                    standardOutput.Value,
                    standardError.Value,
                    standardOutput.Truncated,
                    standardError.Truncated);
            }

            // If the timeout elapsed but the token is cancelled by this point, the result still
            // says Cancelled.
            return new SdkSignToolProcessResult(
                cancellationToken.IsCancellationRequested
                    ? SdkSignToolProcessOutcome.Cancelled
                    : SdkSignToolProcessOutcome.TimedOut,
                null,
                standardOutput.Value,
                standardError.Value,
                standardOutput.Truncated,
                standardError.Truncated);
        }
    }

    /// <summary>
    /// Reads to end of stream even past the limit, which keeps the pipe drained. With limit 8192
    /// and 8000 characters held, a 1024-character read appends 192 and sets truncated, and later
    /// reads append nothing. Output of exactly 8192 characters gives truncated false, because the
    /// final zero-length read breaks first.
    /// </summary>
    private static async Task<BoundedText> ReadBoundedAsync(StreamReader reader, int limit)
    {
        var builder = new StringBuilder(Math.Min(limit, 1024));
        char[] buffer = new char[1024];
        var truncated = false;

        while (true)
        {
            int read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            int remaining = limit - builder.Length;
            if (remaining > 0)
            {
                builder.Append(buffer, 0, Math.Min(read, remaining));
            }

            truncated |= read > remaining;
        }

        return new BoundedText(builder.ToString(), truncated);
    }

    private sealed record BoundedText(string Value, bool Truncated);
}
