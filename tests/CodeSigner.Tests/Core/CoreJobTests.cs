/*
 * Exercises the core contracts that cross the app-worker boundary: signing-plan creation and its
 * JSON form, the line-based worker protocol, diagnostic redaction and the allow-list evidence
 * writer. Certificate and DualPeImagePlanJson are shared helpers that the Windows batch tests also
 * call, so changing them changes those inputs too. Each test is independent and uses only
 * in-memory readers, writers and streams.
 */
using System.Text;
using System.Text.Json;
using CodeSigner.Core.Diagnostics;
using CodeSigner.Core.Evidence;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;

namespace CodeSigner.Tests.Core;

public class CoreJobTests
{
    /// <summary>
    /// Builds a current-user My certificate reference whose thumbprint is 40 copies of digit. Value
    /// is taken without checking, so the digit must give a thumbprint that TryCreate accepts.
    /// </summary>
    internal static CertificateRef Certificate(char digit = 'a') =>
        CertificateRef.TryCreate(CertificateStoreLocation.CurrentUser, "My", new string(digit, 40)).Value!;

    /// <summary>
    /// A dual plan for an .exe, with certificate a on the first leg and certificate b on the
    /// second.
    /// </summary>
    internal static string DualPeImagePlanJson() =>
        SigningPlanJson.Serialize(SigningPlan.TryCreateDual(Certificate(), Certificate('b'), ".exe").Value!);

    [Fact]
    public void SigningPlanJsonRoundTripsADualPeImagePlan()
    {
        var json = DualPeImagePlanJson();
        var parsed = SigningPlanJson.Parse(json);

        Assert.True(parsed.IsSuccess);
        // Serializing the parsed plan must give back the identical text, so the format holds in
        // both directions.
        Assert.Equal(json, SigningPlanJson.Serialize(parsed.Value!));
        Assert.Equal(SigningMode.Dual, parsed.Value!.EffectiveMode);
        Assert.Equal(SigningEngine.PeImage, parsed.Value.Engine);
        Assert.Equal(2, parsed.Value.Legs.Count);
        // The helper passed lowercase a and the parsed thumbprint is uppercase, so thumbprints are
        // normalized to uppercase.
        Assert.Equal("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", parsed.Value.Legs[0].Certificate.Thumbprint);
    }

    [Fact]
    public void SigningPlanForAScriptIsDowngradedToSingleWindowsSip()
    {
        // Asks for a dual plan for a .ps1; it succeeds but is reduced to one Windows SIP leg.
        var plan = SigningPlan.TryCreateDual(Certificate(), Certificate('b'), ".ps1");

        Assert.True(plan.IsSuccess);
        Assert.Equal(SigningMode.Single, plan.Value!.EffectiveMode);
        Assert.Equal(SigningEngine.WindowsSip, plan.Value.Engine);
        Assert.Single(plan.Value.Legs);
    }

    /// <summary>
    /// Each row gives a whole root document, the first error code expected and the JSON path it
    /// must point to. For example, 2.5 fails as a field type although it is a number, and an
    /// unknown key is reported at its own path.
    /// </summary>
    [Theory]
    [InlineData("{", PolicyErrorCode.MalformedJson, "$")]
    [InlineData("{\"version\":3}", PolicyErrorCode.UnsupportedVersion, "$.version")]
    [InlineData("{\"version\":2.5}", PolicyErrorCode.InvalidFieldType, "$.version")]
    [InlineData("{\"version\":2,\"extra\":1}", PolicyErrorCode.UnknownField, "$.extra")]
    [InlineData("{\"version\":2,\"requestedMode\":\"Single\"}", PolicyErrorCode.InvalidSignatureOrder, "$.requestedMode")]
    public void SigningPlanJsonRejectsBadRoots(string json, PolicyErrorCode code, string path)
    {
        var parsed = SigningPlanJson.Parse(json);

        Assert.False(parsed.IsSuccess);
        Assert.Equal(code, parsed.Errors[0].Code);
        Assert.Equal(path, parsed.Errors[0].Path);
    }

    /// <summary>
    /// Each row swaps one value inside a valid dual plan and expects the error at that value's
    /// section, such as md5 as the first leg's timestamp digest or a lowercase store name.
    /// </summary>
    [Theory]
    [InlineData("\"sha256\"", "\"md5\"", PolicyErrorCode.InvalidTimestampDigest, "$.legs[0].timestamp.timestampDigest")]
    [InlineData("\"peImage\"", "\"exotic\"", PolicyErrorCode.UnsupportedFileType, "$.subject.formatFamily")]
    [InlineData("\"fail\"", "\"skip\"", PolicyErrorCode.UnsafePolicy, "$.existingSignatures.invalid")]
    [InlineData("\"My\"", "\"my\"", PolicyErrorCode.InvalidCertificate, "$.legs[0].certificate.storeName")]
    public void SigningPlanJsonRejectsBadSections(string original, string replacement, PolicyErrorCode code, string path)
    {
        var json = DualPeImagePlanJson();
        // The ordinal search replaces only the first occurrence, so the original must appear and
        // its first match must be the field named in the path. A missing string gives -1, and the
        // slice then throws.
        var index = json.IndexOf(original, StringComparison.Ordinal);
        var parsed = SigningPlanJson.Parse(json[..index] + replacement + json[(index + original.Length)..]);

        Assert.False(parsed.IsSuccess);
        Assert.Equal(code, parsed.Errors[0].Code);
        Assert.Equal(path, parsed.Errors[0].Path);
    }

    [Fact]
    public async Task WorkerRequestAndResponseTravelAsProtocolLines()
    {
        // The constructor takes no subject, yet the test expects it to read as peImage once the
        // request has been read back.
        var request = new WorkerRequest(WorkerProtocol.ProtocolVersion, "sign", @"C:\in\a.exe", @"C:\stage\a.exe",
            DualPeImagePlanJson(), 42, DateTimeOffset.UnixEpoch, "op-1");
        var writer = new StringWriter();
        await WorkerProtocol.WriteJsonLineAsync(writer, request, CancellationToken.None);
        // Round trip through one line of text, then record equality against the request.
        var read = await WorkerProtocol.ReadJsonLineAsync<WorkerRequest>(new StringReader(writer.ToString()), CancellationToken.None);

        Assert.Equal(request, read);
        Assert.Equal("peImage", read!.Subject);
        Assert.True(WorkerSigningContract.FromSigningPlanJson(read.SigningPlanJson).Matches(read));
        // An empty reader yields null rather than an exception.
        Assert.Null(await WorkerProtocol.ReadJsonLineAsync<WorkerRequest>(new StringReader(""), CancellationToken.None));

        var refusal = new WorkerResponse(WorkerProtocol.ProtocolVersion, false, "invalid_staging_owner",
            Failure: WorkerFailureCode.StagingOwnerRejected);
        // A refusal that carries a failure code passes validation without throwing.
        WorkerProtocol.ValidateResponse(refusal);
        // The failure enum travels as its name, not its number.
        Assert.Contains("\"failure\":\"StagingOwnerRejected\"", JsonSerializer.Serialize(refusal));
        Assert.Equal("invalid_staging_owner", WorkerProtocol.FailureCodeFor(WorkerFailureCode.StagingOwnerRejected));
    }

    [Fact]
    public void WorkerResponseValidationRejectsIncompleteReceipts()
    {
        // A success response with no hashes is incomplete and must be rejected as an invalid
        // frame.
        var unhashed = new WorkerResponse(WorkerProtocol.ProtocolVersion, true, "signed");
        var otherVersion = new WorkerResponse(WorkerProtocol.ProtocolVersion + 1, false, "x");

        Assert.Equal("invalid_frame", Assert.Throws<WorkerProtocolException>(() => WorkerProtocol.ValidateResponse(unhashed)).Code);
        Assert.Equal("protocol_version_mismatch", Assert.Throws<WorkerProtocolException>(() => WorkerProtocol.ValidateResponse(otherVersion)).Code);
    }

    [Fact]
    public void RedactorHidesPathsControlCharactersAndKeepsTheStderrTail()
    {
        // The path runs up to the tab and is replaced by [path], and the tab comes out as a space;
        // 100 is the length cap.
        Assert.Equal("failed at [path] now", SigningDiagnosticRedactor.RedactText("failed at C:\\Users\\me\\a.exe\tnow", 100));
        Assert.Equal("a.exe", SigningDiagnosticRedactor.RedactFileName(@"C:\Users\me\a.exe", 255));

        // 5004 bytes of input, well over the cap, so the tail is cut and flagged Truncated.
        var tail = SigningDiagnosticRedactor.RedactWorkerStderrTail(Encoding.UTF8.GetBytes(new string('x', 5000) + "end\n"));
        Assert.True(tail.Truncated);
        Assert.EndsWith("end", tail.Value);
        // The kept text is one character short of the cap and ends in end, with the newline gone.
        Assert.Equal(SigningDiagnosticRedactor.MaxWorkerStderrTailBytes - 1, tail.Value.Length);
    }

    [Fact]
    public async Task EvidenceWriterKeepsOnlyAllowListedFieldsAndValues()
    {
        var stream = new MemoryStream();
        // The input mixes allowed fields, a field holding a UNC path, a value outside its allowed
        // set and a key that is not listed.
        await AllowListEvidenceWriter.WriteAsync(stream, new Dictionary<string, object?>
        {
            ["event"] = "sign",
            ["detail"] = @"copy of \\server\share\x.exe",
            ["providerFamily"] = "Windows_Native",
            ["processId"] = 7,
            ["secret"] = "never",
        }, CancellationToken.None);

        // The output order is event, processId, detail, providerFamily, which is not the insertion
        // order, so it follows the writer's own list. secret is dropped, the UNC path becomes
        // [path] and the unlisted providerFamily value is written as null.
        Assert.Equal("{\"event\":\"sign\",\"processId\":7,\"detail\":\"copy of [path]\",\"providerFamily\":null}\n",
            Encoding.UTF8.GetString(stream.ToArray()));
    }
}
