using System.Security.Cryptography.X509Certificates;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Tests.Windows;

public sealed class WindowsSigningTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("codesigner-signing-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string WritePe(string name)
    {
        var path = Path.Combine(root, name);
        File.WriteAllBytes(path, WindowsFilesBatchTests.PeBytes());
        return path;
    }

    [Fact]
    public void PeDigestSkipsTheChecksumAndCertificateTableButCoversSectionData()
    {
        var path = WritePe("a.exe");
        var provider = new AuthenticodePeImageDigestProvider();
        var digest = provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256);

        Assert.Equal(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        PeImageCertificateTable.Append(path, [0x30, 0x03, 0x02, 0x01, 0x07]);
        var record = Assert.Single(PeImageCertificateTable.Read(path).Records);
        Assert.Equal([0x30, 0x03, 0x02, 0x01, 0x07], record.Content);
        Assert.Equal(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        using (var stream = File.OpenWrite(path))
        {
            stream.Position = 88 + 64;
            stream.WriteByte(0x5A);
        }
        Assert.Equal(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        using (var stream = File.OpenWrite(path))
        {
            stream.Position = 0x300;
            stream.WriteByte(0x5A);
        }
        Assert.NotEqual(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        Assert.Equal(20, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha1).Length);
    }

    [Fact]
    public void RedactorMasksThumbprintsSecretsAndNamedValuesAndBoundsTheOutput()
    {
        var thumbprint = new string('a', 40);
        var output = SdkSignToolOutputRedactor.Redact($"signing C:\\out\\tool.exe with {thumbprint} password=hunter2 {new string('b', 41)}", [@"C:\out\tool.exe"]);

        Assert.Equal($"signing [REDACTED_VALUE] with [REDACTED_THUMBPRINT] password[REDACTED_SECRET] {new string('b', 41)}", output.Value);
        Assert.False(output.Truncated);
        Assert.True(SdkSignToolOutputRedactor.Redact(new string('x', 5000), []).Truncated);
    }

    [Fact]
    public async Task CompatibilityGatePublishesOnlyAFullySignedAndVerifiedCopy()
    {
        var input = WritePe("in.exe");
        var certificate = CertificateReference.Create(StoreLocation.CurrentUser, "My", new string('a', 40));
        var plan = CompatibilitySigningPlan.CreateDual(certificate, certificate, new Uri("http://timestamp.invalid/"));

        var signed = await new CompatibilityGateRunner(new FakeLegs(failAt: null), new FakeVerifier()).RunAsync(input, Path.Combine(root, "ok.exe"), plan, CancellationToken.None);
        var secondFailed = await new CompatibilityGateRunner(new FakeLegs(failAt: 1), new FakeVerifier()).RunAsync(input, Path.Combine(root, "bad.exe"), plan, CancellationToken.None);
        var exists = await new CompatibilityGateRunner(new FakeLegs(failAt: null), new FakeVerifier()).RunAsync(input, Path.Combine(root, "ok.exe"), plan, CancellationToken.None);

        Assert.True(signed.Succeeded);
        Assert.Equal(WindowsFilesBatchTests.PeBytes().Length + 2, new FileInfo(Path.Combine(root, "ok.exe")).Length);
        Assert.Equal((NativeSigningReasonCode.SecondLegFailed, (int?)1), (secondFailed.ReasonCode, secondFailed.FailedLegIndex));
        Assert.Equal(NativeSigningReasonCode.DestinationExists, exists.ReasonCode);
        Assert.Equal(["in.exe", "ok.exe"], Directory.GetFiles(root).Select(Path.GetFileName).Order());
    }

    private sealed class FakeLegs(int? failAt) : INativeSigningLegExecutor
    {
        private int calls;

        public Task<NativeSigningResult> ExecuteAsync(string path, SignatureLeg leg, CancellationToken cancellationToken)
        {
            if (calls++ == failAt) return Task.FromResult(NativeSigningResult.Failure(NativeSigningReasonCode.NativeSigningFailed, unchecked((int)0x80004005)));
            File.AppendAllText(path, "S");
            return Task.FromResult(NativeSigningResult.Success());
        }
    }

    private sealed class FakeVerifier : INativeSignedFileVerifier
    {
        public Task<NativeSigningResult> VerifyAsync(string path, CompatibilitySigningPlan plan, CancellationToken cancellationToken) =>
            Task.FromResult(NativeSigningResult.Success());
    }
}
