/*
 * Classifies a file into its signable subject: the Core policy subject from its extension and
 * content, and the subject GUID of the Windows SIP that handles it, asked of CryptSIPRetrieveSubjectGuid.
 * Where no SIP can be asked (outside Windows) or none claims the file, it throws SipUnavailable.
 */
using System.Runtime.InteropServices;
using CodeSigner.Core.Signing;
using CodeSigner.Windows.Files;

namespace CodeSigner.Windows.Signing;

public sealed class CryptSipSignableSubjectProbe : ISignableSubjectProbe
{
    public SignableSubject Probe(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ClassifiedSignableContent content = SignableSubjectContentClassifier.Classify(path);
        if (!OperatingSystem.IsWindows())
        {
            throw new SignableSubjectProbeException(
                SignableSubjectProbeError.SipUnavailable,
                "No Windows subject interface package is available on this system.");
        }

        if (!CryptSIPRetrieveSubjectGuid(path, 0, out Guid subjectGuid))
        {
            throw new SignableSubjectProbeException(
                SignableSubjectProbeError.SipUnavailable,
                "No subject interface package claims the file.",
                Marshal.GetLastPInvokeError());
        }

        bool isScript = content.PolicySubject.FormatFamily is SigningFormatFamily.PowerShellScript or SigningFormatFamily.WindowsScript;
        return new SignableSubject(content.PolicySubject, subjectGuid, isScript ? content.ScriptProfile : null);
    }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptSIPRetrieveSubjectGuid(string fileName, nint fileHandle, out Guid subjectGuid);
}
