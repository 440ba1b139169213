/*
 * Reports the outcome of a native signing call. Success fixes the reason at None and HResult at 0,
 * while Failure carries the given reason and HResult.
 */
namespace CodeSigner.Windows.Signing;

public sealed record NativeSigningResult(
    bool Succeeded,
    NativeSigningReasonCode ReasonCode,
    int HResult)
{
    public static NativeSigningResult Success()
    {
        return new NativeSigningResult(
            true,
            NativeSigningReasonCode.None,
            0);
    }

    public static NativeSigningResult Failure(
        NativeSigningReasonCode reasonCode,
        int hResult)
    {
        return new NativeSigningResult(false, reasonCode, hResult);
    }
}
