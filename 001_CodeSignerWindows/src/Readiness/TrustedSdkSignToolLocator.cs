/*
 * Finds signtool.exe in the x64 folder of each versioned directory under Windows Kits\10\bin in
 * the ProgramFiles(x86) folder and returns the copy with the highest SDK version, or a rejection
 * when none passes. Discover, Revalidate and AcquireLaunchLease all go through
 * ValidateCanonicalCandidate. It checks the path shape, then reparse points, and only then the
 * injected validator. AcquireLaunchLease repeats these checks after opening the file, so the hash
 * and identity it records belong to the handle kept inside the lease. Listed exception types
 * become rejection results instead of escaping.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Readiness;

/// <summary>
/// Serves as both locator and lease provider. Its only state is the two injected collaborators, so
/// separate calls share nothing except what is on disk.
/// </summary>
public sealed class TrustedSdkSignToolLocator : ITrustedSdkSignToolLocator,
    ITrustedSdkSignToolLaunchLeaseProvider
{
    private const string WindowsKitsDirectoryName = "Windows Kits";
    private const string KitMajorVersionDirectoryName = "10";
    private const string BinDirectoryName = "bin";
    private const string ArchitectureDirectoryName = "x64";
    private const string ExecutableFileName = "signtool.exe";
    /// <summary>
    /// All path, existence and attribute queries go through this, so a fake directory tree can be
    /// substituted.
    /// </summary>
    private readonly ITrustedSdkSignToolFileSystem fileSystem;
    /// <summary>
    /// Consulted only after the path and reparse checks pass. It supplies the product version,
    /// publisher, names and hash of an accepted candidate.
    /// </summary>
    private readonly ITrustedSdkSignToolCandidateValidator validator;

    /// <summary>
    /// Uses the Windows file system wrapper and the Windows validator. The internal overload
    /// accepts substitutes and rejects null for either.
    /// </summary>
    public TrustedSdkSignToolLocator()
        : this(new WindowsTrustedSdkSignToolFileSystem(), new WindowsTrustedSdkSignToolCandidateValidator())
    {
    }

    internal TrustedSdkSignToolLocator(
        ITrustedSdkSignToolFileSystem fileSystem,
        ITrustedSdkSignToolCandidateValidator validator)
    {
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    /// <summary>
    /// A missing bin root gives Unavailable, not a rejection. Exception types listed in
    /// IsDiscoveryFailure become ProbeFailed with no path.
    /// </summary>
    public SdkSignToolDiscoveryResult Discover()
    {
        try
        {
            var binRoot = GetBinRoot();
            if (!fileSystem.DirectoryExists(binRoot))
            {
                return SdkSignToolDiscoveryResult.Unavailable();
            }

            var available = new List<TrustedSdkSignToolCandidate>();
            var rejected = new List<RejectedCandidate>();

            foreach (var sdkDirectory in fileSystem.EnumerateDirectories(binRoot))
            {
                // Trimming a trailing separator first keeps GetFileName from returning empty. The
                // folder name, e.g. 10.0.22621.0, becomes the version text.
                var version = Path.GetFileName(Path.TrimEndingDirectorySeparator(sdkDirectory));
                var candidatePath = Path.Combine(
                    sdkDirectory,
                    ArchitectureDirectoryName,
                    ExecutableFileName);
                // Folders without x64\signtool.exe are skipped and do not count as rejections.
                if (!fileSystem.FileExists(candidatePath))
                {
                    continue;
                }

                // A folder name such as 10.0.22621 (three parts) or 10.0.x.0 is recorded as
                // MalformedSdkVersion with no version.
                if (!TryParseSdkVersion(version, out var sdkVersion) || sdkVersion is null)
                {
                    rejected.Add(new RejectedCandidate(
                        null,
                        candidatePath,
                        SdkSignToolRejectionReason.MalformedSdkVersion));
                    continue;
                }

                var discovery = ValidateCanonicalCandidate(candidatePath, sdkVersion);
                if (discovery.IsAvailable)
                {
                    available.Add(discovery.Candidate!);
                }
                else
                {
                    rejected.Add(new RejectedCandidate(
                        sdkVersion,
                        candidatePath,
                        discovery.RejectionReason));
                }
            }

            // The highest SDK version wins, then the highest product version, then the path in
            // case-insensitive order, so the choice does not depend on enumeration order. For
            // example, 10.0.22621.0 beats 10.0.19041.0 whatever their product versions.
            var selected = available
                .OrderByDescending(candidate => candidate.SdkVersion)
                .ThenByDescending(candidate => candidate.ProductVersion)
                .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (selected is not null)
            {
                return SdkSignToolDiscoveryResult.Available(selected);
            }

            // When nothing is accepted, the reported reason is the one with the highest version.
            // The default comparer orders null below any version, so malformed-folder rejections
            // come last.
            var deterministicRejection = rejected
                .OrderByDescending(candidate => candidate.Version)
                .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            // If no folder holds signtool.exe, the result is Unavailable rather than Rejected.
            return deterministicRejection is null
                ? SdkSignToolDiscoveryResult.Unavailable()
                : SdkSignToolDiscoveryResult.Rejected(
                    deterministicRejection.Reason,
                    deterministicRejection.Path);
        }
        catch (Exception exception) when (IsDiscoveryFailure(exception))
        {
            return SdkSignToolDiscoveryResult.Rejected(
                SdkSignToolRejectionReason.ProbeFailed,
                null);
        }
    }

    /// <summary>
    /// Confirms that an earlier-accepted candidate still sits at its canonical path under the same
    /// version folder, and that a fresh validation reports identical fields, including the hash. On
    /// success it returns the fresh discovery.
    /// </summary>
    public SdkSignToolDiscoveryResult Revalidate(TrustedSdkSignToolCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        try
        {
            if (!TryResolveCanonicalCandidate(candidate.Path, out var version) || version is null)
            {
                return SdkSignToolDiscoveryResult.Rejected(
                    SdkSignToolRejectionReason.OutsideCanonicalHierarchy,
                    candidate.Path);
            }

            // A path that resolves to a different version folder than the recorded one is reported
            // as a change, not as lying outside the tree.
            if (version != candidate.SdkVersion)
            {
                return SdkSignToolDiscoveryResult.Rejected(
                    SdkSignToolRejectionReason.CandidateChanged,
                    candidate.Path);
            }

            var discovery = ValidateCanonicalCandidate(candidate.Path, version);
            if (!discovery.IsAvailable)
            {
                return discovery;
            }

            var current = discovery.Candidate!;
            // CandidateMatches compares every recorded field, so a replaced binary with a
            // different hash or publisher fails here even if it validates on its own.
            return CandidateMatches(candidate, current)
                ? discovery
                : SdkSignToolDiscoveryResult.Rejected(
                    SdkSignToolRejectionReason.CandidateChanged,
                    candidate.Path);
        }
        catch (Exception exception) when (IsDiscoveryFailure(exception))
        {
            return SdkSignToolDiscoveryResult.Rejected(
                SdkSignToolRejectionReason.ProbeFailed,
                candidate.Path);
        }
    }

    SdkSignToolLaunchLeaseResult ITrustedSdkSignToolLaunchLeaseProvider.AcquireLaunchLease(
        TrustedSdkSignToolCandidate candidate) => AcquireLaunchLease(candidate);

    /// <summary>
    /// Returns a lease holding an open read handle on the exact file that was validated. Every
    /// failure, including caught exceptions, is reported as CandidateChanged rather than
    /// ProbeFailed.
    /// </summary>
    internal SdkSignToolLaunchLeaseResult AcquireLaunchLease(TrustedSdkSignToolCandidate candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        FileStream? stream = null;
        try
        {
            if (!TryResolveCanonicalCandidate(candidate.Path, out var version) ||
                version is null ||
                version != candidate.SdkVersion)
            {
                return SdkSignToolLaunchLeaseResult.CandidateChanged(candidate.Path);
            }

            // FileShare.Read lets others read but refuses writers and deleters while this handle
            // is open, so the file cannot be replaced after the checks below.
            stream = new FileStream(
                candidate.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);
            // Identity and hash are taken from the held handle, not the path, so they describe the
            // file that stays locked.
            var identity = WindowsFileIdentity.FromHandle(stream.SafeFileHandle);
            var sha256 = Convert.ToHexString(SHA256.HashData(stream));
            // Resolving the path again after opening catches a path or folder change between the
            // first check and the open.
            if (!TryResolveCanonicalCandidate(candidate.Path, out var currentLockedVersion) ||
                currentLockedVersion != candidate.SdkVersion ||
                HasReparsePoint(candidate.Path))
            {
                return SdkSignToolLaunchLeaseResult.CandidateChanged(candidate.Path);
            }

            // The validator computes its hash by path. Comparing it with the handle's hash ties
            // the validated content to the locked file.
            var revalidation = ValidateCanonicalCandidate(candidate.Path, candidate.SdkVersion);
            if (!revalidation.IsAvailable ||
                !CandidateMatches(candidate, revalidation.Candidate!) ||
                !sha256.Equals(revalidation.Candidate!.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return SdkSignToolLaunchLeaseResult.CandidateChanged(candidate.Path);
            }

            // A second open by path must reach the same file identity as the held handle; a
            // mismatch means the path now names another file. This stream closes on return.
            using var identityStream = new FileStream(
                candidate.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 1,
                FileOptions.None);
            var currentIdentity = WindowsFileIdentity.FromHandle(identityStream.SafeFileHandle);
            if (currentIdentity != identity)
            {
                return SdkSignToolLaunchLeaseResult.CandidateChanged(candidate.Path);
            }

            var lease = new LockedSdkSignToolLaunchLease(
                stream,
                revalidation.Candidate!,
                identity,
                sha256);
            // Ownership of the stream passes to the lease, and clearing the local keeps finally
            // from disposing it. On every earlier return, finally closes the stream.
            stream = null;
            return SdkSignToolLaunchLeaseResult.Available(lease);
        }
        catch (Exception exception) when (IsDiscoveryFailure(exception))
        {
            return SdkSignToolLaunchLeaseResult.CandidateChanged(candidate.Path);
        }
        finally
        {
            stream?.Dispose();
        }
    }

    /// <summary>
    /// Order matters: path shape is checked before reparse points, and the validator runs only when
    /// both pass, so it never sees a redirected or off-tree path. Rejections carry the candidate
    /// path.
    /// </summary>
    private SdkSignToolDiscoveryResult ValidateCanonicalCandidate(
        string candidatePath,
        Version sdkVersion)
    {
        if (!TryResolveCanonicalCandidate(candidatePath, out var resolvedVersion) ||
            resolvedVersion != sdkVersion)
        {
            return SdkSignToolDiscoveryResult.Rejected(
                SdkSignToolRejectionReason.OutsideCanonicalHierarchy,
                candidatePath);
        }

        if (HasReparsePoint(candidatePath))
        {
            return SdkSignToolDiscoveryResult.Rejected(
                SdkSignToolRejectionReason.ReparsePoint,
                candidatePath);
        }

        var validation = validator.Validate(candidatePath, sdkVersion);
        return validation.Candidate is { } candidate
            ? SdkSignToolDiscoveryResult.Available(candidate)
            : SdkSignToolDiscoveryResult.Rejected(
                validation.RejectionReason,
                candidatePath);
    }

    /// <summary>
    /// Succeeds only when the full path is exactly bin root\&lt;version&gt;\x64\signtool.exe with a
    /// four-part version and the file exists. Example: ...\bin\10.0.22621.0\x64\signtool.exe splits
    /// into three segments and yields 10.0.22621.0. A path outside the root gives .. segments or a
    /// rooted path and fails the count or the version parse. sdkVersion can be set even when false
    /// is returned, so callers test the result first.
    /// </summary>
    private bool TryResolveCanonicalCandidate(string? candidatePath, out Version? sdkVersion)
    {
        sdkVersion = null;
        if (string.IsNullOrWhiteSpace(candidatePath))
        {
            return false;
        }

        var expectedPath = fileSystem.GetFullPath(candidatePath);
        var binRoot = GetBinRoot();
        var relative = Path.GetRelativePath(binRoot, expectedPath).Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        if (relative.Length != 3 ||
            !relative[1].Equals(ArchitectureDirectoryName, StringComparison.OrdinalIgnoreCase) ||
            !relative[2].Equals(ExecutableFileName, StringComparison.OrdinalIgnoreCase) ||
            !TryParseSdkVersion(relative[0], out sdkVersion))
        {
            return false;
        }

        var canonicalPath = fileSystem.GetFullPath(Path.Combine(
            binRoot,
            relative[0],
            ArchitectureDirectoryName,
            ExecutableFileName));
        return expectedPath.Equals(canonicalPath, StringComparison.OrdinalIgnoreCase) &&
            fileSystem.FileExists(expectedPath);
    }

    /// <summary>
    /// Checks six levels, from the Windows Kits folder down to the file, and returns true if any
    /// existing one has the ReparsePoint attribute; levels that do not exist are skipped. The
    /// version and architecture folders are taken from the candidate path, so that path should
    /// already have the canonical shape.
    /// </summary>
    private bool HasReparsePoint(string candidatePath)
    {
        var programFilesX64 = Path.Combine(
            fileSystem.GetFullPath(fileSystem.ProgramFilesX86),
            WindowsKitsDirectoryName);
        var kitsRoot = Path.Combine(programFilesX64, KitMajorVersionDirectoryName);
        var binRoot = Path.Combine(kitsRoot, BinDirectoryName);
        var versionDirectory = Path.GetDirectoryName(Path.GetDirectoryName(candidatePath));
        var architectureDirectory = Path.GetDirectoryName(candidatePath);
        return new[]
            {
                programFilesX64,
                kitsRoot,
                binRoot,
                versionDirectory!,
                architectureDirectory!,
                candidatePath
            }
            .Any(path =>
                (fileSystem.DirectoryExists(path) || fileSystem.FileExists(path)) &&
                (fileSystem.GetAttributes(path) & FileAttributes.ReparsePoint) != 0);
    }

    /// <summary>
    /// Rebuilt from the ProgramFiles(x86) value on every call rather than cached.
    /// </summary>
    private string GetBinRoot()
    {
        var programFilesX64 = fileSystem.GetFullPath(fileSystem.ProgramFilesX86);
        return fileSystem.GetFullPath(Path.Combine(
            programFilesX64,
            WindowsKitsDirectoryName,
            KitMajorVersionDirectoryName,
            BinDirectoryName));
    }

    /// <summary>
    /// Path and hash are compared ignoring case; publisher and names must match exactly.
    /// </summary>
    private static bool CandidateMatches(
        TrustedSdkSignToolCandidate expected,
        TrustedSdkSignToolCandidate current)
        => current.Path.Equals(expected.Path, StringComparison.OrdinalIgnoreCase) &&
           current.SdkVersion == expected.SdkVersion &&
           current.ProductVersion == expected.ProductVersion &&
           current.Publisher.Equals(expected.Publisher, StringComparison.Ordinal) &&
           current.CompanyName.Equals(expected.CompanyName, StringComparison.Ordinal) &&
           current.ProductName.Equals(expected.ProductName, StringComparison.Ordinal) &&
           current.Sha256.Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts exactly four dot-separated parts of ASCII digits that fit in an int, so 10.0.22621.0
    /// gives Version(10,0,22621,0). Empty parts, signs, spaces, three parts or a part above
    /// int.MaxValue return false.
    /// </summary>
    private static bool TryParseSdkVersion(
        string value,
        [NotNullWhen(true)] out Version? version)
    {
        version = null;
        var parts = value.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (parts[index].Length == 0 ||
                parts[index].Any(character => character is < '0' or > '9') ||
                !int.TryParse(
                    parts[index],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out numbers[index]))
            {
                return false;
            }
        }

        version = new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    /// <summary>
    /// Only these exception types become rejection results; any other type escapes the locator's
    /// methods. The InvalidOperationException thrown when ProgramFiles(x86) is unset is one of
    /// them.
    /// </summary>
    private static bool IsDiscoveryFailure(Exception exception) =>
        exception is ArgumentException or
            CryptographicException or
            InvalidOperationException or
            IOException or
            NotSupportedException or
            UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or
            System.Security.SecurityException;

    /// <summary>
    /// Version is null for folders whose names fail to parse.
    /// </summary>
    private sealed record RejectedCandidate(
        Version? Version,
        string Path,
        SdkSignToolRejectionReason Reason);
}

/// <summary>
/// Pairs a discovery result with a lease. IsAvailable needs both an available result and a lease.
/// </summary>
internal sealed record SdkSignToolLaunchLeaseResult(
    SdkSignToolDiscoveryResult Revalidation,
    ITrustedSdkSignToolLaunchLease? Lease)
{
    public bool IsAvailable => Revalidation.IsAvailable && Lease is not null;

    /// <summary>
    /// Builds the available result from the lease's own candidate, so the two cannot disagree. A
    /// null lease throws.
    /// </summary>
    public static SdkSignToolLaunchLeaseResult Available(
        ITrustedSdkSignToolLaunchLease lease) =>
        new(SdkSignToolDiscoveryResult.Available(
            (lease ?? throw new ArgumentNullException(nameof(lease))).Candidate),
            lease);

    /// <summary>
    /// Used for every failure in AcquireLaunchLease; the path may be null.
    /// </summary>
    public static SdkSignToolLaunchLeaseResult CandidateChanged(string? path) =>
        new(
            SdkSignToolDiscoveryResult.Rejected(
                SdkSignToolRejectionReason.CandidateChanged,
                path),
            null);
}

/// <summary>
/// Owns the stream opened by AcquireLaunchLease. The file stays closed to writers until Dispose
/// closes that handle.
/// </summary>
internal sealed class LockedSdkSignToolLaunchLease : ITrustedSdkSignToolLaunchLease, IDisposable
{
    private readonly FileStream stream;

    public LockedSdkSignToolLaunchLease(
        FileStream stream,
        TrustedSdkSignToolCandidate candidate,
        StableFileIdentity identity,
        string sha256)
    {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        Identity = identity ?? throw new ArgumentNullException(nameof(identity));
        if (string.IsNullOrWhiteSpace(sha256))
        {
            throw new ArgumentException("A launch lease requires a SHA-256 value.", nameof(sha256));
        }

        Sha256 = sha256;
    }

    public TrustedSdkSignToolCandidate Candidate { get; }
    public StableFileIdentity Identity { get; }
    public string Sha256 { get; }
    public void Dispose() => stream.Dispose();
}
