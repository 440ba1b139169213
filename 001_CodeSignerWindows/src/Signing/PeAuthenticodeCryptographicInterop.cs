/*
 * The crypt32 entry points that the PE Authenticode code calls directly.
 */
using System.Runtime.InteropServices;

namespace CodeSigner.Windows.Signing;

internal static class PeAuthenticodeCryptographicInterop
{
    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CryptMsgClose(nint cryptMsg);
}
