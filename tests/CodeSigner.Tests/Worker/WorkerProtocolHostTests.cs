/*
 * Drives WorkerProtocolHost.RunLoopAsync in memory with the production command handler. Request
 * lines go in as newline-separated UTF-8, and each output line is read back as one JSON
 * WorkerResponse. The tests check that every line gets an answer, including malformed and unknown
 * ones, and that the loop still exits with 0. They also check that a stage which the named process
 * does not own is refused.
 */
using System.Text;
using System.Text.Json;
using CodeSigner.Core.Worker;
using CodeSigner.Tests.Core;
using CodeSigner.Windows.Files;
using CodeSigner.Worker;

namespace CodeSigner.Tests.Worker;

public sealed class WorkerProtocolHostTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("codesigner-worker-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static async Task<(int ExitCode, WorkerResponse[] Responses)> RunAsync(params string[] lines)
    {
        // The trailing newline ends the last request too, so the host sees as many complete lines
        // as were passed.
        using var input = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n"));
        using var output = new MemoryStream();
        int exitCode = await WorkerProtocolHost.RunLoopAsync(input, output, new ProductionSigningWorkerCommandHandler(), CancellationToken.None);
        // RemoveEmptyEntries drops the empty piece after the final newline, so responses holds
        // exactly one element per line written.
        var responses = Encoding.UTF8.GetString(output.ToArray())
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonSerializer.Deserialize<WorkerResponse>(line)!)
            .ToArray();
        return (exitCode, responses);
    }

    /// <summary>
    /// Serializes a protocol-version-4 request, so field names and formats follow WorkerRequest
    /// itself.
    /// </summary>
    private static string Request(string command, string original, string staged, string planJson, int pid, DateTimeOffset start) =>
        JsonSerializer.Serialize(new WorkerRequest(4, command, original, staged, planJson, pid, start));

    /// <summary>
    /// Hand-written JSON with empty paths, owner pid 0 and the minimum start time. $$ makes single
    /// braces literal and {{command}} the only interpolation.
    /// </summary>
    private static string Bare(string command) =>
        $$"""{"protocolVersion":4,"command":"{{command}}","originalPath":"","stagedPath":"","signingPlanJson":"","stagingOwnerPid":0,"stagingOwnerStartUtc":"0001-01-01T00:00:00+00:00"}""";

    [Fact]
    public async Task WorkerAnswersEachRequestLineAndEndsWithExitCodeZero()
    {
        var (exitCode, responses) = await RunAsync(
            Bare("probe"),
            "{ not json",
            Bare("explode"));

        Assert.Equal(0, exitCode);
        Assert.Equal(3, responses.Length);
        Assert.True(responses[0].Success);
        Assert.Equal("ready", responses[0].Code);
        Assert.Equal(("invalid_request", WorkerFailureCode.InvalidRequest), (responses[1].Code, responses[1].Failure));
        Assert.False(responses[2].Success);
    }

    [Fact]
    public async Task WorkerRefusesAStageThatTheNamedProcessDoesNotOwn()
    {
        var original = Path.Combine(root, "tool.exe");
        File.WriteAllBytes(original, Windows.WindowsFilesBatchTests.PeBytes());
        var staged = Path.Combine(root, "stage.exe");
        File.Copy(original, staged);
        using var self = System.Diagnostics.Process.GetCurrentProcess();

        // The stage sits directly in the temp root rather than in an attempt directory. Even with
        // this process's own id and start time as owner, the worker must answer
        // StagingOwnerRejected with the code "invalid_staging_owner".
        var (_, responses) = await RunAsync(Request("sign_batch", original, staged, CoreJobTests.DualPeImagePlanJson(), self.Id, self.StartTime.ToUniversalTime()));

        var response = Assert.Single(responses);
        Assert.False(response.Success);
        Assert.Equal(WorkerFailureCode.StagingOwnerRejected, response.Failure);
        Assert.Equal("invalid_staging_owner", response.Code);
    }
}
