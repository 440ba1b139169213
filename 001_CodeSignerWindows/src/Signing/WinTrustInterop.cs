/*
 * Calls WinVerifyTrust with the generic Authenticode policy on an embedded file signature. With a
 * signature index it verifies that one signature (WSS_VERIFY_SPECIFIC) and reports how many
 * secondary signatures the file holds. Outside Windows no trust provider exists, and the status is
 * TRUST_E_PROVIDER_UNKNOWN.
 */
using System.Runtime.InteropServices;

namespace CodeSigner.Windows.Signing;

internal static class WinTrustInterop
{
    internal const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WssVerifySpecific = 0x1;
    private const uint WssGetSecondarySigCount = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Size;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SignatureSettings
    {
        public uint Size;
        public uint Index;
        public uint Flags;
        public uint SecondarySignatureCount;
        public uint VerifiedSignatureIndex;
        public nint CryptoPolicy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Returns the WinVerifyTrust status (zero when trusted). The callback, when given, runs while
    /// the verification state is still open, with the provider state handle.
    /// </summary>
    internal static unsafe int Verify(
        string path,
        uint? signatureIndex,
        out uint secondarySignatureCount,
        out uint verifiedSignatureIndex,
        Action<nint>? readState = null)
    {
        secondarySignatureCount = 0;
        verifiedSignatureIndex = 0;
        if (!OperatingSystem.IsWindows())
        {
            return TrustEProviderUnknown;
        }

        fixed (char* pathPointer = path)
        {
            var file = new FileInfo { Size = (uint)sizeof(FileInfo), FilePath = (nint)pathPointer };
            var settings = new SignatureSettings
            {
                Size = (uint)sizeof(SignatureSettings),
                Index = signatureIndex ?? 0,
                Flags = WssGetSecondarySigCount | (signatureIndex is null ? 0 : WssVerifySpecific),
            };
            var data = new TrustData
            {
                Size = (uint)sizeof(TrustData),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                File = (nint)(&file),
                StateAction = WtdStateActionVerify,
                SignatureSettings = (nint)(&settings),
            };
            Guid action = GenericVerifyV2;
            int status = WinVerifyTrust(-1, ref action, ref data);
            try
            {
                secondarySignatureCount = settings.SecondarySignatureCount;
                verifiedSignatureIndex = settings.VerifiedSignatureIndex;
                if (status == 0)
                {
                    readState?.Invoke(data.StateData);
                }
            }
            finally
            {
                data.StateAction = WtdStateActionClose;
                WinVerifyTrust(-1, ref action, ref data);
            }

            return status;
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
}
