/*
 * Defines the contract for running a native signing plan on a staged file. The second overload is
 * a default implementation: it awaits a callback once for each leg of the plan, then hands off to
 * the first overload with the same arguments, dropping only the callback.
 */
namespace CodeSigner.Windows.Signing;

public interface IPeAuthenticodeSigningEngine
{
    Task<NativeSigningResult> ExecuteAsync(
        string stagedPath,
        ProductionNativeSigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        nint providerWindowHandle,
        CancellationToken cancellationToken);

    async Task<NativeSigningResult> ExecuteAsync(
        string stagedPath,
        ProductionNativeSigningPlan plan,
        int stagingOwnerPid,
        DateTimeOffset stagingOwnerStartUtc,
        nint providerWindowHandle,
        Func<int, CancellationToken, ValueTask> reportLeg,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reportLeg);

        // Leg indexes 0 to Legs.Count - 1 are reported in order, one await at a time, and all of
        // them before any signing runs. A plan with no legs reports nothing and still executes.
        for (var index = 0; index < plan.Legs.Count; index++)
            await reportLeg(index, cancellationToken).ConfigureAwait(false);

        return await ExecuteAsync(
            stagedPath,
            plan,
            stagingOwnerPid,
            stagingOwnerStartUtc,
            providerWindowHandle,
            cancellationToken).ConfigureAwait(false);
    }
}
