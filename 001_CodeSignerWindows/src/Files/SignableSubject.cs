/*
 * Holds a signing policy subject, an identifier and an optional script profile, and derives the
 * legacy file-type enum from the subject's format family. The enum-only constructor maps each type
 * to one representative extension, asks SigningSubject.TryCreateForExtension for the matching
 * policy subject, then chains into the main constructor. As a result, FileType is recomputed from
 * the created subject rather than copied from the argument.
 */
using CodeSigner.Core.Signing;

namespace CodeSigner.Windows.Files;

/// <summary>
/// Identifies a signable subject using a platform-independent type name and SDK subject identifier.
/// </summary>
public sealed record SignableSubject
{
    /// <summary>
    /// ScriptProfile stays null here, and a type missing from the extension table throws before any
    /// subject is built.
    /// </summary>
    public SignableSubject(SignableFileType fileType, Guid subjectGuid)
        : this(CreatePolicySubject(fileType), subjectGuid, scriptProfile: null)
    {
    }

    public SignableSubject(SigningSubject policySubject, Guid subjectGuid, ScriptContentProfile? scriptProfile)
    {
        PolicySubject = policySubject ?? throw new ArgumentNullException(nameof(policySubject));
        SubjectGuid = subjectGuid;
        ScriptProfile = scriptProfile;
        // A format family outside the seven mapped ones throws ArgumentOutOfRangeException, so
        // such a subject cannot be wrapped.
        FileType = ToLegacyFileType(policySubject.FormatFamily);
    }

    public SignableFileType FileType { get; }
    public Guid SubjectGuid { get; }
    public SigningSubject PolicySubject { get; }
    public ScriptContentProfile? ScriptProfile { get; }

    private static SigningSubject CreatePolicySubject(SignableFileType fileType)
    {
        // The extension only selects a representative subject; for example, WindowsScript resolves
        // through ".vbs".
        var extension = fileType switch
        {
            SignableFileType.PortableExecutable => ".exe",
            SignableFileType.WindowsInstaller => ".msi",
            SignableFileType.Cabinet => ".cab",
            SignableFileType.Catalog => ".cat",
            SignableFileType.AppPackage => ".appx",
            SignableFileType.PowerShellScript => ".ps1",
            SignableFileType.WindowsScript => ".vbs",
            _ => throw new ArgumentOutOfRangeException(nameof(fileType), fileType, "Unsupported signable file type."),
        };
        // When the lookup yields no subject, InvalidOperationException is thrown instead of
        // storing null.
        return SigningSubject.TryCreateForExtension(extension).Value
            ?? throw new InvalidOperationException("The legacy signable file type has no policy subject.");
    }

    private static SignableFileType ToLegacyFileType(SigningFormatFamily family) => family switch
    {
        SigningFormatFamily.PeImage => SignableFileType.PortableExecutable,
        SigningFormatFamily.WindowsInstaller => SignableFileType.WindowsInstaller,
        SigningFormatFamily.Cabinet => SignableFileType.Cabinet,
        SigningFormatFamily.Catalog => SignableFileType.Catalog,
        SigningFormatFamily.AppPackage => SignableFileType.AppPackage,
        SigningFormatFamily.PowerShellScript => SignableFileType.PowerShellScript,
        SigningFormatFamily.WindowsScript => SignableFileType.WindowsScript,
        _ => throw new ArgumentOutOfRangeException(nameof(family), family, "Unsupported signing format family."),
    };
}
