/*
 * Runs a child process, writes an optional UTF-8 payload to its standard input and drains both
 * output streams at the same time, then waits for exit and returns the exit code with the stream
 * data. Standard output is captured up to a cap, while standard error is only counted. Exceeding a
 * cap gives CommunicationFailed. An I/O, state or cancellation failure also gives
 * CommunicationFailed and kills the process tree first.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace CodeSigner.Windows.Signing;

internal sealed class SystemWindowsPowerShellProcessRunner : IWindowsPowerShellProcessRunner
{
    /// <summary>
    /// Output beyond these caps is still read but discarded, and the stream is flagged as over its
    /// limit.
    /// </summary>
    private const int MaximumStandardOutputBytes = 32 * 1024;
    private const int MaximumStandardErrorBytes = 8 * 1024;

    public async Task<WindowsPowerShellProcessResult> RunAsync(
        ProcessStartInfo startInfo,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        // Supplies a strict, BOM-less UTF-8 decoder only when the caller left the encoding unset.
        startInfo.StandardOutputEncoding ??= new System.Text.UTF8Encoding(
            false,
            true);
        using var process = new Process { StartInfo = startInfo };
        // A false Start means no new process was launched, and the run is reported as Rejected
        // with exit code -1.
        if (!process.Start())
        {
            return new WindowsPowerShellProcessResult(
                -1,
                WindowsPowerShellProcessStartFailure.Rejected);
        }

        // The readers go on to end-of-file, so a cancellation kills the process tree to close
        // the pipes that a running child still holds.
        using var killOnCancel = cancellationToken.Register(() => TryKill(process));
        try
        {
            // The writer and both readers run at once, because doing them in sequence could
            // deadlock when the child fills one pipe while waiting on another.
            var writeTask = WriteStandardInputAsync(
                process,
                startInfo,
                standardInput,
                cancellationToken);
            var outputTask = ReadBoundedAsync(
                process.StandardOutput.BaseStream,
                MaximumStandardOutputBytes,
                true);
            var errorTask = ReadBoundedAsync(
                process.StandardError.BaseStream,
                MaximumStandardErrorBytes,
                false);

            await Task.WhenAll(writeTask, outputTask, errorTask).ConfigureAwait(false);
            // Overrunning either cap marks the run as failed, but the exit code and truncated data
            // are still returned.
            WindowsPowerShellProcessStartFailure streamFailure =
                writeTask.IsFaulted || outputTask.Result.LimitExceeded
                || errorTask.Result.LimitExceeded
                    ? WindowsPowerShellProcessStartFailure.CommunicationFailed
                    : WindowsPowerShellProcessStartFailure.None;
            // This is reached only after both streams hit end-of-file, and a cancellation here
            // goes to the catch below.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // A child killed on cancellation may already have exited, which WaitForExitAsync does
            // not report as cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            return new WindowsPowerShellProcessResult(
                process.ExitCode,
                streamFailure,
                outputTask.Result.Payload,
                outputTask.Result.LimitExceeded,
                errorTask.Result.Bytes,
                errorTask.Result.LimitExceeded,
                null);
        }
        catch (Exception exception) when (
            exception is IOException
            or InvalidOperationException
            or OperationCanceledException)
        {
            // Other exception types propagate without killing the child.
            TryKill(process);
            return new WindowsPowerShellProcessResult(
                1,
                WindowsPowerShellProcessStartFailure.CommunicationFailed);
        }
    }

    /// <summary>
    /// A non-null payload without redirected input throws, which RunAsync turns into
    /// CommunicationFailed. The finally block closes stdin so the child sees end-of-input even when
    /// nothing was written or the write failed.
    /// </summary>
    private static async Task WriteStandardInputAsync(
        Process process,
        ProcessStartInfo startInfo,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        if (!startInfo.RedirectStandardInput)
        {
            if (standardInput is not null)
            {
                throw new InvalidOperationException(
                    "Standard input must be redirected for a piped payload.");
            }

            return;
        }

        try
        {
            if (standardInput is not null)
            {
                var payload = new System.Text.UTF8Encoding(false).GetBytes(
                    standardInput);
                await process.StandardInput.BaseStream.WriteAsync(
                    payload,
                    cancellationToken).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            TryCloseStandardInput(process, startInfo);
        }
    }

    /// <summary>
    /// Reads to end-of-file regardless of cancellation and caps the count at limit + 1. For
    /// example, with limit 8192, reads of 4096 and 4096 give 8192, which is not exceeded. One more
    /// byte gives min(8193, 8193) = 8193, which is exceeded, and later reads leave the count there.
    /// </summary>
    private static async Task<BoundedRead> ReadBoundedAsync(
        Stream stream,
        int limit,
        bool capture)
    {
        var buffer = new byte[4096];
        using var payload = capture ? new MemoryStream(
            Math.Min(limit, buffer.Length)) : null;
        var bytes = 0;
        var captured = 0;
        var limitExceeded = false;
        int read;
        while ((read = await stream.ReadAsync(buffer, CancellationToken.None)
            .ConfigureAwait(false)) != 0)
        {
            // Preserve one byte beyond the configured bound so a producer that
            // reached the bound is not mistaken for a complete, smaller stream.
            if (bytes <= limit)
            {
                bytes = Math.Min(limit + 1, checked(bytes + read));
                limitExceeded = bytes > limit;
            }

            // Only the first limit bytes are captured, so a 4096-byte read with 1000 bytes of room
            // left copies 1000.
            if (capture && captured < limit)
            {
                var length = Math.Min(read, limit - captured);
                payload!.Write(buffer, 0, length);
                captured += length;
            }
        }

        return new BoundedRead(payload?.ToArray() ?? Array.Empty<byte>(), bytes, limitExceeded);
    }

    /// <summary>
    /// Errors from a pipe that is already closed or broken are ignored.
    /// </summary>
    private static void TryCloseStandardInput(
        Process process,
        ProcessStartInfo startInfo)
    {
        if (!startInfo.RedirectStandardInput)
        {
            return;
        }

        try
        {
            process.StandardInput.Close();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or IOException)
        {
        }
    }

    /// <summary>
    /// Kills the whole process tree, ignoring a race with exit or an unsupported platform.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
        }
    }

    private sealed record BoundedRead(byte[] Payload, int Bytes, bool LimitExceeded)
    {
        internal static BoundedRead Empty { get; } = new(Array.Empty<byte>(), 0, false);
    }
}
