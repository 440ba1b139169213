/*
 * Each IntakeFile ties one source path to its relative path, destination path, output root,
 * on-disk identity and signable subject. An IntakePlan groups these files under a single output
 * root. IntakeValidationException reports a typed intake error together with the offending path,
 * when one is supplied.
 */
using System.Security.Cryptography;
using CodeSigner.Core.Signing;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>One source file bound to its exact destination, identity, and signable type.</summary>
public sealed record IntakeFile(
    string OriginalPath,
    string RelativePath,
    string DestinationPath,
    string OutputRoot,
    StableFileIdentity Identity,
    SignableSubject Subject);

/// <summary>A transaction manifest of intake files under one output root.</summary>
public sealed record IntakePlan(
    string OutputRoot,
    IReadOnlyList<IntakeFile> Files);

public sealed class IntakeValidationException : Exception
{
    public IntakeValidationException(
        IntakeError error,
        string message,
        string? path = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
        Path = path;
    }

    public IntakeError Error { get; }
    public string? Path { get; }
}
