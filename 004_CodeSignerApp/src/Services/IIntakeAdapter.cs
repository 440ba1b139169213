using CodeSigner.Windows.Files;

namespace CodeSigner.App.Services;

/// <summary>
/// Admits and detects operator-selected files.
/// </summary>
public interface IIntakeAdapter
{
    /// <summary>
    /// Resolves root existence, deterministic traversal, and pre-selected output planning.
    /// </summary>
    Task<QueuedSourceAdmissionResult> AdmitAsync(
        IReadOnlyCollection<string> inputs,
        bool recurseDirectories,
        CancellationToken cancellationToken);

    /// <summary>Revalidates one selected file and returns its supported-family plan.</summary>
    Task<QueuedSourceDetectionResult> DetectAsync(
        QueuedSource source,
        CancellationToken cancellationToken);

    /// <summary>Plans the deterministic output path before signing.</summary>
    Task<IntakeFile> PlanOutputAsync(
        DetectedQueuedSource detectedSource,
        string outputRoot,
        CancellationToken cancellationToken);

    /// <summary>
    /// Verifies that a detected source still matches its recorded identity.
    /// </summary>
    Task<QueuedSourceDetectionResult> VerifyIntegrityAsync(
        DetectedQueuedSource detectedSource,
        CancellationToken cancellationToken);
}
