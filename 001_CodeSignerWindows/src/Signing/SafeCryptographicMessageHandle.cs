/*
 * Holds an owned native cryptographic message handle, treats zero and minus one as invalid, and
 * closes the handle through CryptMsgClose when it is released.
 */
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Signing;

internal sealed class SafeCryptographicMessageHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeCryptographicMessageHandle()
        : base(ownsHandle: true)
    {
    }

    protected override bool ReleaseHandle() => PeAuthenticodeCryptographicInterop.CryptMsgClose(handle);
}
