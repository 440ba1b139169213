/*
 * Holds the volume serial number and file identifier pair that identifies a file on disk. It also
 * defines the IOException raised when probing a file's signable kind fails, which carries a typed
 * error and an optional native error code.
 */
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Files;

/// <summary>Stable file identity captured while the handle is open.</summary>
/// <param name="VolumeSerialNumber">The volume serial number reported by Windows.</param>
/// <param name="FileId">The file identifier reported by Windows for the volume.</param>
public sealed record StableFileIdentity(ulong VolumeSerialNumber, string FileId);

public sealed class SignableSubjectProbeException : IOException
{
    public SignableSubjectProbeException(
        SignableSubjectProbeError error,
        string message,
        int? nativeErrorCode = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Error = error;
        NativeErrorCode = nativeErrorCode;
    }

    public SignableSubjectProbeError Error { get; }
    /// <summary>
    /// This is null unless the thrower passes a code, because the constructor parameter defaults to
    /// null.
    /// </summary>
    public int? NativeErrorCode { get; }
}
