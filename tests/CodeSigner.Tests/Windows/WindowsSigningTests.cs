/*
 * Tests the Windows signing pieces against real PE bytes and fakes. The pieces covered are the
 * Authenticode image digest, the sign-tool output redactor, the dual-leg compatibility gate, the
 * managed PE signing engine, the production executor, the PowerShell script bridge and its process
 * runner, and the existing-signature inspector. Each test instance gets its own temporary root
 * directory, which Dispose deletes with everything in it. The engine and executor tests use
 * LocalSigningSetup. It puts a self-signed code-signing certificate in CurrentUser\My and serves
 * RFC 3161 replies on a loopback port. It must be disposed so the certificate leaves the store and
 * the listener loop ends.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Core.Signing;
using CodeSigner.Tests.Core;
using SignatureLeg = CodeSigner.Windows.Signing.SignatureLeg;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Tests.Windows;

public sealed class WindowsSigningTests : IDisposable
{
    /// <summary>
    /// Created once per test class instance, so each test writes into a fresh directory and file
    /// names such as "in.exe" or "ok.exe" cannot collide across tests.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("codesigner-signing-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Writes the shared sample PE bytes under the given name in this test's root and returns the
    /// full path, so every test starts from the same unsigned image.
    /// </summary>
    private string WritePe(string name)
    {
        var path = Path.Combine(root, name);
        File.WriteAllBytes(path, WindowsFilesBatchTests.PeBytes());
        return path;
    }

    /// <summary>
    /// The digest must stay the same when the certificate table gains a record and when the byte at
    /// offset 152 (88 + 64) changes. It must differ once a byte at 0x300 changes. This lets a
    /// signed file be checked against the digest of its unsigned form.
    /// </summary>
    [Fact]
    public void PeDigestSkipsTheChecksumAndCertificateTableButCoversSectionData()
    {
        var path = WritePe("a.exe");
        var provider = new AuthenticodePeImageDigestProvider();
        var digest = provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256);

        Assert.Equal(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        // Appending a record grows the certificate table, and the next two asserts show it reads
        // back unchanged yet leaves the digest as it was.
        PeImageCertificateTable.Append(path, [0x30, 0x03, 0x02, 0x01, 0x07]);
        var record = Assert.Single(PeImageCertificateTable.Read(path).Records);
        Assert.Equal([0x30, 0x03, 0x02, 0x01, 0x07], record.Content);
        Assert.Equal(digest, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha256));
        // File.OpenWrite does not truncate, so this overwrites exactly one byte in place and keeps
        // the file length, isolating the effect of that single byte.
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
        // SHA-1 gives a 20-byte digest, which shows the provider switches hash by the algorithm
        // argument rather than always using SHA-256.
        Assert.Equal(20, provider.ComputeDigest(path, NativeDigestAlgorithm.Sha1).Length);
    }

    /// <summary>
    /// Any path passed in the list becomes [REDACTED_VALUE], and a run of exactly 40 hex characters
    /// becomes [REDACTED_THUMBPRINT]. In "password=hunter2", both the '=' and the value are
    /// replaced by [REDACTED_SECRET]. The 41-character run of 'b' is kept, so thumbprint matching
    /// needs the exact length.
    /// </summary>
    [Fact]
    public void RedactorMasksThumbprintsSecretsAndNamedValuesAndBoundsTheOutput()
    {
        var thumbprint = new string('a', 40);
        var output = SdkSignToolOutputRedactor.Redact($"signing C:\\out\\tool.exe with {thumbprint} password=hunter2 {new string('b', 41)}", [@"C:\out\tool.exe"]);

        Assert.Equal($"signing [REDACTED_VALUE] with [REDACTED_THUMBPRINT] password[REDACTED_SECRET] {new string('b', 41)}", output.Value);
        Assert.False(output.Truncated);
        // A 5000-character input is over the output bound, so the result is flagged Truncated.
        Assert.True(SdkSignToolOutputRedactor.Redact(new string('x', 5000), []).Truncated);
    }

    /// <summary>
    /// Each successful fake leg appends one byte, so a fully signed dual-plan copy is two bytes
    /// longer than the input. Asserting that length proves both legs ran on the published file.
    /// </summary>
    [Fact]
    public async Task CompatibilityGatePublishesOnlyAFullySignedAndVerifiedCopy()
    {
        var input = WritePe("in.exe");
        var certificate = CertificateReference.Create(StoreLocation.CurrentUser, "My", new string('a', 40));
        var plan = CompatibilitySigningPlan.CreateDual(certificate, certificate, new Uri("http://timestamp.invalid/"));

        var signed = await new CompatibilityGateRunner(new FakeLegs(failAt: null), new FakeVerifier()).RunAsync(input, Path.Combine(root, "ok.exe"), plan, CancellationToken.None);
        // failAt: 1 makes the second leg fail, so "bad.exe" must not appear in the root, and the
        // reason names that leg by index 1.
        var secondFailed = await new CompatibilityGateRunner(new FakeLegs(failAt: 1), new FakeVerifier()).RunAsync(input, Path.Combine(root, "bad.exe"), plan, CancellationToken.None);
        // Reuses "ok.exe", which the first run has already published, so the gate must refuse
        // instead of overwriting it.
        var exists = await new CompatibilityGateRunner(new FakeLegs(failAt: null), new FakeVerifier()).RunAsync(input, Path.Combine(root, "ok.exe"), plan, CancellationToken.None);

        Assert.True(signed.Succeeded);
        Assert.Equal(WindowsFilesBatchTests.PeBytes().Length + 2, new FileInfo(Path.Combine(root, "ok.exe")).Length);
        Assert.Equal((NativeSigningReasonCode.SecondLegFailed, (int?)1), (secondFailed.ReasonCode, secondFailed.FailedLegIndex));
        Assert.Equal(NativeSigningReasonCode.DestinationExists, exists.ReasonCode);
        // Directory.GetFiles only lists the root's top level. Exactly these two names show that
        // the failed run published nothing and no working copy was left beside the outputs.
        Assert.Equal(["in.exe", "ok.exe"], Directory.GetFiles(root).Select(Path.GetFileName).Order());
    }

    /// <summary>
    /// Builds a 2048-bit RSA self-signed certificate that is valid from a day ago to 30 days ahead,
    /// with a critical EKU of the given OID. Round-tripping through a PFX export returns a
    /// certificate with its own exportable private key. That copy is still usable after the local
    /// key and certificate are disposed at the end of the method.
    /// </summary>
    internal static X509Certificate2 SelfSigned(string name, string eku)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(eku)], critical: true));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>A local RFC 3161 authority: it answers each request with a token over its imprint.</summary>
    private static async Task ServeTimestampsAsync(HttpListener listener, X509Certificate2 authority)
    {
        // Runs until DisposeAsync stops the listener. GetContextAsync then throws, and the catch
        // returns, which completes the task that DisposeAsync awaits.
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            // Reads only the first two fields of the TimeStampReq sequence: it skips the version
            // and takes the message imprint as raw DER. The imprint is echoed back byte for byte,
            // so the token always matches whatever the client hashed.
            var request = new AsnReader(body.ToArray(), AsnEncodingRules.DER).ReadSequence();
            request.ReadInteger();
            var imprint = request.ReadEncodedValue().ToArray();
            // The TSTInfo holds version 1, a fixed policy OID, the echoed imprint, serial number 7
            // and the current time with whole seconds.
            var tstInfo = new AsnWriter(AsnEncodingRules.DER);
            tstInfo.PushSequence();
            tstInfo.WriteInteger(1);
            tstInfo.WriteObjectIdentifier("1.2.3.4");
            tstInfo.WriteEncodedValue(imprint);
            tstInfo.WriteInteger(7);
            tstInfo.WriteGeneralizedTime(DateTimeOffset.UtcNow, omitFractionalSeconds: true);
            tstInfo.PopSequence();
            // 1.2.840.113549.1.9.16.1.4 is the standard TSTInfo content type, so the signer
            // receives a token it can parse as an RFC 3161 timestamp.
            var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), tstInfo.Encode()));
            // Only the authority's own certificate goes into the token. silent: true keeps signing
            // from prompting for key access.
            token.ComputeSignature(new CmsSigner(authority) { IncludeOption = X509IncludeOption.EndCertOnly }, silent: true);
            // The TimeStampResp is a status sequence holding 0, meaning granted, followed by the
            // token, so the client treats every reply as successful.
            var response = new AsnWriter(AsnEncodingRules.DER);
            response.PushSequence();
            response.PushSequence();
            response.WriteInteger(0);
            response.PopSequence();
            response.WriteEncodedValue(token.Encode());
            response.PopSequence();
            var bytes = response.Encode();
            context.Response.ContentType = "application/timestamp-reply";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>A code-signing certificate in CurrentUser\My and a timestamp authority on this machine.</summary>
    private sealed class LocalSigningSetup : IAsyncDisposable
    {
        private readonly X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
        private readonly X509Certificate2 authority = SelfSigned("CodeSigner test authority", "1.3.6.1.5.5.7.3.8");
        private readonly HttpListener listener = new();
        private readonly Task serving;

        /// <summary>
        /// Signer is a property initializer, which runs before this body, so the certificate exists
        /// by the time it is added to the store.
        /// </summary>
        public LocalSigningSetup()
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(Signer);
            // Binding a TcpListener to port 0 makes the system pick a free loopback port. The
            // probe is stopped right away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in '/'. The same string is handed out as the plan's
            // timestamp URL, so requests reach this listener.
            TimestampUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(TimestampUrl);
            listener.Start();
            // Not awaited: the loop runs in the background for the life of the setup and is
            // awaited only in DisposeAsync.
            serving = ServeTimestampsAsync(listener, authority);
        }

        public X509Certificate2 Signer { get; } = SelfSigned("CodeSigner test signer", "1.3.6.1.5.5.7.3.3");

        public string TimestampUrl { get; }

        /// <summary>
        /// A single-leg ".exe" plan that names the signer by its store location and thumbprint and
        /// uses the local timestamp URL. Both Value! reads rely on these inputs being accepted.
        /// </summary>
        public SigningPlan Plan => SigningPlan.TryCreateSingle(
            CertificateRef.TryCreate(CertificateStoreLocation.CurrentUser, "My", Signer.Thumbprint).Value!, ".exe", TimestampUrl).Value!;

        /// <summary>
        /// Stop comes first so the serving loop can return before it is awaited. Removing the
        /// certificate afterwards leaves CurrentUser\My as it was before the test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            listener.Stop();
            await serving;
            listener.Close();
            store.Remove(Signer);
            store.Dispose();
            Signer.Dispose();
            authority.Dispose();
        }
    }

    /// <summary>
    /// Signs a real PE stage, then decodes the single certificate record it wrote. The record must
    /// carry this signer and a digest equal to the unsigned digest computed beforehand. That only
    /// holds because the digest ignores the certificate table, as the first test shows. The record
    /// must also hold one timestamp whose imprint matches the signature.
    /// </summary>
    [Fact]
    public async Task ManagedEngineSignsAPeImageWithTheStoreCertificateAndAnRfc3161Token()
    {
        await using var setup = new LocalSigningSetup();
        var stage = Path.Combine(TransactionalStaging.CreateAttemptDirectory(Path.Combine(root, "out")), "payload.exe");
        File.WriteAllBytes(stage, WindowsFilesBatchTests.PeBytes());
        // The current process stands as the staging owner. Its id and UTC start time go to the
        // engine alongside the stage path.
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var unsignedDigest = new AuthenticodePeImageDigestProvider().ComputeDigest(stage, NativeDigestAlgorithm.Sha256);

        var result = await PeAuthenticodeSigningEngine.Create().ExecuteAsync(
            stage, ProductionNativeSigningPlan.FromCore(setup.Plan), self.Id,
            new DateTimeOffset(self.StartTime.ToUniversalTime(), TimeSpan.Zero), 0, CancellationToken.None);

        // The last step asks WinVerifyTrust, which does not trust a self-signed signer (and
        // does not exist off Windows), so the engine reports the verifier's disagreement.
        Assert.Equal(NativeSigningReasonCode.VerifierDisagreement, result.ReasonCode);
        var record = Assert.Single(PeImageCertificateTable.Read(stage).Records);
        var inspection = AuthenticodeAsn1.InspectAuthenticodeCms(record.Content);
        Assert.Equal(setup.Signer.Thumbprint, inspection.SignerCertificateThumbprint, ignoreCase: true);
        Assert.Equal(unsignedDigest, inspection.ImageDigest);
        Assert.Equal(1, inspection.Rfc3161TimestampCount);
        Assert.True(inspection.TimestampMessageImprintMatchesSignature);
    }

    /// <summary>
    /// Verification of the signed stage fails with VerifierDisagreement, reported as a native
    /// failure of leg 0 in the Primary phase with a negative HRESULT. The staged file must still
    /// hold the original bytes. The attempt directory must hold no other .exe, so no signed or
    /// temporary copy is left behind.
    /// </summary>
    [Fact]
    public async Task ExecutorKeepsTheStagedCopyWhenTheSignedStageFailsVerification()
    {
        await using var setup = new LocalSigningSetup();
        var original = WritePe("tool.exe");
        var staged = Path.Combine(TransactionalStaging.CreateAttemptDirectory(Path.Combine(root, "out")), "tool.exe");
        File.Copy(original, staged);

        var receipt = await ProductionSigningExecutor.CreateForCurrentSession().ExecuteAsync(original, staged, setup.Plan, CancellationToken.None);

        Assert.False(receipt.Succeeded);
        Assert.Equal((ProductionSigningError.NativeCallFailed, 0), (receipt.Error, receipt.FailedLegIndex));
        Assert.True(receipt.HResult < 0);
        Assert.Equal(ProductionSigningPhase.Primary, receipt.Diagnostic!.Phase);
        Assert.Equal(NativeSigningReasonCode.VerifierDisagreement, receipt.Diagnostic.NativeReasonCode);
        Assert.Equal(ProductionHResultOrigin.Native, receipt.Diagnostic.HResultOrigin);
        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(staged));
        Assert.Equal(["tool.exe"], Directory.GetFiles(Path.GetDirectoryName(staged)!, "*.exe").Select(Path.GetFileName));
    }

    /// <summary>
    /// The first call is expected to fail with BridgeUnavailable, yet it still reports the
    /// original's SHA-256 as uppercase hex, as Convert.ToHexString produces. The stage is then
    /// changed so it no longer matches the original, which gives FileUnavailable. In the last call,
    /// a ".exe" plan for a .ps1 file gives PolicyRejected even though the stage is still changed,
    /// so the plan check is reported ahead of the stage-content check.
    /// </summary>
    [Fact]
    public async Task ScriptBridgeSignsOnlyAnUnchangedOwnedStageAndNeedsWindowsPowerShell()
    {
        var original = Path.Combine(root, "setup.ps1");
        File.WriteAllText(original, "Write-Output 'hello'\r\n");
        var staged = Path.Combine(TransactionalStaging.CreateAttemptDirectory(Path.Combine(root, "out")), "setup.ps1");
        File.Copy(original, staged);
        var certificate = CoreJobTests.Certificate('A');
        var plan = SigningPlan.TryCreateSingle(certificate, ".ps1", "http://timestamp.invalid/").Value!;
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var start = new DateTimeOffset(self.StartTime.ToUniversalTime(), TimeSpan.Zero);
        var bridge = new WindowsPowerShellSipBridge();

        var result = await bridge.ExecuteAsync(original, staged, plan, self.Id, start, null, CancellationToken.None);

        Assert.Equal((false, WindowsSipSigningError.BridgeUnavailable), (result.Succeeded, result.Error));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(original))), result.OriginalSha256);
        File.AppendAllText(staged, "# changed\r\n");
        Assert.Equal(WindowsSipSigningError.FileUnavailable,
            (await bridge.ExecuteAsync(original, staged, plan, self.Id, start, null, CancellationToken.None)).Error);
        Assert.Equal(WindowsSipSigningError.PolicyRejected,
            (await bridge.ExecuteAsync(original, staged, SigningPlan.TryCreateSingle(certificate, ".exe", "http://timestamp.invalid/").Value!,
                self.Id, start, null, CancellationToken.None)).Error);
    }

    /// <summary>
    /// A child that sleeps 600 seconds keeps its redirected output pipes open. Cancelling after 300
    /// ms must make the runner stop it and report CommunicationFailed. WaitAsync(30s) makes a hang
    /// fail the test with a timeout instead of blocking for the full sleep.
    /// </summary>
    [Fact]
    public async Task ScriptBridgeRunnerKillsAChildThatHoldsItsPipesWhenCancelled()
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add("sleep 600");
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var result = await new SystemWindowsPowerShellProcessRunner().RunAsync(startInfo, null, cancellation.Token).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(WindowsPowerShellProcessStartFailure.CommunicationFailed, result.StartFailure);
    }

    /// <summary>
    /// The fake inspector reports zero signatures together with an HRESULT. An unsigned file must
    /// come back as None carrying that same HRESULT.
    /// </summary>
    [Fact]
    public void ExistingSignatureInspectorTellsUnsignedFromMalformedAndRefusesWithoutASip()
    {
        var unsigned = WritePe("unsigned.exe");
        var certificate = CoreJobTests.Certificate('A');
        var plan = SigningPlan.TryCreateSingle(certificate, ".exe", "http://timestamp.invalid/").Value!;
        var inspector = new WindowsExistingSignatureInspector(new NoSignatureInspector(), new PolicyOnlyProbe());

        // Unsigned is the worker's None, the one status that lets signing go ahead.
        Assert.Equal(new ExistingSignatureInspectionResult(ExistingSignatureInspectionStatus.None, unchecked((int)0x800b0100)),
            inspector.Inspect(unsigned, unsigned, plan, CancellationToken.None));
        // A certificate record that Authenticode does not see is an ambiguous signature, never Unsigned.
        var recorded = WritePe("recorded.exe");
        // The file now has a certificate record, but the fake reports zero signatures. That
        // mismatch must read as Malformed, and a second record must not change it.
        PeImageCertificateTable.Append(recorded, [0x30, 0x03, 0x02, 0x01, 0x07]);
        Assert.Equal(ExistingSignatureInspectionStatus.Malformed, inspector.Inspect(recorded, recorded, plan, CancellationToken.None).Status);
        PeImageCertificateTable.Append(recorded, [0x30, 0x03, 0x02, 0x01, 0x07]);
        Assert.Equal(ExistingSignatureInspectionStatus.Malformed, inspector.Inspect(recorded, recorded, plan, CancellationToken.None).Status);
        // Without a subject interface package (off Windows) no file matches the plan's family.
        Assert.Equal(ExistingSignatureInspectionStatus.FamilyIncompatible,
            new WindowsExistingSignatureInspector().Inspect(unsigned, unsigned, plan, CancellationToken.None).Status);
    }

    /// <summary>
    /// Returns the classifier's policy subject for the path with an empty GUID and no third value,
    /// so the inspector still sees a subject that matches the plan's family.
    /// </summary>
    private sealed class PolicyOnlyProbe : ISignableSubjectProbe
    {
        public SignableSubject Probe(string path)
            => new(SignableSubjectContentClassifier.Classify(path).PolicySubject, Guid.Empty, null);
    }

    /// <summary>
    /// Always reports zero signatures. InspectSignature throws, so any test that passes proves the
    /// inspector never asks for a single signature when the count is zero.
    /// </summary>
    private sealed class NoSignatureInspector : IAuthenticodeSignatureInspector
    {
        public AuthenticodeSignatureCount GetSignatureCount(string path) => new(unchecked((int)0x800b0100), 0);

        public AuthenticodeSignatureInspection InspectSignature(string path, uint signatureIndex) => throw new InvalidOperationException();
    }

    /// <summary>
    /// calls is compared before it is incremented, so failAt counts from zero. A failing call
    /// returns without touching the file. Each successful call appends one "S" byte.
    /// </summary>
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

    /// <summary>
    /// Always succeeds, so in the gate test only leg failures and an existing destination can
    /// decide the result.
    /// </summary>
    private sealed class FakeVerifier : INativeSignedFileVerifier
    {
        public Task<NativeSigningResult> VerifyAsync(string path, CompatibilitySigningPlan plan, CancellationToken cancellationToken) =>
            Task.FromResult(NativeSigningResult.Success());
    }
}
