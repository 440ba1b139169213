/*
 * Answers worker requests. A "probe" request gets "ready"; a "sign" or "sign_batch" request is
 * validated and then signed. The plan JSON is parsed first, and then the request is checked
 * against the contract built from that plan. The request is then checked in this order: the
 * optional SDK sign-tool candidate, the live staging owner process, the classification of both the
 * original and the staged path, and the hashes and any existing signature on both files.
 * Authenticode subjects go to a ProductionSigningExecutor, built on the PE engine when one is
 * configured and otherwise on the leg executor. All other subjects go to the SIP bridge. Every
 * outcome, including early rejections and caught exceptions, becomes a WorkerResponse that carries
 * the route, failure code, HRESULT and lowercase hashes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using CodeSigner.Core.Signing;
using CodeSigner.Core.Worker;
using CodeSigner.Windows.Files;
using CodeSigner.Windows.Readiness;
using CodeSigner.Windows.Signing;

namespace CodeSigner.Worker;

/// <summary>
/// Holds only factories, one shared subject classifier, the file committer and the launch-policy
/// check. Executors, verifiers, inspectors and bridges are created from the factories during each
/// request.
/// </summary>
public sealed class ProductionSigningWorkerCommandHandler : IStreamingWorkerCommandHandler
{
    /// <summary>Sanitized HRESULT used for worker protocol failures in which no per-leg signer code exists yet.</summary>
    internal const int InvalidArgumentHResult = unchecked((int)0x80070057);
    /// <summary>Catch-all failure HRESULT for ordinary protocol, capability, or post-verification rejections.</summary>
    private const int FailureHResult = unchecked((int)0x80004005);
    /// <summary>Standard operation cancellation HRESULT for ordinary cancelled requests.</summary>
    private const int CancelledHResult = unchecked((int)0x800704C7);
    /// <summary>
    /// Builds the leg executor for Authenticode requests. HandleCoreAsync calls it only when
    /// peEngineFactory is null.
    /// </summary>
    private readonly Func<INativeSigningLegExecutor> legExecutorFactory;
    private readonly Func<IProductionSignedFileVerifier> verifierFactory;
    /// <summary>
    /// Its nullness chooses the Authenticode engine. The default constructor and the constructors
    /// that take a PE engine factory set it. Every other constructor leaves it null, so those
    /// instances use legExecutorFactory.
    /// </summary>
    private readonly Func<IPeAuthenticodeSigningEngine>? peEngineFactory;
    /// <summary>
    /// Set together with peEngineFactory by the default constructor and the PE-engine constructors,
    /// and null-checked there. It is null on instances built by the leg-executor constructors.
    /// </summary>
    private readonly Func<ITrustedSdkSignToolLocator>? sdkLocatorFactory;
    private readonly Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor>? sdkExecutorFactory;
    private readonly Func<IWindowsSipSigningBridge> sipBridgeFactory;
    private readonly Func<IExistingSignatureInspector> existingSignatureInspectorFactory;
    /// <summary>
    /// The same classifier instance is used by TryClassifySubject and is passed to every
    /// ProductionSigningExecutor built, so pre-checks and signing classify paths the same way.
    /// </summary>
    private readonly ProductionSigningSubjectClassifier subjectClassifier = new();
    /// <summary>
    /// Handed to each ProductionSigningExecutor this handler builds. It defaults to
    /// LocalStagingFileCommitter.Instance when a constructor does not supply one.
    /// </summary>
    private readonly ISecureFileCommitter fileCommitter;
    /// <summary>
    /// Called by ValidateStagingOwner with the staging owner's identity first and the current
    /// process's identity second. It signals rejection by throwing one of the exceptions that
    /// ValidateStagingOwner catches.
    /// </summary>
    private readonly Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy;

    /// <summary>
    /// Chains to the leg-executor constructor that takes a SIP bridge and a committer, then fills
    /// in the PE-engine factories. The body runs after the chained constructor, so the null checks
    /// there do not cover these three fields.
    /// </summary>
    public ProductionSigningWorkerCommandHandler()
        : this(
            Mssign32LegExecutor.Create,
            static () => new WinVerifyTrustSignatureVerifier(),
            static () => new WindowsPowerShellSipBridge(),
            WorkerProcessLaunchPolicy.Validate,
            LocalStagingFileCommitter.Instance)
    {
        // This assignment switches the instance to the PE-engine route. Without it,
        // peEngineFactory stays null, Authenticode requests run on the mssign32 leg executor, and
        // any request that carries an SDK candidate is rejected with FallbackUnavailable.
        peEngineFactory = PeAuthenticodeSigningEngine.Create;
        sdkLocatorFactory = static () => new TrustedSdkSignToolLocator();
        sdkExecutorFactory = static (locator, verifier) => new TrustedSdkSignToolExecutor(locator, verifier);
    }

    /// <summary>
    /// Public entry for supplying a leg executor and a verifier. It defaults the SIP bridge, the
    /// launch policy, the existing-signature inspector and the committer. peEngineFactory stays
    /// null, so the legacy leg route is used.
    /// </summary>
    public ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory)
        : this(legExecutorFactory, verifierFactory, static () => new WindowsPowerShellSipBridge(), WorkerProcessLaunchPolicy.Validate)
    {
    }

    /// <summary>
    /// Same as the public two-factory constructor, but the caller supplies the launch-policy check.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
        : this(legExecutorFactory, verifierFactory, static () => new WindowsPowerShellSipBridge(), validateLaunchPolicy)
    {
    }

    /// <summary>
    /// Supplies the default SIP bridge and existing-signature inspector while taking an explicit
    /// committer.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy,
        ISecureFileCommitter fileCommitter)
        : this(
            legExecutorFactory,
            verifierFactory,
            static () => new WindowsPowerShellSipBridge(),
            static () => new WindowsExistingSignatureInspector(),
            validateLaunchPolicy,
            fileCommitter)
    {
    }

    /// <summary>
    /// Takes a caller-supplied SIP bridge factory. The inspector and committer are defaulted
    /// further down the chain.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
        : this(
            legExecutorFactory,
            verifierFactory,
            sipBridgeFactory,
            static () => new WindowsExistingSignatureInspector(),
            validateLaunchPolicy)
    {
    }

    /// <summary>
    /// The default constructor chains here, passing the mssign32 leg executor, the WinVerifyTrust
    /// verifier and the local staging committer.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy,
        ISecureFileCommitter fileCommitter)
        : this(
            legExecutorFactory,
            verifierFactory,
            sipBridgeFactory,
            static () => new WindowsExistingSignatureInspector(),
            validateLaunchPolicy,
            fileCommitter)
    {
    }

    /// <summary>
    /// Takes an explicit existing-signature inspector factory and falls back to
    /// LocalStagingFileCommitter.Instance.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Func<IExistingSignatureInspector> existingSignatureInspectorFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
        : this(
            legExecutorFactory,
            verifierFactory,
            sipBridgeFactory,
            existingSignatureInspectorFactory,
            validateLaunchPolicy,
            LocalStagingFileCommitter.Instance)
    {
    }

    /// <summary>
    /// Every constructor ends in this one, which rejects a null for any of the six required
    /// dependencies with ArgumentNullException.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<INativeSigningLegExecutor> legExecutorFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Func<IExistingSignatureInspector> existingSignatureInspectorFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy,
        ISecureFileCommitter fileCommitter)
    {
        // Factories are stored, not called, so a failing factory only shows up later, during a
        // request.
        this.legExecutorFactory = legExecutorFactory ?? throw new ArgumentNullException(nameof(legExecutorFactory));
        this.verifierFactory = verifierFactory ?? throw new ArgumentNullException(nameof(verifierFactory));
        this.sipBridgeFactory = sipBridgeFactory ?? throw new ArgumentNullException(nameof(sipBridgeFactory));
        this.existingSignatureInspectorFactory = existingSignatureInspectorFactory
            ?? throw new ArgumentNullException(nameof(existingSignatureInspectorFactory));
        this.fileCommitter = fileCommitter ?? throw new ArgumentNullException(nameof(fileCommitter));
        this.validateLaunchPolicy = validateLaunchPolicy ?? throw new ArgumentNullException(nameof(validateLaunchPolicy));
    }

    /// <summary>
    /// PE-engine overload that defaults the existing-signature inspector and, through the chain,
    /// the committer.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<IPeAuthenticodeSigningEngine> peEngineFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<ITrustedSdkSignToolLocator> sdkLocatorFactory,
        Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> sdkExecutorFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
        : this(
            peEngineFactory,
            verifierFactory,
            sdkLocatorFactory,
            sdkExecutorFactory,
            sipBridgeFactory,
            static () => new WindowsExistingSignatureInspector(),
            validateLaunchPolicy)
    {
    }

    /// <summary>
    /// PE-engine overload with an explicit committer and the default existing-signature inspector.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<IPeAuthenticodeSigningEngine> peEngineFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<ITrustedSdkSignToolLocator> sdkLocatorFactory,
        Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> sdkExecutorFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy,
        ISecureFileCommitter fileCommitter)
        : this(
            peEngineFactory,
            verifierFactory,
            sdkLocatorFactory,
            sdkExecutorFactory,
            sipBridgeFactory,
            static () => new WindowsExistingSignatureInspector(),
            validateLaunchPolicy,
            fileCommitter)
    {
    }

    /// <summary>
    /// PE-engine overload with an explicit inspector that falls back to the local staging
    /// committer.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<IPeAuthenticodeSigningEngine> peEngineFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<ITrustedSdkSignToolLocator> sdkLocatorFactory,
        Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> sdkExecutorFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Func<IExistingSignatureInspector> existingSignatureInspectorFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy)
        : this(
            peEngineFactory,
            verifierFactory,
            sdkLocatorFactory,
            sdkExecutorFactory,
            sipBridgeFactory,
            existingSignatureInspectorFactory,
            validateLaunchPolicy,
            LocalStagingFileCommitter.Instance)
    {
    }

    /// <summary>
    /// Root of the PE-engine constructors. The leg executor factory passed down always throws
    /// InvalidOperationException. HandleCoreAsync never calls it, because peEngineFactory is
    /// non-null after this body runs.
    /// </summary>
    internal ProductionSigningWorkerCommandHandler(
        Func<IPeAuthenticodeSigningEngine> peEngineFactory,
        Func<IProductionSignedFileVerifier> verifierFactory,
        Func<ITrustedSdkSignToolLocator> sdkLocatorFactory,
        Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> sdkExecutorFactory,
        Func<IWindowsSipSigningBridge> sipBridgeFactory,
        Func<IExistingSignatureInspector> existingSignatureInspectorFactory,
        Action<WorkerProcessIdentity, WorkerProcessIdentity> validateLaunchPolicy,
        ISecureFileCommitter fileCommitter)
        : this(
            static () => throw new InvalidOperationException("The legacy PE executor is unavailable."),
            verifierFactory,
            sipBridgeFactory,
            existingSignatureInspectorFactory,
            validateLaunchPolicy,
            fileCommitter)
    {
        // These checks run after the chained constructor, so a null here throws only once the
        // other six dependencies have already been accepted.
        this.peEngineFactory = peEngineFactory ?? throw new ArgumentNullException(nameof(peEngineFactory));
        this.sdkLocatorFactory = sdkLocatorFactory ?? throw new ArgumentNullException(nameof(sdkLocatorFactory));
        this.sdkExecutorFactory = sdkExecutorFactory ?? throw new ArgumentNullException(nameof(sdkExecutorFactory));
    }

    /// <summary>
    /// Calls the shared core with no progress callback, so even "sign_batch" requests report no
    /// phases through this overload.
    /// </summary>
    public ValueTask<WorkerResponse> HandleAsync(WorkerRequest request, CancellationToken cancellationToken) =>
        HandleCoreAsync(request, null, cancellationToken);

    /// <summary>
    /// A null callback throws ArgumentNullException at once, instead of silently turning off
    /// progress reporting.
    /// </summary>
    public ValueTask<WorkerResponse> HandleAsync(
        WorkerRequest request,
        Func<WorkerProgress, CancellationToken, ValueTask> reportProgress,
        CancellationToken cancellationToken) =>
        HandleCoreAsync(request, reportProgress ?? throw new ArgumentNullException(nameof(reportProgress)), cancellationToken);

    /// <summary>
    /// The order of checks matters. A cheap rejection, such as an unsupported command or a bad
    /// plan, returns before any file is opened. The staging owner is checked before either path is
    /// classified or hashed.
    /// </summary>
    private async ValueTask<WorkerResponse> HandleCoreAsync(
        WorkerRequest request,
        Func<WorkerProgress, CancellationToken, ValueTask>? reportProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The probe is answered before the plan is parsed, so its response has no operation id,
        // contract or route. Cancellation here throws instead of producing a response.
        if (string.Equals(request.Command, "probe", StringComparison.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Response(true, "ready");
        }

        bool isBatchSign = string.Equals(request.Command, "sign_batch", StringComparison.Ordinal);
        // Any command other than "probe", "sign" and "sign_batch" is refused. The match is
        // ordinal, so "Sign" is refused too.
        if (!string.Equals(request.Command, "sign", StringComparison.Ordinal) && !isBatchSign)
        {
            return Response(false, "unsupported_command");
        }

        // A plan that fails to parse gives a bare response with no route or contract, because the
        // contract and route can only be built from a parsed plan.
        PolicyResult<SigningPlan> planResult = SigningPlanJson.Parse(request.SigningPlanJson);
        if (!planResult.IsSuccess)
        {
            return Response(false, "invalid_signing_plan", InvalidArgumentHResult);
        }

        SigningPlan plan = planResult.Value;
        WorkerSigningContract contract = WorkerSigningContract.FromSigningPlan(plan);
        // This route only labels failures returned before dispatch. An Authenticode capability is
        // labelled Pe, and every other capability is labelled Sip.
        WorkerExecutionRoute route = plan.Subject.Capability == SigningCapability.PeImageDualCapable
            ? WorkerExecutionRoute.Pe
            : WorkerExecutionRoute.Sip;
        // Compares the request's own fields with the contract derived from the plan. Any
        // difference is reported as PlanMismatch, using the route chosen above.
        if (!contract.Matches(request))
        {
            return RoutedFailure(
                request.OperationId,
                contract,
                route,
                WorkerFailureCode.PlanMismatch,
                InvalidArgumentHResult);
        }

        // Cancellation from here on produces a Cancelled response with CancelledHResult instead of
        // an exception.
        if (cancellationToken.IsCancellationRequested)
        {
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.Cancelled, CancelledHResult);
        }

        // Fails when the fallback block is missing, when its Enabled flag does not match whether a
        // candidate is present, or when any candidate field is malformed. For example, Enabled
        // true with no candidate returns InvalidRequest.
        if (!TryCreateSdkCandidate(request.SdkFallback, out TrustedSdkSignToolCandidate? sdkCandidate))
        {
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.InvalidRequest, InvalidArgumentHResult);
        }

        // This full identity re-read is intentionally immediate before opening the candidate:
        // do not insert probes, logging, or unrelated I/O between these two operations.
        if (!ValidateStagingOwner(request))
        {
            // Any failure in the owner check, staging ownership, start time or launch policy
            // collapses to StagingOwnerRejected. The response does not say which check failed.
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.StagingOwnerRejected, InvalidArgumentHResult);
        }

        // Both paths are classified. Any exception that TryClassifySubject catches, such as an
        // unreadable file, becomes UnsupportedSubject, not an I/O failure.
        if (!TryClassifySubject(request.OriginalPath, out SigningSubject originalClassified) ||
            !TryClassifySubject(request.StagedPath, out SigningSubject stagedClassified))
        {
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.UnsupportedSubject, InvalidArgumentHResult);
        }

        // Both classifications must equal the plan's subject in format family, capability and
        // extension. For example, a staged file that classifies as a different family from the
        // plan is reported as PlanMismatch.
        if (!MatchesPlanSubject(originalClassified, plan.Subject) ||
            !MatchesPlanSubject(stagedClassified, plan.Subject))
        {
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.PlanMismatch, InvalidArgumentHResult);
        }

        (WorkerResponse? existingSignatureResponse, string originalHash, string stagedHash) =
            await InspectExistingSignatureAsync(request, plan, contract, cancellationToken).ConfigureAwait(false);
        // A non-null response covers differing hashes, a file that changed during inspection, an
        // existing-signature failure, an existing-signature skip or cancellation. Signing goes
        // ahead only when the inspector reported no existing signature.
        if (existingSignatureResponse is not null)
        {
            return existingSignatureResponse;
        }

        // SIP subjects leave here, before any PE executor, verifier or leg executor is created.
        if (plan.Subject.Capability == SigningCapability.WindowsSipSingleOnly)
        {
            return await ExecuteSipAsync(request, plan, contract, isBatchSign, reportProgress, cancellationToken)
                .ConfigureAwait(false);
        }

        // Declared outside the try so that the finally block can dispose whatever was created,
        // even when construction fails partway.
        INativeSigningLegExecutor? legExecutor = null;
        IProductionSignedFileVerifier? verifier = null;
        try
        {
            // Throwing here is turned into a Cancelled response by the catch below.
            cancellationToken.ThrowIfCancellationRequested();
            ProductionSigningExecutor executor;
            // Chooses the engine: the PE engine when configured, otherwise the leg executor.
            if (peEngineFactory is not null)
            {
                verifier = verifierFactory();
                // The request's SDK candidate is handed on with an SDK executor built for it, so a
                // failed PE leg can recover through signtool; without a candidate both stay null.
                executor = new ProductionSigningExecutor(
                    peEngineFactory(),
                    verifier,
                    sdkFallbackExecutor: sdkCandidate is null ? null : sdkExecutorFactory!(sdkLocatorFactory!(), verifier),
                    sdkFallbackCandidate: sdkCandidate,
                    subjectClassifier: subjectClassifier,
                    fileCommitter);
            }
            else
            {
                // The leg-executor path cannot run an SDK fallback. A request that names a
                // candidate is refused with FallbackUnavailable on the Pe route, before any
                // executor is built.
                if (sdkCandidate is not null)
                {
                    return RoutedFailure(
                        request.OperationId,
                        contract,
                        WorkerExecutionRoute.Pe,
                        WorkerFailureCode.FallbackUnavailable,
                        FailureHResult);
                }

                // The leg executor is created before the verifier. If the verifier factory then
                // throws, the finally block still disposes the leg executor.
                legExecutor = legExecutorFactory();
                verifier = verifierFactory();
                executor = new ProductionSigningExecutor(
                    legExecutor,
                    verifier,
                    subjectClassifier: subjectClassifier,
                    fileCommitter: fileCommitter);
            }
            // The executor gets the staging owner's pid and start time again so it can repeat its
            // own ownership checks. Phase callbacks are passed only for "sign_batch" with a
            // callback, and each phase is converted by ToProgress into the contract's labels.
            ProductionSigningReceipt receipt = await executor.ExecuteAsync(
                request.OriginalPath,
                request.StagedPath,
                plan,
                request.StagingOwnerPid,
                request.StagingOwnerStartUtc,
                isBatchSign && reportProgress is not null
                    ? (phase, token) => reportProgress(ToProgress(phase, contract), token)
                    : null,
                cancellationToken).ConfigureAwait(false);
            // A non-null SdkFallbackResult switches the mapping to the Sdk route. Otherwise the
            // receipt is mapped as a Pe outcome.
            return FromReceiptWithSdkResult(receipt, request.OperationId, contract, executor.SdkFallbackResult);
        }
        catch (OperationCanceledException)
        {
            // Covers cancellation from the token check, from the executor, or from a progress
            // callback.
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.Cancelled, CancelledHResult);
        }
        catch (Exception exception) when (exception is
            PlatformNotSupportedException or IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            // Only these platform, I/O, access, Win32 and security exceptions become
            // SigningFailed. Any other exception type propagates out of HandleAsync.
            return RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.SigningFailed, FailureHResult);
        }
        finally
        {
            (verifier as IDisposable)?.Dispose();
            // The ReferenceEquals guard stops one object that serves as both leg executor and
            // verifier from being disposed twice, since the verifier was already disposed on the
            // line above.
            if (legExecutor is IDisposable disposableLegExecutor && !ReferenceEquals(legExecutor, verifier))
            {
                disposableLegExecutor.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs one SIP signing through a freshly created bridge and turns the bridge result into a
    /// response. The bridge is disposed on every exit path.
    /// </summary>
    private async Task<WorkerResponse> ExecuteSipAsync(
        WorkerRequest request,
        SigningPlan plan,
        WorkerSigningContract contract,
        bool isBatchSign,
        Func<WorkerProgress, CancellationToken, ValueTask>? reportProgress,
        CancellationToken cancellationToken)
    {
        IWindowsSipSigningBridge? bridge = null;
        try
        {
            // The bridge is created inside the try, so an exception thrown by the factory also
            // becomes a SigningFailed response.
            bridge = sipBridgeFactory();
            WindowsSipSigningResult result = await bridge.ExecuteAsync(
                request.OriginalPath,
                request.StagedPath,
                plan,
                request.StagingOwnerPid,
                request.StagingOwnerStartUtc,
                isBatchSign && reportProgress is not null
                    ? (phase, token) => reportProgress(ToProgress(phase, contract), token)
                    : null,
                cancellationToken).ConfigureAwait(false);
            // FromSipResult decides success. The bridge reporting success is not enough, because
            // both hashes must also be well formed.
            return FromSipResult(result, request.OperationId, contract);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported on the Sip route with CancelledHResult, whichever step
            // raised it.
            return RoutedFailure(request.OperationId, contract, WorkerExecutionRoute.Sip, WorkerFailureCode.Cancelled, CancelledHResult);
        }
        catch (Exception exception)
        {
            // Unlike the PE path, every exception is caught here. The type name and HRESULT are
            // written to standard error before the failure response is built.
            ReportUnexpectedSipException(exception);
            // The exception's own HRESULT is kept when it already signals failure; otherwise
            // FailureHResult is used.
            return RoutedFailure(
                request.OperationId,
                contract,
                WorkerExecutionRoute.Sip,
                WorkerFailureCode.SigningFailed,
                NormalizeFailureHResult(exception.HResult));
        }
        finally
        {
            (bridge as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Only negative values are failure HRESULTs. For example, -5 is returned unchanged, while 0 or
    /// 1 becomes FailureHResult, so a failure response never carries a success code.
    /// </summary>
    private static int NormalizeFailureHResult(int hResult) =>
        hResult < 0 ? hResult : FailureHResult;

    /// <summary>
    /// Writes a single line to standard error, for example
    /// "sip_unhandled=IOException;hresult=0x80004005" for an HResult of -2147467259. The hex is
    /// padded to eight uppercase digits.
    /// </summary>
    private static void ReportUnexpectedSipException(Exception exception)
    {
        // Keep a local breadcrumb without serializing localized message/path text.
        Console.Error.WriteLine($"sip_unhandled={exception.GetType().Name};hresult=0x{exception.HResult:X8}");
    }

    /// <summary>
    /// Hashes both files, requires them to be equal, runs the inspector, and then hashes both
    /// again. A failure response is built only from the hashes taken before inspection. A null
    /// Response means signing may go ahead.
    /// </summary>
    private async ValueTask<(WorkerResponse? Response, string OriginalHash, string StagedHash)>
        InspectExistingSignatureAsync(
            WorkerRequest request,
            SigningPlan plan,
            WorkerSigningContract contract,
            CancellationToken cancellationToken)
    {
        // Same route labelling as in HandleCoreAsync, so failures from here carry the route that
        // dispatch would use.
        WorkerExecutionRoute route = plan.Subject.Capability == SigningCapability.PeImageDualCapable
            ? WorkerExecutionRoute.Pe
            : WorkerExecutionRoute.Sip;
        // Starts empty so the catch blocks can report whatever hashes were computed before the
        // fault. NormalizeHash turns an empty hash into null in the response.
        string originalHash = string.Empty;
        string stagedHash = string.Empty;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            originalHash = await HashAsync(request.OriginalPath, cancellationToken).ConfigureAwait(false);
            stagedHash = await HashAsync(request.StagedPath, cancellationToken).ConfigureAwait(false);
            // The staged copy must be byte-identical to the original before anything is signed.
            // For example, a staged file that was altered after copying gives FileAvailability
            // with both hashes.
            if (!string.Equals(originalHash, stagedHash, StringComparison.Ordinal))
            {
                return (
                    RoutedFailure(
                        request.OperationId,
                        contract,
                        route,
                        WorkerFailureCode.FileAvailability,
                        FailureHResult,
                        originalHash,
                        stagedHash),
                    originalHash,
                    stagedHash);
            }

            // A new inspector is created for each request. Its Inspect call is synchronous and
            // takes the token directly.
            IExistingSignatureInspector inspector = existingSignatureInspectorFactory();
            ExistingSignatureInspectionResult inspection = inspector.Inspect(
                request.OriginalPath,
                request.StagedPath,
                plan,
                cancellationToken);
            // Hashing again after inspection catches any change to either file made during
            // inspection. The new hashes are compared with the earlier ones, not with each other.
            string postOriginalHash = await HashAsync(request.OriginalPath, cancellationToken).ConfigureAwait(false);
            string postStagedHash = await HashAsync(request.StagedPath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(originalHash, postOriginalHash, StringComparison.Ordinal) ||
                !string.Equals(stagedHash, postStagedHash, StringComparison.Ordinal))
            {
                return (
                    RoutedFailure(
                        request.OperationId,
                        contract,
                        route,
                        WorkerFailureCode.FileAvailability,
                        FailureHResult,
                        originalHash,
                        stagedHash),
                    originalHash,
                    stagedHash);
            }

            // None is the only status that lets signing go ahead.
            if (inspection.Status == ExistingSignatureInspectionStatus.None)
            {
                return (null, originalHash, stagedHash);
            }

            // ToPolicyStatus throws ArgumentOutOfRangeException for an unknown status. The catch
            // below handles that as an ArgumentException, giving an ExistingSignature failure.
            ExistingSignatureStatus status = ToPolicyStatus(inspection.Status);
            // A skip needs three things: status Valid, an HResult that does not signal failure,
            // and a plan disposition of Skip for that status. Every other non-None status,
            // ValidOwned included, ends as an ExistingSignature failure.
            if (inspection.Status == ExistingSignatureInspectionStatus.Valid &&
                inspection.HResult >= 0 &&
                plan.ExistingSignatures.For(status) == ExistingSignatureDisposition.Skip)
            {
                // A skip is a successful response on the Skip route, reporting the pre-inspection
                // hashes.
                return (ExistingSignatureSkip(request.OperationId, contract, originalHash, stagedHash), originalHash, stagedHash);
            }

            // A negative inspection HResult is passed through; otherwise FailureHResult is
            // reported.
            return (
                RoutedFailure(
                    request.OperationId,
                    contract,
                    route,
                    WorkerFailureCode.ExistingSignature,
                    NormalizeFailureHResult(inspection.HResult),
                    originalHash,
                    stagedHash),
                originalHash,
                stagedHash);
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps whichever hashes were already computed. For example, cancelling
            // during the second hash reports the original's hash and a null staged hash.
            return (
                RoutedFailure(request.OperationId, contract, route, WorkerFailureCode.Cancelled, CancelledHResult, originalHash, stagedHash),
                originalHash,
                stagedHash);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            PlatformNotSupportedException or System.ComponentModel.Win32Exception or
            System.Security.SecurityException or InvalidOperationException or ArgumentException or CryptographicException)
        {
            // This filter is wider than the PE signing catch: it also covers
            // InvalidOperationException, ArgumentException and CryptographicException. All of
            // them, including a missing file, give ExistingSignature.
            return (
                RoutedFailure(
                    request.OperationId,
                    contract,
                    route,
                    WorkerFailureCode.ExistingSignature,
                    FailureHResult,
                    originalHash,
                    stagedHash),
                originalHash,
                stagedHash);
        }
    }

    /// <summary>
    /// Returns false only for a malformed request. A disabled fallback with no candidate succeeds
    /// with a null candidate, and an enabled one succeeds only when every identity field passes its
    /// check.
    /// </summary>
    private static bool TryCreateSdkCandidate(WorkerSdkFallback? fallback, out TrustedSdkSignToolCandidate? candidate)
    {
        candidate = null;
        // Enabled must match whether a candidate is present. For example, Enabled false with a
        // candidate, or Enabled true without one, is rejected.
        if (fallback is null || fallback.Enabled != (fallback.Candidate is not null))
        {
            return false;
        }
        WorkerSdkCandidateIdentity? identity = fallback.Candidate;
        if (identity is null)
        {
            // Disabled fallback: valid, and the candidate stays null.
            return true;
        }
        // Every field is checked before the candidate is built, so a single bad field rejects the
        // whole request. The checks are: both versions in exact four-part form, a canonical
        // absolute path, three bounded text fields, and a lowercase SHA-256.
        if (!TryParseExactVersion(identity.SdkVersion, out Version sdkVersion) ||
            !TryParseExactVersion(identity.ProductVersion, out Version productVersion) ||
            !IsCanonicalAbsolutePath(identity.Path) ||
            !IsBoundedText(identity.Publisher) ||
            !IsBoundedText(identity.CompanyName) ||
            !IsBoundedText(identity.ProductName) ||
            !IsLowerSha256(identity.Sha256))
        {
            return false;
        }

        candidate = new TrustedSdkSignToolCandidate(
            identity.Path,
            sdkVersion,
            productVersion,
            identity.Publisher,
            identity.CompanyName,
            identity.ProductName,
            identity.Sha256);
        return true;
    }

    private static bool TryParseExactVersion(string value, out Version version) =>
        Version.TryParse(value, out version!) &&
        version.Major >= 0 && version.Minor >= 0 && version.Build >= 0 && version.Revision >= 0 &&
        string.Equals(value, version.ToString(4), StringComparison.Ordinal);

    /// <summary>
    /// Accepts only a fully qualified path that GetFullPath leaves unchanged, ignoring case, and
    /// that ends in a file name. "C:\tools\a.exe" passes, "C:\tools\..\a.exe" fails because it
    /// normalizes to "C:\a.exe", and "C:\tools\" fails because its file name is empty.
    /// </summary>
    private static bool IsCanonicalAbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return false;
        }
        try
        {
            string full = Path.GetFullPath(path);
            return full.Equals(path, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(Path.GetFileName(full));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Between 1 and 256 characters, not all of them whitespace. A null value is rejected by
    /// IsNullOrWhiteSpace.
    /// </summary>
    private static bool IsBoundedText(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 256;

    /// <summary>
    /// Exactly 64 lowercase hex digits. Unlike IsSha256, uppercase letters are rejected, so "AB…"
    /// fails here.
    /// </summary>
    private static bool IsLowerSha256(string value) =>
        value.Length == 64 && value.All(static character =>
            character is >= 'a' and <= 'f' || character is >= '0' and <= '9');

    /// <summary>
    /// Three checks run in order. First, the staged file must be actively owned by the given pid
    /// and start time. Second, the live process with that pid must have started within one second
    /// of the reported start time. Third, the launch policy must accept that owner together with
    /// the current process. The listed exception types mean rejection.
    /// </summary>
    private bool ValidateStagingOwner(WorkerRequest request)
    {
        try
        {
            TransactionalStaging.EnsureActiveOwnedStagedFile(
                request.StagedPath,
                request.StagingOwnerPid,
                request.StagingOwnerStartUtc);
            using Process receivedOwner = Process.GetProcessById(request.StagingOwnerPid);
            // Checks for pid reuse: the difference is measured in UTC seconds. For example, a gap
            // of 0.9 s passes, while 1.0 s or more returns false.
            if (Math.Abs((receivedOwner.StartTime.ToUniversalTime() - request.StagingOwnerStartUtc.ToUniversalTime()).TotalSeconds) >= 1)
            {
                return false;
            }
            using Process current = Process.GetCurrentProcess();
            // This check returns nothing: acceptance means no exception. An exception of a type
            // not listed below propagates to the caller.
            validateLaunchPolicy(
                WorkerProcessIdentity.Capture(receivedOwner),
                WorkerProcessIdentity.Capture(current));
            return true;
        }
        catch (Exception exception) when (exception is FilePipelineException or ArgumentException
            or InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps a receipt in the same way as FromReceiptWithSdkResult called with no SDK fallback
    /// result.
    /// </summary>
    internal static WorkerResponse FromReceipt(
        ProductionSigningReceipt receipt,
        string operationId,
        WorkerSigningContract contract) =>
        FromReceiptWithSdkResult(receipt, operationId, contract, null);

    /// <summary>
    /// Turns an executor receipt into a response. An SDK fallback result takes priority. Otherwise
    /// the result is a Pe-route success, a detailed leg failure, or a plain routed failure.
    /// </summary>
    private static WorkerResponse FromReceiptWithSdkResult(
        ProductionSigningReceipt receipt,
        string operationId,
        WorkerSigningContract contract,
        SdkSignToolFallbackResult? sdkFallbackResult)
    {
        if (sdkFallbackResult is not null)
        {
            return FromSdkReceipt(receipt, sdkFallbackResult, operationId, contract);
        }
        // Both conditions are needed. For example, Succeeded true with Error VerificationFailed
        // still counts as a failure.
        bool success = receipt.Succeeded && receipt.Error == ProductionSigningError.None;
        // An Error of None on a failed receipt maps to InternalError, so a failure always carries
        // a failure code.
        WorkerFailureCode? failure = success ? null : receipt.Error switch
        {
            ProductionSigningError.InvalidRequest => WorkerFailureCode.InvalidRequest,
            ProductionSigningError.UnsupportedSubject => WorkerFailureCode.UnsupportedSubject,
            ProductionSigningError.UnsupportedCapability => WorkerFailureCode.UnsupportedCapability,
            ProductionSigningError.PolicyConflict => WorkerFailureCode.PolicyConflict,
            ProductionSigningError.InvalidPolicy => WorkerFailureCode.InvalidPolicy,
            ProductionSigningError.CapabilityDisabled => WorkerFailureCode.CapabilityDisabled,
            ProductionSigningError.NativeCallFailed => WorkerFailureCode.SigningFailed,
            ProductionSigningError.VerificationFailed => WorkerFailureCode.VerificationFailed,
            ProductionSigningError.FileUnavailable => WorkerFailureCode.FileAvailability,
            ProductionSigningError.Cancelled => WorkerFailureCode.Cancelled,
            ProductionSigningError.CertificateNotFound => WorkerFailureCode.CertificateNotFound,
            ProductionSigningError.CertificateHasNoPrivateKey => WorkerFailureCode.CertificateHasNoPrivateKey,
            ProductionSigningError.ProviderCancelled => WorkerFailureCode.ProviderCancelled,
            ProductionSigningError.TimestampUnavailable => WorkerFailureCode.TimestampUnavailable,
            ProductionSigningError.None => WorkerFailureCode.InternalError,
            _ => WorkerFailureCode.InternalError,
        };
        string code = failure is null
            ? "signed"
            : WorkerProtocol.FailureCodeFor(failure.Value);
        // A success response carries the receipt's HRESULT and hashes and reports the Authorized
        // outcome on the Pe route.
        if (success)
        {
            return new WorkerResponse(
                WorkerProtocol.ProtocolVersion, true, code, receipt.HResult,
                OriginalSha256: NormalizeHash(receipt.OriginalSha256), StagedSha256: NormalizeHash(receipt.StagedSha256),
                OperationId: operationId, Subject: contract.Subject, Capability: contract.Capability,
                Engine: contract.Engine, Verification: contract.Verification,
                LegacyFallbackAttempted: receipt.LegacyFallbackAttempted,
                Outcome: WorkerSigningOutcome.Authorized,
                Route: WorkerExecutionRoute.Pe);
        }
        // Leg details are reported only when the diagnostic is consistent with the failed leg
        // index, as judged by CanMapSigningLeg. Otherwise a plain routed failure is returned, with
        // LegacyFallbackAttempted copied across through the with expression.
        ProductionSigningFailureContext? diagnostic = receipt.Diagnostic;
        if (diagnostic is null || !CanMapSigningLeg(receipt, diagnostic))
        {
            // failure is non-null here because success is false.
            return RoutedFailure(
                operationId,
                contract,
                WorkerExecutionRoute.Pe,
                failure!.Value,
                receipt.HResult,
                NormalizeHash(receipt.OriginalSha256),
                NormalizeHash(receipt.StagedSha256)) with
            {
                LegacyFallbackAttempted = receipt.LegacyFallbackAttempted,
            };
        }

        // The detailed failure adds a new diagnostic id, phase and leg names, digest algorithm,
        // append flag, native call name, flags, reason code and elapsed time. The phase is
        // converted twice: once for the phase label and once for the leg label.
        return new WorkerResponse(
            WorkerProtocol.ProtocolVersion, false, code, receipt.HResult, FailedLegIndex: receipt.FailedLegIndex,
            OriginalSha256: NormalizeHash(receipt.OriginalSha256), StagedSha256: NormalizeHash(receipt.StagedSha256),
            OperationId: operationId,
            DiagnosticId: NewDiagnosticId(),
            DiagnosticPhase: ToDiagnosticPhase(diagnostic.Phase),
            DiagnosticLeg: ToDiagnosticLeg(diagnostic.Phase),
            DigestAlgorithm: ToDigestAlgorithm(diagnostic.DigestAlgorithm),
            AppendSignature: diagnostic.AppendSignature,
            NativeCall: diagnostic.NativeCall == ProductionSigningNativeCall.SignerSignEx3 ? "SignerSignEx3" : null,
            SignerSignEx3Flags: diagnostic.SignerSignEx3Flags,
            NativeReasonCode: diagnostic.NativeReasonCode?.ToString(),
            HResultSymbol: GetHResultSymbol(receipt.HResult),
            HResultOrigin: ToHResultOrigin(diagnostic.HResultOrigin),
            LegElapsedMilliseconds: diagnostic.LegElapsedMilliseconds,
            Subject: contract.Subject,
            Capability: contract.Capability,
            Engine: contract.Engine,
            Verification: contract.Verification,
            LegacyFallbackAttempted: receipt.LegacyFallbackAttempted,
            Outcome: WorkerSigningOutcome.NotAuthorizedExplicitFailure,
            Route: WorkerExecutionRoute.Pe,
            Failure: failure);
    }

    /// <summary>
    /// Success requires both the PE receipt and the fallback result to report success with no
    /// error. The response always uses the Sdk route with LegacyFallbackAttempted false, and takes
    /// its HRESULT and hashes from the receipt.
    /// </summary>
    private static WorkerResponse FromSdkReceipt(
        ProductionSigningReceipt receipt,
        SdkSignToolFallbackResult fallback,
        string operationId,
        WorkerSigningContract contract)
    {
        bool success = receipt.Succeeded && receipt.Error == ProductionSigningError.None && fallback.Succeeded &&
            fallback.Error == SdkSignToolFallbackError.None;
        // When a failure is mapped, the fallback's own error takes priority over the receipt's
        // error.
        WorkerFailureCode? failure = success ? null : MapSdkFailure(receipt, fallback);
        string code = failure is null ? "signed" : WorkerProtocol.FailureCodeFor(failure.Value);
        return new WorkerResponse(
            WorkerProtocol.ProtocolVersion, success, code, receipt.HResult,
            OriginalSha256: NormalizeHash(receipt.OriginalSha256), StagedSha256: NormalizeHash(receipt.StagedSha256),
            OperationId: operationId, Subject: contract.Subject, Capability: contract.Capability,
            Engine: contract.Engine, Verification: contract.Verification,
            LegacyFallbackAttempted: false,
            Outcome: success ? WorkerSigningOutcome.Authorized : WorkerSigningOutcome.NotAuthorizedExplicitFailure,
            Route: WorkerExecutionRoute.Sdk,
            Failure: failure);
    }

    /// <summary>
    /// Maps the fallback error first. If the fallback reports None, the receipt's error decides:
    /// FileUnavailable becomes FileAvailability and Cancelled becomes Cancelled. For example,
    /// fallback None with receipt VerificationFailed falls to FallbackProcess.
    /// </summary>
    private static WorkerFailureCode MapSdkFailure(
        ProductionSigningReceipt receipt,
        SdkSignToolFallbackResult fallback) => fallback.Error switch
        {
            SdkSignToolFallbackError.Cancelled => WorkerFailureCode.Cancelled,
            SdkSignToolFallbackError.CandidateInvalid => WorkerFailureCode.InvalidRequest,
            SdkSignToolFallbackError.CandidateMissing or SdkSignToolFallbackError.CandidateChanged =>
                WorkerFailureCode.FallbackEligibility,
            SdkSignToolFallbackError.DiscoveryFailed => WorkerFailureCode.FallbackUnavailable,
            SdkSignToolFallbackError.PolicyRejected => WorkerFailureCode.FallbackPolicy,
            SdkSignToolFallbackError.ProcessLaunchFailed => WorkerFailureCode.FallbackLaunch,
            SdkSignToolFallbackError.ProcessFailed => WorkerFailureCode.FallbackProcess,
            SdkSignToolFallbackError.FileUnavailable => WorkerFailureCode.FileAvailability,
            SdkSignToolFallbackError.None when receipt.Error == ProductionSigningError.FileUnavailable =>
                WorkerFailureCode.FileAvailability,
            SdkSignToolFallbackError.None when receipt.Error == ProductionSigningError.Cancelled =>
                WorkerFailureCode.Cancelled,
            _ => WorkerFailureCode.FallbackProcess,
        };

    /// <summary>
    /// Turns a SIP bridge result into a response on the Sip route. A null result throws
    /// ArgumentNullException, which ExecuteSipAsync turns into a SigningFailed response.
    /// </summary>
    private static WorkerResponse FromSipResult(
        WindowsSipSigningResult result,
        string operationId,
        WorkerSigningContract contract)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Success needs Succeeded, no error, a non-negative HRESULT and two 64-digit hex hashes in
        // either case. For example, a result that reports success with an empty staged hash is
        // treated as a failure.
        if (result.Succeeded && result.Error == WindowsSipSigningError.None && result.HResult >= 0 &&
            IsSha256(result.OriginalSha256) && IsSha256(result.StagedSha256))
        {
            return new WorkerResponse(
                WorkerProtocol.ProtocolVersion,
                true,
                "signed",
                result.HResult,
                OriginalSha256: NormalizeHash(result.OriginalSha256),
                StagedSha256: NormalizeHash(result.StagedSha256),
                OperationId: operationId,
                Subject: contract.Subject,
                Capability: contract.Capability,
                Engine: contract.Engine,
                Verification: contract.Verification,
                LegacyFallbackAttempted: false,
                Outcome: WorkerSigningOutcome.Authorized,
                Route: WorkerExecutionRoute.Sip);
        }

        // A contradictory result, one that claims success or has no error yet failed the check
        // above, is treated as InternalError, which maps to SipInternalError.
        WindowsSipSigningError error = result.Succeeded || result.Error == WindowsSipSigningError.None
            ? WindowsSipSigningError.InternalError
            : result.Error;
        WorkerFailureCode failure = error switch
        {
            WindowsSipSigningError.RequestMalformed => WorkerFailureCode.InvalidRequest,
            WindowsSipSigningError.RequestTooLarge => WorkerFailureCode.SipRequestTooLarge,
            WindowsSipSigningError.AttachmentUnsupported => WorkerFailureCode.SipAttachmentUnsupported,
            WindowsSipSigningError.UnsealUnsupported => WorkerFailureCode.SipUnsealUnsupported,
            WindowsSipSigningError.BridgeUnavailable => WorkerFailureCode.SipBridgeUnavailable,
            WindowsSipSigningError.BridgeTimedOut => WorkerFailureCode.SipBridgeTimedOut,
            WindowsSipSigningError.UnsupportedVariant => WorkerFailureCode.UnsupportedCapability,
            WindowsSipSigningError.PolicyConflict => WorkerFailureCode.PolicyConflict,
            WindowsSipSigningError.ExistingSignatureInspectionFault => WorkerFailureCode.ExistingSignature,
            WindowsSipSigningError.PolicyRejected => WorkerFailureCode.InvalidPolicy,
            WindowsSipSigningError.CapabilityDisabled => WorkerFailureCode.CapabilityDisabled,
            WindowsSipSigningError.ValidationFailed => WorkerFailureCode.VerificationFailed,
            WindowsSipSigningError.InternalError => WorkerFailureCode.SipInternalError,
            WindowsSipSigningError.PowerShellError => WorkerFailureCode.SigningFailed,
            WindowsSipSigningError.FileUnavailable => WorkerFailureCode.FileAvailability,
            WindowsSipSigningError.Cancelled => WorkerFailureCode.Cancelled,
            _ => WorkerFailureCode.InternalError,
        };
        // A negative HRESULT from the bridge is kept; otherwise FailureHResult is reported.
        return RoutedFailure(
            operationId,
            contract,
            WorkerExecutionRoute.Sip,
            failure,
            NormalizeFailureHResult(result.HResult),
            NormalizeHash(result.OriginalSha256),
            NormalizeHash(result.StagedSha256));
    }

    /// <summary>
    /// A minimal response with no operation id, contract, route or hashes, used only for the probe,
    /// unsupported-command and bad-plan replies.
    /// </summary>
    private static WorkerResponse Response(
        bool success,
        string code,
        int? hResult = null)
        => new(WorkerProtocol.ProtocolVersion, success, code, hResult);

    /// <summary>
    /// Builds the base failure. Each call gets a new diagnostic id. Phase and HResultOrigin are
    /// both "worker_bridge". The contract fields are null when no contract is passed.
    /// </summary>
    private static WorkerResponse BridgeFailure(
        string operationId,
        string code,
        int hResult,
        string? originalSha256 = null,
        string? stagedSha256 = null,
        WorkerSigningContract? contract = null,
        bool legacyFallbackAttempted = false)
        => new(
            WorkerProtocol.ProtocolVersion,
            false,
            code,
            hResult,
            OriginalSha256: originalSha256,
            StagedSha256: stagedSha256,
            OperationId: operationId,
            DiagnosticId: NewDiagnosticId(),
            DiagnosticPhase: "worker_bridge",
            HResultSymbol: GetHResultSymbol(hResult),
            HResultOrigin: "worker_bridge",
            Subject: contract?.Subject,
            Capability: contract?.Capability,
            Engine: contract?.Engine,
            Verification: contract?.Verification,
            LegacyFallbackAttempted: legacyFallbackAttempted);

    /// <summary>
    /// A successful response with HResult 0, the code "skipped_existing_signature", and the
    /// FileSkipped outcome on the SkippedExistingSignature route, as the batch orchestrator reads it.
    /// </summary>
    private static WorkerResponse ExistingSignatureSkip(
        string operationId,
        WorkerSigningContract contract,
        string originalSha256,
        string stagedSha256)
        => new(
            WorkerProtocol.ProtocolVersion,
            true,
            "skipped_existing_signature",
            HResult: 0,
            OriginalSha256: NormalizeHash(originalSha256),
            StagedSha256: NormalizeHash(stagedSha256),
            OperationId: operationId,
            Subject: contract.Subject,
            Capability: contract.Capability,
            Engine: contract.Engine,
            Verification: contract.Verification,
            LegacyFallbackAttempted: false,
            Outcome: WorkerSigningOutcome.FileSkipped,
            Route: WorkerExecutionRoute.SkippedExistingSignature);

    /// <summary>
    /// Every routed failure goes through BridgeFailure with lowercase hashes, and an empty hash
    /// becomes null. It then sets the outcome to NotAuthorizedExplicitFailure and records the route
    /// and the typed failure code.
    /// </summary>
    private static WorkerResponse RoutedFailure(
        string operationId,
        WorkerSigningContract contract,
        WorkerExecutionRoute route,
        WorkerFailureCode failure,
        int hResult,
        string? originalSha256 = null,
        string? stagedSha256 = null)
        => BridgeFailure(
            operationId,
            WorkerProtocol.FailureCodeFor(failure),
            hResult,
            NormalizeHash(originalSha256),
            NormalizeHash(stagedSha256),
            contract) with
        {
            Outcome = WorkerSigningOutcome.NotAuthorizedExplicitFailure,
            Route = route,
            Failure = failure,
        };

    /// <summary>
    /// Maps an executor phase to a progress token tagged with the contract's subject, capability,
    /// engine and verification. An unknown phase throws ArgumentOutOfRangeException.
    /// </summary>
    private static WorkerProgress ToProgress(ProductionSigningPhase phase, WorkerSigningContract contract)
    {
        string token = phase switch
        {
            ProductionSigningPhase.Primary => "signing_primary",
            ProductionSigningPhase.Secondary => "signing_secondary",
            ProductionSigningPhase.Verification => "verifying",
            _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown signing phase."),
        };
        return new WorkerProgress(WorkerProtocol.ProtocolVersion, token, contract.Subject, contract.Capability,
            contract.Engine, contract.Verification);
    }

    /// <summary>
    /// SIP phases reuse the PE token strings: Signing becomes "signing_primary" and Validating
    /// becomes "verifying". There is no secondary token on this route.
    /// </summary>
    private static WorkerProgress ToProgress(WindowsSipSigningPhase phase, WorkerSigningContract contract)
    {
        string token = phase switch
        {
            WindowsSipSigningPhase.Signing => "signing_primary",
            WindowsSipSigningPhase.Validating => "verifying",
            _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown SIP signing phase."),
        };
        return new WorkerProgress(WorkerProtocol.ProtocolVersion, token, contract.Subject, contract.Capability,
            contract.Engine, contract.Verification);
    }

    /// <summary>
    /// Accepts a diagnostic only when it matches the leg layout. For Primary, the leg index is 0,
    /// the digest is SHA1 or SHA256, and the signature is not appended. For Secondary, the leg
    /// index is 1, the digest is SHA256, and the signature is appended. For Verification, there is
    /// no leg index. For example, Secondary with index 0 is rejected.
    /// </summary>
    private static bool CanMapSigningLeg(
        ProductionSigningReceipt receipt,
        ProductionSigningFailureContext diagnostic) => diagnostic.Phase switch
        {
            ProductionSigningPhase.Primary => receipt.FailedLegIndex == 0 &&
                diagnostic.DigestAlgorithm is NativeDigestAlgorithm.Sha1 or NativeDigestAlgorithm.Sha256 &&
                diagnostic.AppendSignature == false,
            ProductionSigningPhase.Secondary => receipt.FailedLegIndex == 1 &&
                diagnostic.DigestAlgorithm == NativeDigestAlgorithm.Sha256 &&
                diagnostic.AppendSignature == true,
            ProductionSigningPhase.Verification => receipt.FailedLegIndex is null,
            _ => false,
        };

    /// <summary>
    /// Uses the same token strings as ToProgress, so diagnostic phases and progress phases line up.
    /// </summary>
    private static string ToDiagnosticPhase(ProductionSigningPhase phase) => phase switch
    {
        ProductionSigningPhase.Primary => "signing_primary",
        ProductionSigningPhase.Secondary => "signing_secondary",
        ProductionSigningPhase.Verification => "verifying",
        _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown diagnostic phase."),
    };

    /// <summary>
    /// Verification has no signing leg, so its leg label is null.
    /// </summary>
    private static string? ToDiagnosticLeg(ProductionSigningPhase phase) => phase switch
    {
        ProductionSigningPhase.Primary => "primary",
        ProductionSigningPhase.Secondary => "secondary",
        ProductionSigningPhase.Verification => null,
        _ => throw new ArgumentOutOfRangeException(nameof(phase), phase, "Unknown diagnostic phase."),
    };

    /// <summary>
    /// A null digest stays null; any other value not listed throws ArgumentOutOfRangeException.
    /// </summary>
    private static string? ToDigestAlgorithm(NativeDigestAlgorithm? digestAlgorithm) => digestAlgorithm switch
    {
        null => null,
        NativeDigestAlgorithm.Sha1 => "sha1",
        NativeDigestAlgorithm.Sha256 => "sha256",
        _ => throw new ArgumentOutOfRangeException(nameof(digestAlgorithm), digestAlgorithm, "Unknown digest algorithm."),
    };

    /// <summary>
    /// Only native and managed origins are recognised; any other value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string ToHResultOrigin(ProductionHResultOrigin hResultOrigin) => hResultOrigin switch
    {
        ProductionHResultOrigin.Native => "native",
        ProductionHResultOrigin.Managed => "managed",
        _ => throw new ArgumentOutOfRangeException(nameof(hResultOrigin), hResultOrigin, "Unknown HRESULT origin."),
    };

    /// <summary>
    /// Revoked and ChainIncomplete both map to Untrusted, so the plan cannot give them different
    /// dispositions. An unlisted status throws.
    /// </summary>
    private static ExistingSignatureStatus ToPolicyStatus(ExistingSignatureInspectionStatus status) => status switch
    {
        ExistingSignatureInspectionStatus.Valid => ExistingSignatureStatus.Valid,
        ExistingSignatureInspectionStatus.ValidOwned => ExistingSignatureStatus.Valid,
        ExistingSignatureInspectionStatus.ValidForeign => ExistingSignatureStatus.Valid,
        ExistingSignatureInspectionStatus.Corrupt => ExistingSignatureStatus.Malformed,
        ExistingSignatureInspectionStatus.Expired => ExistingSignatureStatus.Expired,
        ExistingSignatureInspectionStatus.Revoked or ExistingSignatureInspectionStatus.ChainIncomplete => ExistingSignatureStatus.Untrusted,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown existing-signature status."),
    };

    /// <summary>
    /// Opens the file with FileShare.Read, so other handles may read it but not write to it during
    /// hashing. Returns the SHA-256 as uppercase hex, and the comparisons in
    /// InspectExistingSignatureAsync compare values in that same form.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// For example, "AB12" becomes "ab12", and null or an empty string becomes null.
    /// </summary>
    private static string? NormalizeHash(string? value) =>
        string.IsNullOrEmpty(value) ? null : value.ToLowerInvariant();

    /// <summary>
    /// Accepts 64 hex digits in either case; null fails because the length check is false.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// 32 lowercase hex digits with no hyphens, newly generated for each failure response that
    /// carries one.
    /// </summary>
    private static string NewDiagnosticId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Only one HRESULT value has a symbol name; every other value gives null.
    /// </summary>
    private static string? GetHResultSymbol(int hResult) => hResult switch
    {
        unchecked((int)0x80004002) => "E_NOINTERFACE",
        _ => null,
    };

    /// <summary>
    /// Turns the listed classifier and file exceptions into false. Any other exception type
    /// propagates to HandleAsync.
    /// </summary>
    private bool TryClassifySubject(string path, out SigningSubject? subject)
    {
        subject = null;
        try
        {
            subject = subjectClassifier.Classify(path);
            return true;
        }
        catch (Exception exception) when (exception is SignableSubjectProbeException or IOException or
            UnauthorizedAccessException or ArgumentException or NotSupportedException or
            System.Security.SecurityException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// The extension comparison is ordinal and case-sensitive. For example, ".DLL" does not match
    /// ".dll" unless the classifier and the plan spell it the same way.
    /// </summary>
    private static bool MatchesPlanSubject(SigningSubject classified, SigningSubject planned) =>
        classified.FormatFamily == planned.FormatFamily &&
        classified.Capability == planned.Capability &&
        string.Equals(classified.Extension, planned.Extension, StringComparison.Ordinal);

    /// <summary>
    /// Creates a new locator on each ExecuteAsync call. It builds an executor from that locator and
    /// from the verifier captured at construction, then forwards every argument unchanged.
    /// </summary>
    private sealed class DeferredSdkSignToolExecutor : ITrustedSdkSignToolExecutor
    {
        private readonly Func<ITrustedSdkSignToolLocator> locatorFactory;
        private readonly IProductionSignedFileVerifier verifier;
        private readonly Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> executorFactory;

        /// <summary>
        /// Stores the three arguments without null checks, so a null shows up only when
        /// ExecuteAsync runs.
        /// </summary>
        public DeferredSdkSignToolExecutor(
            Func<ITrustedSdkSignToolLocator> locatorFactory,
            IProductionSignedFileVerifier verifier,
            Func<ITrustedSdkSignToolLocator, IProductionSignedFileVerifier, ITrustedSdkSignToolExecutor> executorFactory)
        {
            this.locatorFactory = locatorFactory;
            this.verifier = verifier;
            this.executorFactory = executorFactory;
        }

        public Task<SdkSignToolFallbackResult> ExecuteAsync(
            TrustedSdkSignToolCandidate selectedCandidate,
            SdkSignToolFallbackEligibility eligibility,
            string originalPath,
            string failedStagedPath,
            ProductionNativeSigningPlan plan,
            int stagingOwnerPid,
            DateTimeOffset stagingOwnerStartUtc,
            CancellationToken cancellationToken)
        {
            // The locator is created per call, so each fallback attempt gets a locator built at
            // that moment, not at construction time.
            ITrustedSdkSignToolLocator locator = locatorFactory();
            return executorFactory(locator, verifier).ExecuteAsync(
                selectedCandidate, eligibility, originalPath, failedStagedPath, plan, stagingOwnerPid,
                stagingOwnerStartUtc, cancellationToken);
        }
    }
}
