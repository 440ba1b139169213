/*
 * Groups two classification outputs so they travel together as one immutable value.
 */
namespace CodeSigner.Windows.Files;

using CodeSigner.Core.Signing;

/// <summary>
/// Positional properties are init-only, so changing either one needs a with-expression copy.
/// </summary>
internal sealed record ClassifiedSignableContent(
    SigningSubject PolicySubject,
    ScriptContentProfile ScriptProfile);
