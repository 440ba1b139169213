/*
 * Names one source by canonical path, relative destination path and identity; the shorter
 * constructor uses the bare file name.
 */
namespace CodeSigner.Windows.Files;

public sealed record QueuedSource(
    string CanonicalPath,
    string RelativePath,
    StableFileIdentity Identity)
{
    public QueuedSource(string canonicalPath, StableFileIdentity identity)
        : this(canonicalPath, System.IO.Path.GetFileName(canonicalPath), identity)
    {
    }
}
