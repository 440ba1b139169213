/*
 * Exit code is set only for Exited; text fields carry truncation flags.
 */
namespace CodeSigner.Windows.Signing;

internal sealed record SdkSignToolProcessResult(
    SdkSignToolProcessOutcome Outcome,
    int? ExitCode,
    string StandardOutput,
    string StandardError,
    bool StandardOutputTruncated,
    bool StandardErrorTruncated);
