/*
 * Swaps a staged file into place only when source and destination still match their expected
 * identity and SHA-256 hash; otherwise it returns false and leaves both untouched.
 */
namespace CodeSigner.Windows.Signing;

sealed class SystemWindowsSipAtomicFileReplacer : IWindowsSipAtomicFileReplacer
{
    public bool TryReplace(
        string sourcePath,
        WindowsSipFileIdentity expectedSourceIdentity,
        string expectedSourceSha256,
        string destinationPath,
        WindowsSipFileIdentity expectedDestinationIdentity,
        string expectedDestinationSha256)
    {
        // The source is checked first, and its failure skips the destination check.
        if (!WindowsPowerShellSipBridge.ValidateAtomicReplacementCandidate(
                sourcePath,
                expectedSourceIdentity,
                expectedSourceSha256)
            || !WindowsPowerShellSipBridge.ValidateAtomicReplacementCandidate(
                destinationPath,
                expectedDestinationIdentity,
                expectedDestinationSha256))
        {
            return false;
        }

        // File.Replace moves the source over the destination and keeps no backup.
        File.Replace(sourcePath, destinationPath, null);
        return true;
    }
}
