/*
 * Signs a copy of an input file one leg at a time and publishes it under a new output path only
 * after every step has passed. RunAsync checks the paths, records the input's SHA-256 hex digest
 * and picks a uniquely named staging file beside the output. ExecuteStagedAsync then copies the
 * input to staging, runs each plan leg through the signer in order, verifies the staged file,
 * confirms the input is unchanged and moves staging onto the output. RunAsync deletes any leftover
 * staging file on every path before it returns the result or rethrows a captured exception.
 */
namespace CodeSigner.Windows.Signing;

public sealed class CompatibilityGateRunner
{
    private readonly INativeSigningLegExecutor signer;
    private readonly INativeSignedFileVerifier verifier;

    public CompatibilityGateRunner(INativeSigningLegExecutor signer, INativeSignedFileVerifier verifier)
    {
        this.signer = signer;
        this.verifier = verifier;
    }

    public async Task<CompatibilityGateResult> RunAsync(
        string inputPath,
        string outputPath,
        CompatibilitySigningPlan plan,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(inputPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(plan);

        var input = Path.GetFullPath(inputPath);
        var output = Path.GetFullPath(outputPath);
        // The comparison ignores case, so "C:\App.exe" and "c:\app.EXE" count as the same file and
        // are rejected, like a missing input.
        if (!File.Exists(input) || string.Equals(input, output, StringComparison.OrdinalIgnoreCase))
        {
            return new CompatibilityGateResult(false, NativeSigningReasonCode.InvalidInput, unchecked((int)0x80070057), string.Empty, null);
        }

        // This hash is taken before the try block. A cancellation or I/O error here propagates as
        // an exception instead of becoming a Cancelled result.
        var originalHash = await HashAsync(input, cancellationToken).ConfigureAwait(false);
        if (File.Exists(output))
        {
            return new CompatibilityGateResult(false, NativeSigningReasonCode.DestinationExists, unchecked((int)0x80070050), originalHash, null);
        }
        var directory = Path.GetDirectoryName(output);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return new CompatibilityGateResult(false, NativeSigningReasonCode.InvalidInput, unchecked((int)0x80070003), originalHash, null);
        }

        // For example, output "D:\out\app.exe" gives staging "D:\out\app.partial-<32 hex
        // digits>.exe". The staging file keeps the output's directory and extension.
        var staging = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(output) + ".partial-" + Guid.NewGuid().ToString("N") + Path.GetExtension(output));

        CompatibilityGateResult? primaryResult = null;
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? primaryException = null;
        try
        {
            primaryResult = await ExecuteStagedAsync(input, output, staging, originalHash, plan, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only cancellations raised inside the staged work become a result. The staging
            // cleanup below still runs.
            primaryResult = new CompatibilityGateResult(false, NativeSigningReasonCode.Cancelled, unchecked((int)0x800704c7), originalHash, null);
        }
        catch (Exception ex)
        {
            // The exception is captured so that cleanup can run first, and it is then rethrown
            // with its original stack trace.
            primaryException = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
        }

        try
        {
            if (File.Exists(staging))
            {
                File.Delete(staging);
            }
        }
        catch (Exception) when (primaryResult is not null || primaryException is not null)
        {
            // Preserve the primary classification; staging is disposable.
        }

        primaryException?.Throw();
        return primaryResult ?? throw new InvalidOperationException("The compatibility gate completed without a result.");
    }

    private async Task<CompatibilityGateResult> ExecuteStagedAsync(
        string input,
        string output,
        string staging,
        string originalHash,
        CompatibilitySigningPlan plan,
        CancellationToken cancellationToken)
    {
        // With overwrite false, the copy throws if the staging name already exists.
        File.Copy(input, staging, false);
        for (var index = 0; index < plan.Legs.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await signer.ExecuteAsync(staging, plan.Legs[index], cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                // Example: with two legs, a generic native failure on leg index 1 is reported as
                // SecondLegFailed with index 1. A failure on leg 0 keeps the signer's own code.
                var reason = index == 1 && result.ReasonCode == NativeSigningReasonCode.NativeSigningFailed
                    ? NativeSigningReasonCode.SecondLegFailed
                    : result.ReasonCode;
                return new CompatibilityGateResult(false, reason, result.HResult, originalHash, null, index);
            }
        }

        var verification = await verifier.VerifyAsync(staging, plan, cancellationToken).ConfigureAwait(false);
        if (!verification.Succeeded)
        {
            return new CompatibilityGateResult(false, verification.ReasonCode, verification.HResult, originalHash, null);
        }

        // The input is re-hashed to detect changes made while signing. A mismatch fails the run
        // even though the staged file passed verification.
        var afterHash = await HashAsync(input, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(originalHash, afterHash, StringComparison.Ordinal))
        {
            return new CompatibilityGateResult(false, NativeSigningReasonCode.OriginalChanged, unchecked((int)0x80004005), originalHash, null);
        }

        // The staged file is hashed before the move, so the returned hash describes the published
        // bytes. If something created the output meanwhile, File.Move throws, and RunAsync
        // captures that exception and removes staging.
        var stagedHash = await HashAsync(staging, cancellationToken).ConfigureAwait(false);
        File.Move(staging, output);
        return new CompatibilityGateResult(true, NativeSigningReasonCode.None, 0, originalHash, stagedHash);
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }
}
