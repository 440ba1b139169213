namespace CodeSigner.Windows.Signing;

/// <summary>Uniquely identifies the file reachable through its opened Windows handle.</summary>
internal readonly record struct WindowsSipFileIdentity(
    uint VolumeSerialNumber,
    ulong FileIndex);
