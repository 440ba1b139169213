/*
 * A SourceFingerprint sits inside each DetectedQueuedSource, which a detection result may carry
 * beside its status and error, while admission results keep accepted sources and failures in
 * separate lists.
 */

namespace CodeSigner.Windows.Files;

public sealed record SourceFingerprint(
    StableFileIdentity Identity,
    long Length,
    DateTime LastWriteTimeUtc,
    string Sha256);

public sealed record DetectedQueuedSource(
    QueuedSource Source,
    SignableSubject Subject,
    SourceFingerprint Fingerprint);

public sealed record QueuedSourceDetectionResult(
    QueuedSourceDetectionStatus Status,
    DetectedQueuedSource? DetectedSource,
    IntakeError? Error);

/// <summary>
/// A failure holds a path string instead of a QueuedSource, so it can be recorded without one.
/// </summary>
public sealed record QueuedSourceAdmissionFailure(
    QueuedSourceAdmissionError Error,
    string Path);

public sealed record QueuedSourceAdmissionResult(
    IReadOnlyList<QueuedSource> Sources,
    IReadOnlyList<QueuedSourceAdmissionFailure> Failures);
