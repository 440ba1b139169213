/*
 * Signs one executable file as a staged transaction and returns a ProductionSigningReceipt for
 * every outcome it expects. ExecuteAsync checks and normalizes the inputs and hashes the original.
 * ExecuteProductPeAsync then copies the original into a fresh stage and runs the signing engine on
 * that copy; when the engine fails in a way the fallback accepts, and a fallback is configured,
 * the SDK executor produces a second stage. Whichever stage is chosen goes through
 * VerifyAndPublishAsync: the separate verifier runs, the subject is classified again, and the
 * original is checked again. CommitVerifiedStageAsync then writes the stage into the caller's
 * staged path while the candidate handle stays open. Expected exceptions become error codes with
 * negative HResults, and the finally block deletes the strategy stages.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Collaborators are fixed at construction. The only state that changes afterwards is
/// SdkFallbackResult, so concurrent ExecuteAsync calls on one instance overwrite each other's
/// fallback detail.
/// </summary>
public sealed class ProductionSigningExecutor
{
    /// <summary>
    /// Each constant has its high bit set, so the unchecked cast gives a negative int. Receipts
    /// built with these constants therefore carry a failure-range HResult.
    /// </summary>
    private const int InvalidArgumentHResult = unchecked((int)0x80070057);
    private const int CancelledHResult = unchecked((int)0x800704C7);
    private const int FailureHResult = unchecked((int)0x80004005);

    private readonly INativeSigningLegExecutor legExecutor;
    /// <summary>
    /// Signing engine that ExecuteProductPeAsync runs against the first pristine stage it creates.
    /// </summary>
    private readonly IPeAuthenticodeSigningEngine peEngine;
    /// <summary>
    /// Independent check run on whichever stage is about to be published. Its result must pass
    /// IsConsistentSuccess before any commit is attempted.
    /// </summary>
    private readonly IProductionSignedFileVerifier verifier;
    /// <summary>
    /// Writes the verified stage's bytes into the caller's staged path. CommitVerifiedStageAsync
    /// compares its receipt against the still-open candidate instead of accepting the receipt at
    /// face value.
    /// </summary>
    private readonly ISecureFileCommitter fileCommitter;
    /// <summary>
    /// This field and the candidate below are either both set or both null, which the fuller
    /// constructor enforces. The fallback path runs only when both are present.
    /// </summary>
    private readonly ITrustedSdkSignToolExecutor? sdkFallbackExecutor;
    private readonly TrustedSdkSignToolCandidate? sdkFallbackCandidate;
    /// <summary>
    /// Maps a file to its format family, capability and extension. It is used both when validating
    /// the inputs and after verification.
    /// </summary>
    private readonly IProductionSigningSubjectClassifier subjectClassifier;

    /// <summary>
    /// Holds the last fallback outcome on this instance, so callers can read the detail that
    /// FromSdkFailure leaves off the receipt. It is written only when a fallback runs, so a later
    /// call that does not use the fallback leaves the earlier value in place.
    /// </summary>
    public SdkSignToolFallbackResult? SdkFallbackResult { get; private set; }

    /// <summary>
    /// Creates the product executor with the native-leg seam and separate verifier.
    /// Native execution and independent verification are never self-certified.
    /// </summary>
    public ProductionSigningExecutor(
        INativeSigningLegExecutor legExecutor,
        IProductionSignedFileVerifier verifier)
        : this(
            legExecutor,
            verifier,
            new ProductionSigningSubjectClassifier())
    { }

    /// <summary>
    /// Chains to the four-argument constructor, with the shared LocalStagingFileCommitter instance
    /// as the committer.
    /// </summary>
    internal ProductionSigningExecutor(
        INativeSigningLegExecutor legExecutor,
        IProductionSignedFileVerifier verifier,
        IProductionSigningSubjectClassifier subjectClassifier)
        : this(
            legExecutor,
            verifier,
            subjectClassifier,
            LocalStagingFileCommitter.Instance)
    { }

    /// <summary>
    /// Each collaborator is null-checked here, so a missing dependency fails at construction rather
    /// than partway through a signing transaction.
    /// </summary>
    internal ProductionSigningExecutor(
        INativeSigningLegExecutor legExecutor,
        IProductionSignedFileVerifier verifier,
        IProductionSigningSubjectClassifier subjectClassifier,
        ISecureFileCommitter fileCommitter)
    {
        this.legExecutor = legExecutor ??
            throw new ArgumentNullException(nameof(legExecutor));
        this.verifier = verifier ??
            throw new ArgumentNullException(nameof(verifier));
        this.subjectClassifier = subjectClassifier ??
            throw new ArgumentNullException(nameof(subjectClassifier));
        this.fileCommitter = fileCommitter ??
            throw new ArgumentNullException(nameof(fileCommitter));
    }

    /// <summary>
    /// Creates the product executor with the PE Authenticode engine, a separate
    /// verifier and an optional SDK signtool fallback. The fallback needs both
    /// an executor and a candidate.
    /// </summary>
    public ProductionSigningExecutor(
        IPeAuthenticodeSigningEngine peEngine,
        IProductionSignedFileVerifier verifier,
        ITrustedSdkSignToolExecutor? sdkFallbackExecutor = null,
        TrustedSdkSignToolCandidate? sdkFallbackCandidate = null)
        : this(
            peEngine,
            verifier,
            sdkFallbackExecutor,
            sdkFallbackCandidate,
            new ProductionSigningSubjectClassifier())
    { }

    /// <summary>
    /// Chains to the full constructor with the shared LocalStagingFileCommitter instance as the
    /// committer.
    /// </summary>
    internal ProductionSigningExecutor(
        IPeAuthenticodeSigningEngine peEngine,
        IProductionSignedFileVerifier verifier,
        ITrustedSdkSignToolExecutor? sdkFallbackExecutor,
        TrustedSdkSignToolCandidate? sdkFallbackCandidate,
        IProductionSigningSubjectClassifier subjectClassifier)
        : this(
            peEngine,
            verifier,
            sdkFallbackExecutor,
            sdkFallbackCandidate,
            subjectClassifier,
            LocalStagingFileCommitter.Instance)
    { }

    internal ProductionSigningExecutor(
        IPeAuthenticodeSigningEngine peEngine,
        IProductionSignedFileVerifier verifier,
        ITrustedSdkSignToolExecutor? sdkFallbackExecutor,
        TrustedSdkSignToolCandidate? sdkFallbackCandidate,
        IProductionSigningSubjectClassifier subjectClassifier,
        ISecureFileCommitter fileCommitter)
    {
        // Compares the two null tests, so supplying only one half of the fallback is rejected. For
        // example, an executor with a null candidate gives false != true and throws, while two
        // nulls or two values pass.
        if ((sdkFallbackExecutor is null) != (sdkFallbackCandidate is null))
        {
            throw new ArgumentException(
                "SDK fallback requires both an executor and a current-session candidate.");
        }
        this.peEngine = peEngine ??
            throw new ArgumentNullException(nameof(peEngine));
        this.verifier = verifier ??
            throw new ArgumentNullException(nameof(verifier));
        // The fallback parts may stay null. ExecuteProductPeAsync tests both before touching
        // either.
        this.sdkFallbackExecutor = sdkFallbackExecutor;
        this.sdkFallbackCandidate = sdkFallbackCandidate;
        this.subjectClassifier = subjectClassifier ??
            throw new ArgumentNullException(nameof(subjectClassifier));
        this.fileCommitter = fileCommitter ??
            throw new ArgumentNullException(nameof(fileCommitter));
    }

    /// <summary>
    /// Creates the normal executor using the PE Authenticode engine and the
    /// production file verifier, without an SDK fallback.
    /// </summary>
    public static ProductionSigningExecutor CreateForCurrentSession()
    {
        // The verifier comes from its own factory call, apart from the engine instance that
        // performs the signing.
        IProductionSignedFileVerifier productionVerifier =
            PeAuthenticodeSigningEngine.CreateVerifier();
        return new ProductionSigningExecutor(
            PeAuthenticodeSigningEngine.Create(),
            productionVerifier,
            sdkFallbackExecutor: null,
            sdkFallbackCandidate: null);
    }

    /// <summary>
    /// Executes a native signing plan against a pristine stage copy and commits
    /// it to the staged path only after independent verification succeeds.
    /// Native execution never verifies itself.
    /// </summary>
    public async Task<ProductionSigningReceipt> ExecuteAsync(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        CancellationToken cancellationToken)
    {
        using DiagnosticsProcess current = DiagnosticsProcess.GetCurrentProcess();
        // The current process's id and its start time in UTC become the staging owner. The later
        // EnsureActiveOwnedStagedFile checks on each stage path use this owner.
        return await ExecuteAsync(
                originalPath,
                stagedPath,
                plan,
                current.Id,
                current.StartTime.ToUniversalTime(),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Overload with an explicit staging owner and no progress callback.
    /// </summary>
    public Task<ProductionSigningReceipt> ExecuteAsync(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        CancellationToken cancellationToken)
    {
        // Forwards with a null progress callback, so no phase notifications are raised.
        return ExecuteAsync(
            originalPath,
            stagedPath,
            plan,
            stagingOwnerPid,
            stagingOwnerStartUtc,
            reportProgress: null,
            cancellationToken);
    }

    /// <summary>
    /// Full entry point. It validates first and hashes the original second, and only then does any
    /// signing work start.
    /// </summary>
    public async Task<ProductionSigningReceipt> ExecuteAsync(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        Func<ProductionSigningPhase, CancellationToken, ValueTask>? reportProgress,
        CancellationToken cancellationToken)
    {
        // Normalize before native work so OriginalChanged has a real digest.
        if (!TryValidateInputs(
                originalPath,
                stagedPath,
                plan,
                stagingOwnerPid,
                stagingOwnerStartUtc,
                subjectClassifier,
                out ValidatedInput? input,
                out ProductionSigningError validationError))
        {
            // A subject mismatch reports the generic failure HResult. Every other validation
            // failure reports the invalid-argument HResult.
            return Failure(
                validationError,
                validationError == ProductionSigningError.UnsupportedSubject
                    ? FailureHResult
                    : InvalidArgumentHResult);
        }

        // This hash is the reference for every later comparison: the pristine stage copies, the
        // original re-checks before commit, and the receipt's original hash.
        string originalHash = await HashAsync(input.OriginalPath, cancellationToken)
            .ConfigureAwait(false);
        return await ExecuteProductPeAsync(
                input,
                originalHash,
                reportProgress,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static bool TryValidateInputs(
        string originalPath,
        string stagedPath,
        SigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        IProductionSigningSubjectClassifier subjectClassifier,
        [NotNullWhen(true)] out ValidatedInput? input,
        out ProductionSigningError error)
    {
        // These defaults make every early return report InvalidInput unless the subject check or
        // the probe catch overrides the error.
        input = null;
        error = ProductionSigningError.InvalidRequest;
        try
        {
            if (string.IsNullOrWhiteSpace(originalPath) ||
                string.IsNullOrWhiteSpace(stagedPath) ||
                plan is null)
            {
                return false;
            }

            // Converts to an absolute path, so the equality test below compares absolute forms
            // rather than the caller's spelling.
            string original = Path.GetFullPath(originalPath);
            // Returns the staged path that is used from here on. Any exception of the caught kinds
            // raised here becomes InvalidInput.
            string staged = TransactionalStaging.EnsureActiveOwnedStagedFile(
                stagedPath,
                stagingOwnerPid,
                stagingOwnerStartUtc);
            // Converts the core plan into the native plan. Its extension, family, capability and
            // legs drive every later step.
            ProductionNativeSigningPlan nativePlan =
                ProductionNativeSigningPlan.FromCore(plan);
            // Rejects a missing original, a staged path equal to the original (compared without
            // case), and either path whose extension differs from the plan's. For example, app.exe
            // with a plan extension of .dll returns InvalidInput here.
            if (!File.Exists(original) ||
                original.Equals(staged, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetExtension(original).Equals(
                    nativePlan.FileExtension,
                    StringComparison.OrdinalIgnoreCase) ||
                !Path.GetExtension(staged).Equals(
                    nativePlan.FileExtension,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Both files are classified, so a file with the right extension but the wrong content
            // family or capability is refused as UnsupportedFileType.
            SigningSubject originalSubject = subjectClassifier.Classify(original);
            SigningSubject stagedSubject = subjectClassifier.Classify(staged);
            if (!MatchesSubject(originalSubject, nativePlan) ||
                !MatchesSubject(stagedSubject, nativePlan))
            {
                error = ProductionSigningError.UnsupportedSubject;
                return false;
            }

            // The original's file identity is captured now, so later checks can detect a replaced
            // file even if its bytes hash the same.
            input = new ValidatedInput(
                original,
                staged,
                nativePlan,
                ReadIdentity(original),
                stagingOwnerPid,
                stagingOwnerStartUtc);
            return true;
        }
        catch (SignableSubjectProbeException)
        {
            error = ProductionSigningError.UnsupportedSubject;
            return false;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                NotSupportedException or
                IOException or
                UnauthorizedAccessException or
                FilePipelineException or
                IntakeValidationException or
                System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// The extension comparison is ordinal and case-sensitive, unlike the path checks. A classifier
    /// reporting .EXE against a plan extension of .exe does not match.
    /// </summary>
    private static bool MatchesSubject(
        SigningSubject subject,
        ProductionNativeSigningPlan plan) => subject.FormatFamily ==
        plan.FormatFamily &&
        subject.Capability == plan.Capability &&
        string.Equals(
            subject.Extension,
            plan.FileExtension,
            StringComparison.Ordinal);

    /// <summary>
    /// Runs the direct strategy, optionally the fallback strategy, and verification with commit.
    /// Every stage this method creates is removed on exit.
    /// </summary>
    private async Task<ProductionSigningReceipt> ExecuteProductPeAsync(
        ValidatedInput input,
        string originalHash,
        Func<ProductionSigningPhase, CancellationToken, ValueTask>? reportProgress,
        CancellationToken cancellationToken)
    {
        // Stage paths are stored as soon as they exist, so the finally block can delete them on
        // success, failure or cancellation.
        string? peStage = null;
        string? sdkStage = null;
        // Set from inside the engine's callback to the last leg index the engine reported. It is
        // used to name the failed leg.
        int? activeLegIndex = null;
        try
        {
            // Every strategy receives its own pristine staged copy. A failed
            // earlier strategy can partially mutate its stage, so reuse is not
            // an option. The publisher's original staged file remains untouched
            // until the selected strategy has independently verified its stage.
            peStage = await CreatePristineStageAsync(
                    input.OriginalPath,
                    input.StagedPath,
                    input.NativePlan.FileExtension,
                    input.StagingOwnerPid,
                    input.StagingOwnerStartUtc,
                    originalHash,
                    strategy: "pe",
                    cancellationToken)
                .ConfigureAwait(false);
            // The callback records each reported leg index. It maps index 0 to the first-pass
            // phase and any other index to the signature-then-timestamp phase before forwarding to
            // the caller's progress delegate.
            NativeSigningResult peResult = await peEngine.ExecuteAsync(
                    peStage,
                    input.NativePlan,
                    input.StagingOwnerPid,
                    input.StagingOwnerStartUtc,
                    providerWindowHandle: IntPtr.Zero,
                    async (index, token) =>
                    {
                        activeLegIndex = index;
                        if (reportProgress is not null)
                        {
                            await reportProgress(
                                    index == 0
                                        ? ProductionSigningPhase.Primary
                                        : ProductionSigningPhase.Secondary,
                                    token)
                                .ConfigureAwait(false);
                        }
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            // Success needs Succeeded, no reason code and a non-negative HResult together. A
            // result flagged as succeeded but carrying a reason code falls through to the failure
            // handling.
            if (IsConsistentSuccess(peResult))
            {
                return await VerifyAndPublishAsync(
                        input,
                        peStage,
                        originalHash,
                        reportProgress,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Fall back to the SDK signtool candidate only when the failed
            // direct result is eligible for it; the fallback produces its own
            // fresh stage, which is verified like the direct one.
            if (sdkFallbackExecutor is not null &&
                sdkFallbackCandidate is not null &&
                SdkSignToolFallbackEligibility.TryCreate(peResult, out SdkSignToolFallbackEligibility? fallback))
            {
                // The executor receives the original path and the used direct stage, and is
                // expected to return its own fresh stage path.
                SdkSignToolFallbackResult fallbackResult =
                    await sdkFallbackExecutor.ExecuteAsync(
                            sdkFallbackCandidate,
                            fallback,
                            input.OriginalPath,
                            peStage,
                            input.NativePlan,
                            input.StagingOwnerPid,
                            input.StagingOwnerStartUtc,
                            cancellationToken)
                        .ConfigureAwait(false);
                // Stored before the result is inspected, so a failed fallback's full detail
                // remains readable on the instance.
                SdkFallbackResult = fallbackResult;
                // Any one of these three conditions counts as failure, including a nominal success
                // that returns no stage path.
                if (!fallbackResult.Succeeded ||
                    fallbackResult.Error != SdkSignToolFallbackError.None ||
                    string.IsNullOrWhiteSpace(fallbackResult.FreshStagedPath))
                {
                    return FromSdkFailure(
                        fallbackResult,
                        originalHash,
                        activeLegIndex,
                        input.NativePlan);
                }
                // The returned path must itself pass the owned-active-stage check. Otherwise its
                // exception is mapped by the catches below.
                sdkStage = TransactionalStaging.EnsureActiveOwnedStagedFile(
                    fallbackResult.FreshStagedPath,
                    input.StagingOwnerPid,
                    input.StagingOwnerStartUtc);
                // The fallback stage must differ from both the direct stage and the publish
                // destination. This keeps verification and commit working on a separate copy.
                if (string.Equals(
                        sdkStage,
                        peStage,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        sdkStage,
                        input.StagedPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return Failure(
                        ProductionSigningError.InvalidRequest,
                        InvalidArgumentHResult,
                        originalHash);
                }
                return await VerifyAndPublishAsync(
                        input,
                        sdkStage,
                        originalHash,
                        reportProgress,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The clamp keeps the index inside the plan. With no leg reported it yields 0, and a
            // reported index of 5 on a two-leg plan yields 1.
            int failedIndex = Math.Clamp(
                activeLegIndex ?? 0,
                0,
                input.NativePlan.Legs.Count - 1);
            SignatureLeg failedLeg = input.NativePlan.Legs[failedIndex];
            ProductionSigningPhase failedPhase = failedIndex == 0
                ? ProductionSigningPhase.Primary
                : ProductionSigningPhase.Secondary;
            // The error comes from the engine's reason code, and the HResult is forced negative.
            // Signer call fields are left out because signerSignEx3 is false.
            return Failure(
                MapLegFailure(peResult),
                NormalizeFailureHResult(peResult),
                originalHash,
                failedIndex,
                CreateLegFailureContext(
                    failedPhase,
                    failedLeg,
                    peResult,
                    ProductionHResultOrigin.Native,
                    legElapsedMilliseconds: null,
                    signerSignEx3: false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation anywhere in this method, including pristine stage creation and the
            // engine run, yields Cancelled.
            return Failure(
                ProductionSigningError.Cancelled,
                CancelledHResult,
                originalHash);
        }
        catch (FilePipelineException exception) when (
            exception.Error ==
                FilePipelineError.OriginalChanged)
        {
            // Raised, for example, when a pristine stage's hash no longer matches the original
            // hash taken at the start.
            return Failure(
                ProductionSigningError.FileUnavailable,
                FailureHResult,
                originalHash);
        }
        catch (Exception exception) when (exception is
            ArgumentException or
            IOException or
            NotSupportedException or
            UnauthorizedAccessException or
            FilePipelineException or
            System.Security.SecurityException)
        {
            // This broader catch must stay after the OriginalChanged filter. Otherwise it would
            // absorb that case and report it as InvalidInput.
            return Failure(
                ProductionSigningError.InvalidRequest,
                InvalidArgumentHResult,
                originalHash);
        }
        finally
        {
            // Strategy stages are never handed to the caller; remove them
            // whether or not the transaction committed.
            TryDeleteStage(sdkStage);
            // Both deletions tolerate a null path, so it does not matter which stages were created
            // before the exit.
            TryDeleteStage(peStage);
        }
    }

    /// <summary>
    /// Publishes a stage only after the verifier, the subject check and the original check all
    /// pass, in that order.
    /// </summary>
    private async Task<ProductionSigningReceipt> VerifyAndPublishAsync(
        ValidatedInput input,
        string verifiedStage,
        string originalHash,
        Func<ProductionSigningPhase, CancellationToken, ValueTask>? reportProgress,
        CancellationToken cancellationToken)
    {
        try
        {
            // Checked first, so a cancelled request never reaches the verifier or the progress
            // delegate.
            cancellationToken.ThrowIfCancellationRequested();
            if (reportProgress is not null)
            {
                await reportProgress(
                        ProductionSigningPhase.Verification,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            NativeSigningResult verification = await verifier.VerifyAsync(
                    verifiedStage,
                    input.NativePlan,
                    cancellationToken)
                .ConfigureAwait(false);
            // The verifier's result must meet the same three-part success rule as the signing
            // result. Any shortfall is reported as VerifierDisagreement with a negative HResult.
            if (!IsConsistentSuccess(verification))
            {
                return Failure(
                    ProductionSigningError.VerificationFailed,
                    NormalizeFailureHResult(verification),
                    originalHash,
                    diagnostic: CreateVerificationFailureContext(
                        verification,
                        ProductionHResultOrigin.Native));
            }
            // Identity is read after verification. CommitVerifiedStageAsync compares it with the
            // handle it opens, so a file swapped in after verification is rejected.
            StableFileIdentity verifiedStageIdentity =
                ReadIdentity(verifiedStage);
            // The subject probe is not a verifier substitute; it only confirms
            // that the verified stage still matches the plan.
            if (!MatchesSubject(
                    subjectClassifier.Classify(verifiedStage),
                    input.NativePlan))
            {
                return Failure(
                    ProductionSigningError.VerificationFailed,
                    FailureHResult,
                    originalHash,
                    diagnostic: CreateVerificationFailureContext(
                        nativeResult: null,
                        ProductionHResultOrigin.Managed));
            }
            // The original is checked against its initial identity and hash once more before
            // commit. A non-null receipt, whether OriginalChanged or Cancelled, is returned
            // unchanged.
            ProductionSigningReceipt? originalChanged =
                await CheckOriginalAsync(
                        input.OriginalPath,
                        input.OriginalIdentity,
                        originalHash,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (originalChanged is not null)
            {
                return originalChanged;
            }
            SecureFileCommitReceipt publication = await CommitVerifiedStageAsync(
                    input,
                    verifiedStage,
                    verifiedStageIdentity,
                    originalHash,
                    input.StagedPath,
                    cancellationToken)
                .ConfigureAwait(false);
            // Upper-cased to match the form Convert.ToHexString gives the original hash.
            string signedHash = publication.PublishedSha256
                .ToUpperInvariant();
            return new ProductionSigningReceipt(
                true,
                ProductionSigningError.None,
                HResult: 0,
                originalHash,
                signedHash);
        }
        catch (OperationCanceledException)
        {
            // Cancellation here is tagged with the verifying phase and a managed origin, unlike
            // cancellation in the signing path.
            return Failure(
                ProductionSigningError.Cancelled,
                CancelledHResult,
                originalHash,
                diagnostic: CreateVerificationFailureContext(
                    nativeResult: null,
                    ProductionHResultOrigin.Managed));
        }
        catch (FilePipelineException exception) when (
            exception.Error ==
                FilePipelineError.OriginalChanged)
        {
            return Failure(
                ProductionSigningError.FileUnavailable,
                FailureHResult,
                originalHash);
        }
        catch (Exception exception) when (exception is
            SignableSubjectProbeException or
            ArgumentException or
            IOException or
            NotSupportedException or
            UnauthorizedAccessException or
            FilePipelineException or
            System.Security.SecurityException)
        {
            // File, probe or pipeline errors after signing count as verifier disagreement rather
            // than invalid input, with the HResult tagged as managed.
            return Failure(
                ProductionSigningError.VerificationFailed,
                FailureHResult,
                originalHash,
                diagnostic: CreateVerificationFailureContext(
                    nativeResult: null,
                    ProductionHResultOrigin.Managed));
        }
    }

    private static ProductionSigningReceipt FromSdkFailure(
        SdkSignToolFallbackResult fallback,
        string originalHash,
        int? activeLegIndex,
        ProductionNativeSigningPlan plan)
    {
        // Unlisted fallback errors map to NativeSigningFailed. This includes None when Succeeded
        // was false or the stage path was empty.
        ProductionSigningError mapped = fallback.Error switch
        {
            SdkSignToolFallbackError.Cancelled => ProductionSigningError.Cancelled,
            SdkSignToolFallbackError.OriginalChanged => ProductionSigningError.FileUnavailable,
            SdkSignToolFallbackError.VerifierDisagreement => ProductionSigningError.VerificationFailed,
            SdkSignToolFallbackError.InvalidInput => ProductionSigningError.InvalidRequest,
            _ => ProductionSigningError.NativeCallFailed
        };
        // Only Cancelled gets the cancelled HResult. Every other mapped error reports the generic
        // failure HResult.
        int hResult = mapped == ProductionSigningError.Cancelled
            ? CancelledHResult
            : FailureHResult;
        // Fallback failure details stay on SdkFallbackResult; the receipt
        // carries only the mapped error.
        if (mapped is ProductionSigningError.InvalidRequest or
            ProductionSigningError.FileUnavailable)
        {
            return Failure(mapped, hResult, originalHash);
        }
        // A synthetic native result is built so the diagnostic shows a VerifierDisagreement reason
        // code with a native origin.
        if (mapped == ProductionSigningError.VerificationFailed)
        {
            return Failure(
                mapped,
                hResult,
                originalHash,
                diagnostic: CreateVerificationFailureContext(
                    NativeSigningResult.Failure(
                        NativeSigningReasonCode.VerifierDisagreement,
                        hResult),
                    ProductionHResultOrigin.Native));
        }
        // Uses the same clamp as the direct path. The leg named is the last one the direct engine
        // reported, since the fallback reports none.
        int failedIndex = Math.Clamp(
            activeLegIndex ?? 0,
            0,
            plan.Legs.Count - 1);
        SignatureLeg failedLeg = plan.Legs[failedIndex];
        return Failure(
            mapped,
            hResult,
            originalHash,
            failedIndex,
            CreateLegFailureContext(
                failedIndex == 0
                    ? ProductionSigningPhase.Primary
                    : ProductionSigningPhase.Secondary,
                failedLeg,
                NativeSigningResult.Failure(
                    NativeSigningReasonCode.NativeSigningFailed,
                    hResult),
                ProductionHResultOrigin.Native,
                legElapsedMilliseconds: null,
                signerSignEx3: false));
    }

    /// <summary>
    /// Commits the verified stage into the owned staged path and proves that the committed bytes
    /// and file identity match what was verified.
    /// </summary>
    private async Task<SecureFileCommitReceipt> CommitVerifiedStageAsync(
        ValidatedInput input,
        string verifiedStage,
        StableFileIdentity verifiedStageIdentity,
        string originalHash,
        string stagingPath,
        CancellationToken cancellationToken)
    {
        // Source and destination are both re-checked as owned active stages immediately before
        // use.
        string source = TransactionalStaging.EnsureActiveOwnedStagedFile(
            verifiedStage,
            input.StagingOwnerPid,
            input.StagingOwnerStartUtc);
        string destination = TransactionalStaging.EnsureActiveOwnedStagedFile(
            stagingPath,
            input.StagingOwnerPid,
            input.StagingOwnerStartUtc);
        // While this handle is open, others may read or delete the candidate but not open it for
        // writing. It stays open across the commit and both hash passes.
        await using FileStream candidate = new(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        StableFileIdentity currentIdentity =
            WindowsFileIdentity.FromHandle(candidate.SafeFileHandle);
        // A different identity means the path now names a file other than the one that was
        // verified. It throws InvalidPlan, which the caller reports as VerifierDisagreement.
        if (currentIdentity != verifiedStageIdentity)
        {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The verified candidate identity changed before the staging commit.");
        }
        // The hash is taken from the open handle, so it describes the exact file whose identity
        // was just confirmed.
        string candidateHash = await HashAsync(candidate, cancellationToken)
            .ConfigureAwait(false);
        // The second original check happens after the candidate is pinned. Any non-null receipt,
        // including a Cancelled one, is turned into an OriginalChanged exception here.
        ProductionSigningReceipt? originalChanged = await CheckOriginalAsync(
                input.OriginalPath,
                input.OriginalIdentity,
                originalHash,
                cancellationToken)
            .ConfigureAwait(false);
        if (originalChanged is not null)
        {
            throw new FilePipelineException(
                FilePipelineError.OriginalChanged,
                "The original file changed before the verified candidate commit.");
        }
        // The request carries the hash and length the committer is expected to reproduce.
        SecureFileCommitReceipt publication = await fileCommitter.CommitAsync(
                new SecureFileCommitRequest(
                    source,
                    destination,
                    input.NativePlan.FileExtension,
                    candidateHash,
                    candidate.Length),
                cancellationToken)
            .ConfigureAwait(false);
        // The path and hash are compared without case, and the length must match exactly. A null
        // receipt also fails.
        if (publication is null ||
            !string.Equals(
                publication.PublishedPath,
                destination,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                publication.PublishedSha256,
                candidateHash,
                StringComparison.OrdinalIgnoreCase) ||
            publication.PublishedLength != candidate.Length)
        {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The local staging commit does not match the verified candidate.");
        }
        // Keep the candidate handle open across the commit so its identity
        // can be checked again afterwards.
        if (WindowsFileIdentity.FromHandle(candidate.SafeFileHandle) != currentIdentity)
        {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The verified candidate identity changed during the staging commit.");
        }
        // The commit receipt is not independent verification. Re-hash the
        // still-open candidate to prove that the committed bytes are the same
        // bytes recorded before publication.
        string publishedCandidateHash = await HashAsync(
                candidate,
                cancellationToken)
            .ConfigureAwait(false);
        // Ordinal comparison is enough because both hashes come from the same upper-case hex
        // conversion.
        if (!string.Equals(
                candidateHash,
                publishedCandidateHash,
                StringComparison.Ordinal))
        {
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The verified candidate bytes changed during the staging commit.");
        }
        return publication;
    }

    private static void TryDeleteStage(string? path)
    {
        // Null or blank means the stage was never created, so there is nothing to remove.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Called after every transaction and on a failed stage copy. Delete failures of the
            // listed kinds are swallowed, so cleanup never replaces the real outcome.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is
            IOException or
            UnauthorizedAccessException or
            System.Security.SecurityException)
        {
            // Best-effort cleanup.
        }
    }

    private static async Task<string> CreatePristineStageAsync(
        string originalPath,
        string publisherStage,
        string extension,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        string expectedOriginalHash,
        string strategy,
        CancellationToken cancellationToken)
    {
        // Strategy stages are created beside the caller's owned stage, after that stage passes the
        // ownership check.
        string stageDirectory = Path.GetDirectoryName(
            TransactionalStaging.EnsureActiveOwnedStagedFile(
                publisherStage,
                stagingOwnerPid,
                stagingOwnerStartUtc)) ??
            throw new FilePipelineException(
                FilePipelineError.InvalidPlan,
                "The owned stage has no parent directory.");
        // A random name per call keeps strategies apart. For example, strategy pe with extension
        // .exe gives .codesigner-pe- followed by 32 hex digits and .exe.
        string stage = Path.Combine(
            stageDirectory,
            $".codesigner-{strategy}-{Guid.NewGuid():N}{extension}");
        try
        {
            // Both streams are closed before the stage is checked and hashed.
            await using (FileStream source = new(
                originalPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (FileStream destination = new(
                stage,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                // Flushed inside the using scope, before both streams close, so the hash below
                // reads the complete copy.
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // The new stage must itself pass the ownership check before its bytes are trusted as a
            // copy.
            TransactionalStaging.EnsureActiveOwnedStagedFile(
                stage,
                stagingOwnerPid,
                stagingOwnerStartUtc);
            string stageHash = await HashAsync(stage, cancellationToken)
                .ConfigureAwait(false);
            // A mismatch means the original's bytes differ from those hashed at the start. This is
            // reported as OriginalChanged.
            if (!string.Equals(
                    stageHash,
                    expectedOriginalHash,
                    StringComparison.Ordinal))
            {
                throw new FilePipelineException(
                    FilePipelineError.OriginalChanged,
                    "The pristine strategy stage does not match the original bytes.");
            }
            return stage;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial stage and rethrows, so the
            // caller never holds a path to a bad copy.
            TryDeleteStage(stage);
            throw;
        }
    }

    /// <summary>
    /// Returns null when the original is unchanged, or a failure receipt otherwise. Identity is
    /// compared before the full hash is computed.
    /// </summary>
    private static async Task<ProductionSigningReceipt?> CheckOriginalAsync(
        string originalPath,
        StableFileIdentity expectedIdentity,
        string expectedHash,
        CancellationToken cancellationToken)
    {
        try
        {
            if (ReadIdentity(originalPath) != expectedIdentity)
            {
                return Failure(
                    ProductionSigningError.FileUnavailable,
                    FailureHResult,
                    expectedHash);
            }
            string currentHash = await HashAsync(originalPath, cancellationToken)
                .ConfigureAwait(false);
            return expectedHash.Equals(currentHash, StringComparison.Ordinal)
                ? null
                : Failure(
                    ProductionSigningError.FileUnavailable,
                    FailureHResult,
                    expectedHash);
        }
        catch (OperationCanceledException)
        {
            return Failure(
                ProductionSigningError.Cancelled,
                CancelledHResult,
                expectedHash);
        }
        catch (Exception exception) when (IsFileAccessFailure(exception))
        {
            // If the original can no longer be opened or read, that is treated as a change.
            return Failure(
                ProductionSigningError.FileUnavailable,
                FailureHResult,
                expectedHash);
        }
    }

    /// <summary>
    /// Requires all three conditions, so success with a reason code or a negative HResult counts as
    /// failure.
    /// </summary>
    private static bool IsConsistentSuccess(NativeSigningResult result) => result.Succeeded &&
        result.ReasonCode == NativeSigningReasonCode.None &&
        result.HResult >= 0;

    /// <summary>
    /// An operator cancellation maps to ProviderCancelled, separate from request cancellation.
    /// Unknown codes fall to NativeSigningFailed.
    /// </summary>
    private static ProductionSigningError MapLegFailure(
        NativeSigningResult result) => result.ReasonCode switch
    {
        NativeSigningReasonCode.CertificateNotFound => ProductionSigningError.CertificateNotFound,
        NativeSigningReasonCode.CertificateHasNoPrivateKey => ProductionSigningError.CertificateHasNoPrivateKey,
        NativeSigningReasonCode.OperatorCancelled => ProductionSigningError.ProviderCancelled,
        NativeSigningReasonCode.TimestampUnavailable => ProductionSigningError.TimestampUnavailable,
        NativeSigningReasonCode.Cancelled => ProductionSigningError.Cancelled,
        NativeSigningReasonCode.UnsupportedFileType => ProductionSigningError.UnsupportedSubject,
        NativeSigningReasonCode.InvalidInput => ProductionSigningError.InvalidRequest,
        _ => ProductionSigningError.NativeCallFailed
    };

    /// <summary>
    /// Never reports a non-failure HResult for a failed native result.
    /// </summary>
    private static int NormalizeFailureHResult(NativeSigningResult result) => result.HResult < 0
        ? result.HResult
        : FailureHResult;

    /// <summary>
    /// Signer call fields are filled only when the flag is set, a result exists and that result is
    /// one of the signer-call outcomes.
    /// </summary>
    private static ProductionSigningFailureContext CreateLegFailureContext(
        ProductionSigningPhase phase,
        SignatureLeg leg,
        NativeSigningResult? nativeResult,
        ProductionHResultOrigin hResultOrigin,
        long? legElapsedMilliseconds,
        bool signerSignEx3 = true)
    {
        // All three conditions must hold; otherwise the call name and flags are left null.
        bool emitSignerFields = signerSignEx3 &&
            nativeResult is not null &&
            IsSignerSignEx3Result(nativeResult);
        return new ProductionSigningFailureContext(
            phase,
            leg.FileDigest,
            leg.Append,
            emitSignerFields
                ? ProductionSigningNativeCall.SignerSignEx3
                : null,
            emitSignerFields ? GetSignerSignEx3Flags(leg) : null,
            nativeResult?.ReasonCode,
            hResultOrigin,
            legElapsedMilliseconds);
    }

    /// <summary>
    /// Verification contexts carry no leg, digest, call or timing, only the phase, the reason code
    /// and the origin.
    /// </summary>
    private static ProductionSigningFailureContext CreateVerificationFailureContext(
        NativeSigningResult? nativeResult,
        ProductionHResultOrigin hResultOrigin) => new(
        ProductionSigningPhase.Verification,
        null,
        null,
        null,
        null,
        nativeResult?.ReasonCode,
        hResultOrigin,
        null);

    /// <summary>
    /// True for the three certificate reasons, or for a result with no reason code but a negative
    /// HResult.
    /// </summary>
    private static bool IsSignerSignEx3Result(NativeSigningResult result) => result.ReasonCode is
            NativeSigningReasonCode.CertificateNotFound or
            NativeSigningReasonCode.CertificateHasNoPrivateKey or
            NativeSigningReasonCode.CertificateIsNotSigning ||
        (result.ReasonCode == NativeSigningReasonCode.None &&
            result.HResult < 0);

    private static int GetSignerSignEx3Flags(SignatureLeg leg)
    {
        const uint SIG_APPEND = 0x00001000;
        // The value is either the named flag or zero, so the checked cast cannot overflow.
        return checked((int)(leg.Append ? SIG_APPEND : 0U));
    }

    private static long? GetLegElapsedMilliseconds(
        bool started,
        long startTimestamp)
    {
        if (!started)
        {
            return null;
        }
        return Math.Max(
            0L,
            (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds);
    }

    /// <summary>
    /// Failure receipts never carry a signed hash.
    /// </summary>
    private static ProductionSigningReceipt Failure(
        ProductionSigningError error,
        int hResult,
        string? originalHash = null,
        int? failedLegIndex = null,
        ProductionSigningFailureContext? diagnostic = null,
        bool legacyFallbackAttempted = false) => new(
            false,
            error,
            hResult,
            originalHash,
            null,
            failedLegIndex,
            diagnostic,
            legacyFallbackAttempted);

    /// <summary>
    /// Produces upper-case hex of the SHA-256 digest, 64 characters, for a file opened by path with
    /// writers excluded.
    /// </summary>
    private static async Task<string> HashAsync(
        string path,
        CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    private static async Task<string> HashAsync(
        FileStream stream,
        CancellationToken cancellationToken)
    {
        // The handle is already open during replacement; avoid a second path lookup.
        stream.Position = 0;
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Sharing is read-only, so the open fails with an IOException if another process holds the
    /// file open for writing.
    /// </summary>
    private static StableFileIdentity ReadIdentity(string path)
    {
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        return WindowsFileIdentity.FromHandle(stream.SafeFileHandle);
    }

    private static bool IsFileAccessFailure(Exception exception) => exception
        is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    /// <summary>
    /// Snapshot built only by TryValidateInputs after every check passes. Its paths are already
    /// normalized.
    /// </summary>
    private sealed record ValidatedInput(
        string OriginalPath,
        string StagedPath,
        ProductionNativeSigningPlan NativePlan,
        StableFileIdentity OriginalIdentity,
        int StagingOwnerPid,
        DateTimeOffset StagingOwnerStartUtc);
}
