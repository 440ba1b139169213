/*
 * Signs a staged script or package through Windows PowerShell 5.1: Set-AuthenticodeSignature runs
 * on a working copy beside the owned stage, with the plan's certificate from the Windows store. Its
 * -TimestampServer takes the plan's timestamp URL but asks for a legacy Authenticode timestamp and
 * accepts only http, so the RFC 3161 timestamp that the plan names is not applied here. The SIP
 * verifier must then accept the working copy against the original,
 * and only a copy and a stage that still have the identity and hash seen before are swapped in
 * place. Where Windows PowerShell is not present the result is BridgeUnavailable.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;

namespace CodeSigner.Windows.Signing;

public sealed class WindowsPowerShellSipBridge : IWindowsSipSigningBridge
{
    private const int InvalidArgumentHResult = unchecked((int)0x80070057);
    private const int NotSupportedHResult = unchecked((int)0x80070032);
    private const int FailureHResult = unchecked((int)0x80004005);
    private const int CancelledHResult = unchecked((int)0x800704C7);
    private readonly IWindowsPowerShellEnvironment environment;
    private readonly IWindowsPowerShellProcessRunner runner;
    private readonly IWindowsSipSignatureVerifier verifier;
    private readonly IWindowsSipAtomicFileReplacer replacer;

    public WindowsPowerShellSipBridge()
        : this(
            new SystemWindowsPowerShellEnvironment(),
            new SystemWindowsPowerShellProcessRunner(),
            new WindowsSipSignatureVerifier(new CryptSipSignableSubjectProbe()),
            new SystemWindowsSipAtomicFileReplacer())
    {
    }

    internal WindowsPowerShellSipBridge(
        IWindowsPowerShellEnvironment environment,
        IWindowsPowerShellProcessRunner runner,
        IWindowsSipSignatureVerifier verifier,
        IWindowsSipAtomicFileReplacer replacer)
    {
        this.environment = environment;
        this.runner = runner;
        this.verifier = verifier;
        this.replacer = replacer;
    }

    public async Task<WindowsSipSigningResult> ExecuteAsync(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        Func<WindowsSipSigningPhase, CancellationToken, ValueTask>? reportPhase,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Engine != SigningEngine.WindowsSip || plan.Legs.Count != 1)
        {
            return WindowsSipSigningResult.Failure(WindowsSipSigningError.PolicyRejected, InvalidArgumentHResult);
        }

        string stage;
        string originalSha256;
        try
        {
            stage = TransactionalStaging.EnsureActiveOwnedStagedFile(stagedPath, stagingOwnerPid, stagingOwnerStartUtc);
            originalSha256 = Hash(originalPath);
            if (!string.Equals(originalSha256, Hash(stage), StringComparison.Ordinal))
            {
                return WindowsSipSigningResult.Failure(WindowsSipSigningError.FileUnavailable, FailureHResult, originalSha256);
            }
        }
        catch (Exception exception) when (exception is FilePipelineException or IntakeValidationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return WindowsSipSigningResult.Failure(WindowsSipSigningError.FileUnavailable, exception.HResult < 0 ? exception.HResult : FailureHResult);
        }

        string powerShell = WindowsPowerShellBridgeReadinessProbe.ExecutablePath(environment.IsWindows ? environment.WindowsDirectory : string.Empty);
        if (!environment.IsWindows || !environment.FileExists(powerShell))
        {
            return WindowsSipSigningResult.Failure(WindowsSipSigningError.BridgeUnavailable, NotSupportedHResult, originalSha256);
        }

        string work = Path.Combine(Path.GetDirectoryName(stage)!, $".codesigner-sip-{Guid.NewGuid():N}{Path.GetExtension(stage)}");
        try
        {
            File.Copy(stage, work, overwrite: false);
            if (reportPhase is not null) await reportPhase(WindowsSipSigningPhase.Signing, cancellationToken).ConfigureAwait(false);
            var startInfo = new ProcessStartInfo(powerShell)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", "-" })
            {
                startInfo.ArgumentList.Add(argument);
            }

            WindowsPowerShellProcessResult run = await runner.RunAsync(startInfo, Script(plan.Legs[0], work), cancellationToken).ConfigureAwait(false);
            if (run.StartFailure != WindowsPowerShellProcessStartFailure.None)
            {
                return WindowsSipSigningResult.Failure(WindowsSipSigningError.BridgeUnavailable, FailureHResult, originalSha256);
            }

            if (run.ExitCode != 0)
            {
                return WindowsSipSigningResult.Failure(WindowsSipSigningError.PowerShellError, FailureHResult, originalSha256);
            }

            if (reportPhase is not null) await reportPhase(WindowsSipSigningPhase.Validating, cancellationToken).ConfigureAwait(false);
            if (!verifier.VerifyExisting(originalPath, work, plan).Succeeded)
            {
                return WindowsSipSigningResult.Failure(WindowsSipSigningError.ValidationFailed, FailureHResult, originalSha256);
            }

            string signedSha256 = Hash(work);
            if (!replacer.TryReplace(work, ReadIdentity(work), signedSha256, stage, ReadIdentity(stage), originalSha256))
            {
                return WindowsSipSigningResult.Failure(WindowsSipSigningError.FileUnavailable, FailureHResult, originalSha256);
            }

            return WindowsSipSigningResult.Success(originalSha256, signedSha256);
        }
        catch (OperationCanceledException)
        {
            return WindowsSipSigningResult.Failure(WindowsSipSigningError.Cancelled, CancelledHResult, originalSha256);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return WindowsSipSigningResult.Failure(WindowsSipSigningError.FileUnavailable, exception.HResult < 0 ? exception.HResult : FailureHResult, originalSha256);
        }
        finally
        {
            File.Delete(work);
        }
    }

    /// <summary>
    /// True only when the path still opens the file with the expected identity and content hash.
    /// </summary>
    internal static bool ValidateAtomicReplacementCandidate(string path, WindowsSipFileIdentity expectedIdentity, string expectedSha256)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return ToSipIdentity(WindowsFileIdentity.FromHandle(stream.SafeFileHandle)) == expectedIdentity
                && string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static WindowsSipFileIdentity ReadIdentity(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ToSipIdentity(WindowsFileIdentity.FromHandle(stream.SafeFileHandle));
    }

    /// <summary>
    /// NTFS keeps the 64-bit file reference in the first half of the 128-bit id, statx the inode in
    /// the last; the halves are folded so that the part that identifies the file is kept.
    /// </summary>
    private static WindowsSipFileIdentity ToSipIdentity(StableFileIdentity identity) =>
        new((uint)identity.VolumeSerialNumber, Convert.ToUInt64(identity.FileId[..^16], 16) ^ Convert.ToUInt64(identity.FileId[^16..], 16));

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// The script read from standard input; each value is a single-quoted PowerShell literal.
    /// </summary>
    private static string Script(CodeSigner.Core.Signing.SignatureLeg leg, string path)
    {
        static string Quote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        string location = leg.Certificate.StoreLocation == CertificateStoreLocation.LocalMachine ? "LocalMachine" : "CurrentUser";
        return string.Join('\n',
            "$ErrorActionPreference = 'Stop'",
            $"$certificate = Get-Item -LiteralPath {Quote($@"Cert:\{location}\{leg.Certificate.StoreName}\{leg.Certificate.Thumbprint}")}",
            $"$result = Set-AuthenticodeSignature -LiteralPath {Quote(path)} -Certificate $certificate -HashAlgorithm SHA256 -TimestampServer {Quote(leg.Timestamp.Uri.AbsoluteUri)} -IncludeChain NotRoot",
            "if ($result.Status -ne 'Valid') { exit 2 }",
            "exit 0",
            string.Empty);
    }
}
