/*
 * Describes the outcome of searching for a trusted SDK signing tool and keeps the latest outcome
 * for concurrent readers. The factory methods pair each status with a matching reason: Available
 * with None and a candidate, Unavailable with NoCanonicalCandidate, and Rejected with any other
 * reason. The state object starts as Unavailable and changes only when Refresh runs the locator.
 */
namespace CodeSigner.Windows.Readiness;

public sealed record TrustedSdkSignToolCandidate(
    string Path,
    Version SdkVersion,
    Version ProductVersion,
    string Publisher,
    string CompanyName,
    string ProductName,
    string Sha256);

public sealed record SdkSignToolDiscoveryResult(
    SdkSignToolDiscoveryStatus Status,
    TrustedSdkSignToolCandidate? Candidate,
    SdkSignToolRejectionReason RejectionReason,
    string? RejectedPath)
{
    /// <summary>
    /// Requires both the status and a candidate, because the positional constructor can still build
    /// an Available record without a candidate.
    /// </summary>
    public bool IsAvailable =>
        Status == SdkSignToolDiscoveryStatus.Available && Candidate is not null;

    public static SdkSignToolDiscoveryResult Available(TrustedSdkSignToolCandidate candidate)
    {
        return new SdkSignToolDiscoveryResult(
            SdkSignToolDiscoveryStatus.Available,
            candidate ?? throw new ArgumentNullException(nameof(candidate)),
            SdkSignToolRejectionReason.None,
            RejectedPath: null);
    }

    public static SdkSignToolDiscoveryResult Unavailable()
    {
        return new SdkSignToolDiscoveryResult(
            SdkSignToolDiscoveryStatus.Unavailable,
            Candidate: null,
            SdkSignToolRejectionReason.NoCanonicalCandidate,
            RejectedPath: null);
    }

    public static SdkSignToolDiscoveryResult Rejected(
        SdkSignToolRejectionReason reason,
        string? rejectedPath = null)
    {
        // None and NoCanonicalCandidate belong to the Available and Unavailable results, so
        // passing either one here throws.
        if (reason is SdkSignToolRejectionReason.None or
            SdkSignToolRejectionReason.NoCanonicalCandidate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(reason),
                reason,
                "A rejected result requires a rejection reason.");
        }

        return new SdkSignToolDiscoveryResult(
            SdkSignToolDiscoveryStatus.Rejected,
            Candidate: null,
            reason,
            rejectedPath);
    }
}

public sealed class SdkSignToolReadinessState : ISdkSignToolReadinessState
{
    private readonly ITrustedSdkSignToolLocator locator;
    private readonly object sync;
    private SdkSignToolDiscoveryResult current;

    public SdkSignToolReadinessState(ITrustedSdkSignToolLocator locator)
    {
        this.locator = locator ?? throw new ArgumentNullException(nameof(locator));
        sync = new object();
        current = SdkSignToolDiscoveryResult.Unavailable();
    }

    public SdkSignToolDiscoveryResult Current
    {
        get
        {
            lock (sync)
            {
                return current;
            }
        }
    }

    public SdkSignToolDiscoveryResult Refresh()
    {
        // Discovery runs outside the lock, so slow locator work does not block readers of Current.
        // If it throws, the previous result stays. With concurrent refreshes, the last one to take
        // the lock wins.
        var result = locator.Discover();
        lock (sync)
        {
            current = result;
            return current;
        }
    }
}
