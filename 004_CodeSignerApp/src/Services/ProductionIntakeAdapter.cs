/*
 * Puts each intake step on the thread pool through Task.Run. The token goes both to the work and
 * to Task.Run, so an already cancelled token stops the task before it starts. Admission, output
 * planning and integrity checks call static members. Only detection uses the shared planner, which
 * is built with a CryptSipSignableSubjectProbe.
 */
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Signing;

namespace CodeSigner.App.Services;

internal sealed class ProductionIntakeAdapter : IIntakeAdapter
{
    private readonly IntakePlanner planner = new(new CryptSipSignableSubjectProbe());

    public Task<QueuedSourceAdmissionResult> AdmitAsync(
        IReadOnlyCollection<string> inputs,
        bool recurseDirectories,
        CancellationToken cancellationToken) => Task.Run(
            () => QueuedSourceAdmission.Admit(inputs, recurseDirectories, cancellationToken),
            cancellationToken);

    public Task<QueuedSourceDetectionResult> DetectAsync(
        QueuedSource source,
        CancellationToken cancellationToken) =>
        Task.Run(() => planner.Detect(source, cancellationToken), cancellationToken);

    public Task<IntakeFile> PlanOutputAsync(
        DetectedQueuedSource detectedSource,
        string outputRoot,
        CancellationToken cancellationToken) =>
        Task.Run(
            () => IntakePlanner.PlanOutput(detectedSource, outputRoot, cancellationToken),
            cancellationToken);

    public Task<QueuedSourceDetectionResult> VerifyIntegrityAsync(
        DetectedQueuedSource detectedSource,
        CancellationToken cancellationToken) =>
        Task.Run(
            () => IntakePlanner.VerifyIntegrity(detectedSource, cancellationToken),
            cancellationToken);
}
