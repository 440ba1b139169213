/*
 * Checks a staged, freshly signed subject against its signing plan. It probes both the original
 * and the staged path and requires each to match the plan's format family and extension with Sign
 * capability. The two subject GUIDs must be equal, and inspecting the staged file's signature at
 * index 0 must give trust status 0. The listed I/O, data, crypto, access and argument exceptions
 * become a VerificationFailed result. Private helpers compare script content profiles and bytes,
 * and match a package manifest's publisher against a signer certificate's subject.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// The factory methods keep the flag and the error code consistent: Success always pairs true with
/// None, and Failure always pairs false with the given error.
/// </summary>
internal sealed record WindowsSipVerificationResult(bool Succeeded, WindowsSipVerificationError Error)
{
    internal static WindowsSipVerificationResult Success()
    {
        return new WindowsSipVerificationResult(true, WindowsSipVerificationError.None);
    }

    internal static WindowsSipVerificationResult Failure(WindowsSipVerificationError error)
    {
        return new WindowsSipVerificationResult(false, error);
    }
}

internal sealed class WindowsSipSignatureVerifier : IWindowsSipSignatureVerifier
{
    private readonly IAuthenticodeSignatureInspector signatureInspector;
    private readonly ICertificateStoreMembership certificateStore;
    private readonly ISignableSubjectProbe subjectProbe;

    /// <summary>
    /// Supplies the default inspector and store membership, so callers only provide the subject
    /// probe.
    /// </summary>
    internal WindowsSipSignatureVerifier(ISignableSubjectProbe subjectProbe)
        : this(new AuthenticodeSignatureInspector(), new WindowsCertificateStoreMembership(), subjectProbe)
    {
    }

    internal WindowsSipSignatureVerifier(
        IAuthenticodeSignatureInspector signatureInspector,
        ICertificateStoreMembership certificateStore,
        ISignableSubjectProbe subjectProbe)
    {
        this.signatureInspector = signatureInspector ??
            throw new ArgumentNullException(nameof(signatureInspector));
        this.certificateStore = certificateStore ??
            throw new ArgumentNullException(nameof(certificateStore));
        this.subjectProbe = subjectProbe ??
            throw new ArgumentNullException(nameof(subjectProbe));
    }

    /// <summary>
    /// Succeeds only when all four conditions hold. For example, an original probed as ".exe" and a
    /// staged file probed as ".dll" fail the extension check even if the signature is trusted.
    /// </summary>
    public WindowsSipVerificationResult VerifyExisting(
        string originalPath,
        string stagedPath,
        SigningPlan plan)
    {
        try
        {
            // All three calls run before any comparison, so an exception from any of them skips
            // the checks and goes to the catch below.
            var original = subjectProbe.Probe(originalPath);
            var staged = subjectProbe.Probe(stagedPath);
            var inspection = signatureInspector.InspectSignature(stagedPath, 0);
            return MatchesPlan(original, plan) &&
                   MatchesPlan(staged, plan) &&
                   original.SubjectGuid.Equals(staged.SubjectGuid) &&
                   inspection.TrustStatus == 0
                ? WindowsSipVerificationResult.Success()
                : WindowsSipVerificationResult.Failure(WindowsSipVerificationError.VerificationFailed);
        }
        catch (Exception exception) when (exception is IOException ||
                                          exception is InvalidDataException ||
                                          exception is System.Security.Cryptography.CryptographicException ||
                                          exception is UnauthorizedAccessException ||
                                          exception is System.Security.SecurityException ||
                                          exception is ArgumentException)
        {
            // Other exception types are not filtered here and reach the caller.
            return WindowsSipVerificationResult.Failure(WindowsSipVerificationError.VerificationFailed);
        }
    }

    /// <summary>
    /// Extensions are compared ordinally, so ".EXE" and ".exe" do not match.
    /// </summary>
    private static bool MatchesPlan(SignableSubject subject, SigningPlan plan)
    {
        return subject.PolicySubject.FormatFamily == plan.Subject.FormatFamily &&
               subject.PolicySubject.Capability == SigningCapability.WindowsSipSingleOnly &&
               string.Equals(subject.PolicySubject.Extension, plan.Subject.Extension, StringComparison.Ordinal);
    }

    /// <summary>
    /// The original must have no signature block and the staged file must have one, with equal
    /// encoding, newline style and encoded flag. The staged bytes must then be strictly longer and
    /// start with every original byte. For example, original 100 bytes and staged 140 bytes sharing
    /// the first 100 passes; a staged file of 100 bytes fails.
    /// </summary>
    private static bool VerifyScriptContent(
        string originalPath,
        string stagedPath,
        ScriptContentProfile? originalProfile,
        ScriptContentProfile? stagedProfile)
    {
        if (originalProfile is null ||
            stagedProfile is null ||
            originalProfile.HasSignatureBlock ||
            !stagedProfile.HasSignatureBlock ||
            originalProfile.Encoding != stagedProfile.Encoding ||
            originalProfile.Newlines != stagedProfile.Newlines ||
            originalProfile.IsEncoded != stagedProfile.IsEncoded)
        {
            return false;
        }

        // Both files are read fully into memory for the prefix comparison.
        var originalBytes = File.ReadAllBytes(originalPath);
        var stagedBytes = File.ReadAllBytes(stagedPath);
        return stagedBytes.Length > originalBytes.Length &&
               stagedBytes.AsSpan(0, originalBytes.Length).SequenceEqual(originalBytes);
    }

    private static WindowsSipVerificationResult VerifyPackagePublisher(
        string stagedPath,
        byte[] signerCertificateDer)
    {
        // Lowercasing makes the bundle test case-insensitive, so ".MsixBundle" selects the bundle
        // manifest path.
        var extension = Path.GetExtension(stagedPath).ToLowerInvariant();
        var bundle = extension == ".appxbundle" || extension == ".msixbundle";
        var manifestPath = bundle
            ? "AppxMetadata/AppxBundleManifest.xml"
            : "AppxManifest.xml";
        using var archiveStream = new FileStream(
            stagedPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // The archive is created with leaveOpen false, so disposing it also closes the file
        // stream.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, false);
        var entry = archive.GetEntry(manifestPath);
        // A package without the expected manifest entry is reported as incompatible rather than
        // throwing.
        if (entry is null)
        {
            return WindowsSipVerificationResult.Failure(WindowsSipVerificationError.PackageIncompatible);
        }

        // Documents containing a DTD are rejected, no external resources are resolved, and input
        // is capped at 4,194,304 characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 4_194_304
        };
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, settings);
        var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        // Only direct children of the root are searched, matching on local name so any namespace
        // is accepted; the first Identity element wins.
        var identity = document.Root?.Elements()
            .FirstOrDefault(element => element.Name.LocalName == "Identity");
        var publisher = identity?.Attribute("Publisher")?.Value;
        if (string.IsNullOrWhiteSpace(publisher))
        {
            return WindowsSipVerificationResult.Failure(WindowsSipVerificationError.PackageIncompatible);
        }

        // The comparison is on DER bytes, so the publisher string must encode exactly like the
        // certificate's subject; differing attribute order or string types give
        // CertificateMismatch.
        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(
            signerCertificateDer);
        var expected = new X500DistinguishedName(publisher);
        return expected.RawData.SequenceEqual(certificate.SubjectName.RawData)
            ? WindowsSipVerificationResult.Success()
            : WindowsSipVerificationResult.Failure(WindowsSipVerificationError.CertificateMismatch);
    }
}
