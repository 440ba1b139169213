using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>Metadata obtainable from an already-opened, handle-only FILETYPE_DISK object.</summary>
internal sealed record WindowsFileHandleInformation(StableFileIdentity Identity, FileAttributes Attributes, long Length, DateTime LastWriteTimeUtc);
