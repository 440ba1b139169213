/*
 * Turns a Core signing plan into a Windows native signing plan, and rejects any plan that does not
 * match the one fixed production policy. FromCore checks the plan in order: the version and modes,
 * the number of legs, the existing-signature rules, the PE-image subject and engine, and then each
 * leg. Each leg that passes is mapped to native certificate-store and digest values. The
 * constructor is private, so FromCore is the only way to build a plan. The subject classifier
 * hands the path to the file content classifier and returns the policy subject it finds.
 */
using CoreSigning = CodeSigner.Core.Signing;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Windows-local native endpoint derived from Core's immutable one- or two-leg
/// policy plan. It owns no filesystem handle and does not re-decide product behavior.
/// </summary>
public sealed class ProductionNativeSigningPlan
{
    private ProductionNativeSigningPlan(
        CoreSigning.SigningMode requestedMode,
        CoreSigning.SigningMode effectiveMode,
        CoreSigning.SigningFormatFamily formatFamily,
        CoreSigning.SigningCapability capability,
        CoreSigning.SigningEngine engine,
        CoreSigning.SigningVerification verification,
        string fileExtension,
        IReadOnlyList<SignatureLeg> legs)
    {
        Mode = requestedMode;
        EffectiveMode = effectiveMode;
        FormatFamily = formatFamily;
        Capability = capability;
        Engine = engine;
        Verification = verification;
        FileExtension = fileExtension;
        // Copies the legs into a new array before wrapping it, so later changes to the caller's
        // list cannot change this plan's legs.
        Legs = new ReadOnlyCollection<SignatureLeg>(legs.ToArray());
    }

    /// <summary>The mode supplied by Core policy.</summary>
    public CoreSigning.SigningMode Mode { get; }
    /// <summary>The concrete mode selected by Core policy.</summary>
    public CoreSigning.SigningMode EffectiveMode { get; }
    /// <summary>The fixed subject-format classification from Core.</summary>
    public CoreSigning.SigningFormatFamily FormatFamily { get; }
    /// <summary>The fixed content-processing classification from Core.</summary>
    public CoreSigning.SigningCapability Capability { get; }
    /// <summary>The fixed native engine requested by Core.</summary>
    public CoreSigning.SigningEngine Engine { get; }
    /// <summary>The fixed offline embedded-PE verification policy selected by Core.</summary>
    public CoreSigning.SigningVerification Verification { get; }
    /// <summary>The policy-normalized subject extension.</summary>
    public string FileExtension { get; }
    /// <summary>Immutable ordered native signature legs.</summary>
    public IReadOnlyList<SignatureLeg> Legs { get; }

    /// <summary>Converts a completely validated Core plan into the native endpoint.</summary>
    public static ProductionNativeSigningPlan FromCore(CoreSigning.SigningPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Enum.IsDefined rejects integers cast to the mode enums that match no named member, so
        // such a value never reaches the leg rules below.
        if (plan is not { Version: 2 }
            || !Enum.IsDefined(plan.RequestedMode)
            || !Enum.IsDefined(plan.EffectiveMode))
        {
            throw new ArgumentException(
                "The signing plan version or mode is unsupported.", nameof(plan));
        }

        // Compatibility runs exactly one leg, and every other defined mode must supply exactly
        // two. For example, a ReleaseCompatible plan with three legs fails here before any leg is
        // checked.
        int expectedLegs = plan.EffectiveMode == CoreSigning.SigningMode.Single  ? 1 : 2;
        if (plan.Legs.Count != expectedLegs
            || !IsFixedExistingSignaturePolicy(plan.ExistingSignatures))
        {
            throw new ArgumentException(
                "The signing plan is not executable by the production signer.", nameof(plan));
        }

        if (plan.Subject.FormatFamily != CoreSigning.SigningFormatFamily.PeImage
            || plan.Subject.Capability != CoreSigning.SigningCapability.PeImageDualCapable
            || plan.Engine != CoreSigning.SigningEngine.PeImage
            || plan.Verification != CoreSigning.SigningVerification.PeImage)
        {
            throw new ArgumentException(
                "Only PE-image signing plans are executable by the native PE signer.",
                nameof(plan));
        }

        // Keeps the Core order of the legs, because the index passed to ValidateLeg decides which
        // digest and append flag that leg must have.
        var legs = new List<SignatureLeg>(plan.Legs.Count);
        for (int i = 0; i < plan.Legs.Count; i++)
        {
            CoreSigning.SignatureLeg leg = plan.Legs[i];
            ValidateLeg(plan.EffectiveMode, i, leg);

            // An unmapped store location throws before any certificate lookup, so a failed
            // conversion never opens a store.
            CertificateReference certificate = CertificateReference.Create(
                leg.Certificate.StoreLocation switch
                {
                    CoreSigning.CertificateStoreLocation.CurrentUser =>
                        StoreLocation.CurrentUser,
                    CoreSigning.CertificateStoreLocation.LocalMachine =>
                        StoreLocation.LocalMachine,
                    _ => throw new ArgumentException(
                        "The certificate store location is unsupported.", nameof(plan)),
                },
                leg.Certificate.StoreName,
                leg.Certificate.Thumbprint);

            NativeDigestAlgorithm fileDigest = leg.FileDigest switch
            {
                CoreSigning.FileDigestAlgorithm.Sha1 => NativeDigestAlgorithm.Sha1,
                CoreSigning.FileDigestAlgorithm.Sha256 => NativeDigestAlgorithm.Sha256,
                _ => throw new ArgumentException("The file digest is unsupported.", nameof(plan)),
            };

            // The third argument is always SHA-256, which matches the timestamp digest that
            // ValidateLeg requires of every leg.
            legs.Add(new SignatureLeg(
                certificate,
                fileDigest,
                NativeDigestAlgorithm.Sha256,
                leg.Timestamp.Uri,
                leg.Append));
        }

        return new ProductionNativeSigningPlan(
            plan.RequestedMode,
            plan.EffectiveMode,
            plan.Subject.FormatFamily,
            plan.Subject.Capability,
            plan.Engine,
            plan.Verification,
            plan.Subject.Extension,
            legs);
    }

    /// <summary>
    /// Worked rules: for Compatibility, leg 0 needs SHA-256 and no append. For ReleaseCompatible,
    /// leg 0 needs SHA-1 and no append, and leg 1 needs SHA-256 and append. Any other two-leg mode
    /// expects SHA-1 then SHA-256, with no append on either leg.
    /// </summary>
    private static void ValidateLeg(
        CoreSigning.SigningMode mode,
        int index,
        CoreSigning.SignatureLeg leg)
    {
        ArgumentNullException.ThrowIfNull(leg);

        bool expectedAppend = mode == CoreSigning.SigningMode.Dual  && index == 1;
        CoreSigning.FileDigestAlgorithm expectedDigest =
            mode == CoreSigning.SigningMode.Single || index == 1
                ? CoreSigning.FileDigestAlgorithm.Sha256
                : CoreSigning.FileDigestAlgorithm.Sha1;

        Uri timestampUri = leg.Timestamp.Uri;
        bool invalidLeg = leg.Append != expectedAppend
            || leg.FileDigest != expectedDigest
            || leg.Timestamp.Protocol != CoreSigning.TimestampProtocol.Rfc3161
            || leg.Timestamp.TimestampDigest != CoreSigning.TimestampDigestAlgorithm.Sha256
            || !timestampUri.IsAbsoluteUri;
        // The scheme is read only after IsAbsoluteUri holds, because Uri.Scheme throws on a
        // relative URI. Scheme comes back in lowercase, so an input such as "HTTPS" still matches.
        if (!invalidLeg)
        {
            string scheme = timestampUri.Scheme;
            invalidLeg = scheme is not ("http" or "https");
        }

        // A non-empty UserInfo, as in user:pass@host, makes the leg invalid, so credentials in a
        // timestamp URI are never accepted.
        if (invalidLeg || !string.IsNullOrEmpty(timestampUri.UserInfo))
        {
            throw new ArgumentException(
                "A signature leg violates the immutable production signing policy.",
                nameof(leg));
        }
    }

    /// <summary>
    /// Only valid existing signatures are kept. Every other kind must be dropped, and any other
    /// combination makes FromCore throw.
    /// </summary>
    private static bool IsFixedExistingSignaturePolicy(
        CoreSigning.ExistingSignaturePolicy policy) =>
        policy.Valid == CoreSigning.ExistingSignatureDisposition.Skip
        && policy.Invalid == CoreSigning.ExistingSignatureDisposition.Fail
        && policy.Untrusted == CoreSigning.ExistingSignatureDisposition.Fail
        && policy.Expired == CoreSigning.ExistingSignatureDisposition.Fail
        && policy.Partial == CoreSigning.ExistingSignatureDisposition.Fail
        && policy.Malformed == CoreSigning.ExistingSignatureDisposition.Fail;
}

/// <summary>Production Windows adapter that classifies a subject for Core policy selection.</summary>
public sealed class ProductionSigningSubjectClassifier : IProductionSigningSubjectClassifier
{
    /// <inheritdoc />
    public CodeSigner.Core.Signing.SigningSubject Classify(string path) =>
        Files.SignableSubjectContentClassifier.Classify(path).PolicySubject;
}
