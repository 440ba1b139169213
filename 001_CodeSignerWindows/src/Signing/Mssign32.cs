/*
 * Calls the Win32 Mssign32 signing API to add one Authenticode signature per call to a file on
 * disk. Mssign32AvailabilityProbe checks the OS version, loads the system-directory library and
 * looks for both required exports before freeing it again. Mssign32LegExecutor.Create runs that
 * probe, loads the library for the executor's lifetime, binds the SignerSignEx3 and
 * SignerFreeSignerContext delegates, and keeps the module in a safe handle that Dispose releases.
 * Each leg builds unmanaged signer structures, makes the native call, frees the returned context
 * through a safe handle, and maps the HRESULT to a reason code.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using CodeSigner.Core.Signing;
using Microsoft.Win32.SafeHandles;

namespace CodeSigner.Windows.Signing;

public sealed class SystemNativeLibraryLoader : INativeLibraryLoader
{
    public bool TryLoad(string path, out nint handle)
        => NativeLibrary.TryLoad(path, out handle);

    public bool TryGetExport(nint handle, string exportName, out nint address)
        => NativeLibrary.TryGetExport(handle, exportName, out address);

    public void Free(nint handle)
        => NativeLibrary.Free(handle);
}

public static class Mssign32AvailabilityProbe
{
    public static NativeApiAvailability Probe()
    {
        // The full system-directory path is used, so the load does not depend on the library
        // search order.
        var systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var path = Path.Combine(systemDirectory, "Mssign32.dll");
        return Probe(new SystemNativeLibraryLoader(), OperatingSystem.IsWindowsVersionAtLeast(10, 0, 0, 0), path);
    }

    /// <summary>
    /// The loader and OS flag are parameters, so availability can be checked without the real OS or
    /// library. Checks stop at the first missing piece: OS, then library, then SignerSignEx3, then
    /// SignerFreeSignerContext.
    /// </summary>
    public static NativeApiAvailability Probe(
        INativeLibraryLoader loader,
        bool isSupportedOs,
        string libraryPath)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryPath);
        if (!isSupportedOs)
        {
            return NativeApiAvailability.UnsupportedOperatingSystem;
        }

        if (!loader.TryLoad(libraryPath, out var library))
        {
            return NativeApiAvailability.LibraryUnavailable;
        }

        try
        {
            if (!loader.TryGetExport(library, "SignerSignEx3", out _))
            {
                return NativeApiAvailability.SignerSignEx3Unavailable;
            }

            return loader.TryGetExport(library, "SignerFreeSignerContext", out _)
                ? NativeApiAvailability.Usable
                : NativeApiAvailability.SignerFreeSignerContextUnavailable;
        }
        finally
        {
            // The probe library is always freed. Create loads the module again for actual use.
            loader.Free(library);
        }
    }
}

/// <summary>
/// Holds a signer context returned by SignerSignEx3 and frees it with the SignerFreeSignerContext
/// delegate. The release counts as successful when the returned HRESULT is non-negative.
/// </summary>
internal sealed class SafeSignerContextHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private readonly SignerFreeSignerContextDelegate release;

    internal SafeSignerContextHandle(IntPtr handle, SignerFreeSignerContextDelegate release)
        : base(true)
    {
        this.release = release;
        SetHandle(handle);
    }

    protected override bool ReleaseHandle()
        => release(handle) >= 0;
}

/// <summary>
/// Keeps the Mssign32 module loaded for as long as the executor's delegates may be called.
/// </summary>
internal sealed class SafeNativeLibraryHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal SafeNativeLibraryHandle(IntPtr handle)
        : base(true)
    {
        SetHandle(handle);
    }

    protected override bool ReleaseHandle()
    {
        NativeLibrary.Free(handle);
        return true;
    }
}

public sealed class Mssign32LegExecutor : INativeSigningLegExecutor, IDisposable
{
    private readonly SafeNativeLibraryHandle library;
    private readonly SignerSignEx3Delegate sign;
    private readonly SignerFreeSignerContextDelegate freeContext;
    private readonly ISigningCertificateSource certificateSource;
    private readonly CertificateStoreLifetime certificateStoreLifetime;
    /// <summary>
    /// Set once the library has been released. After that, ExecuteAsync throws instead of calling
    /// the unloaded function pointers.
    /// </summary>
    private bool disposed;

    private Mssign32LegExecutor(
        SafeNativeLibraryHandle library,
        SignerSignEx3Delegate sign,
        SignerFreeSignerContextDelegate freeContext,
        ISigningCertificateSource certificateSource,
        CertificateStoreLifetime certificateStoreLifetime)
    {
        this.library = library;
        this.sign = sign;
        this.freeContext = freeContext;
        this.certificateSource = certificateSource;
        this.certificateStoreLifetime = certificateStoreLifetime;
    }

    internal static CertificateStoreLifetime DefaultCertificateStoreLifetime
        => CertificateStoreLifetime.RetainThroughNativeCall;

    public static Mssign32LegExecutor Create()
    {
        return Create(DefaultCertificateStoreLifetime);
    }

    internal static Mssign32LegExecutor CreateStoreRetainedSha1Diagnostic()
    {
        return Create(CertificateStoreLifetime.RetainThroughNativeCall);
    }

    /// <summary>
    /// The library is loaded only after the probe reports Usable. If an export lookup or delegate
    /// creation throws, the new library handle is disposed before the exception is rethrown.
    /// </summary>
    private static Mssign32LegExecutor Create(CertificateStoreLifetime certificateStoreLifetime)
    {
        var availability = Mssign32AvailabilityProbe.Probe();
        if (availability != NativeApiAvailability.Usable)
        {
            throw new PlatformNotSupportedException($"Mssign32 compatibility gate failed: {availability}.");
        }

        var module = NativeLibrary.Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Mssign32.dll"));
        var handle = new SafeNativeLibraryHandle(module);
        try
        {
            var sign = Marshal.GetDelegateForFunctionPointer<SignerSignEx3Delegate>(NativeLibrary.GetExport(module, "SignerSignEx3"));
            var freeContext = Marshal.GetDelegateForFunctionPointer<SignerFreeSignerContextDelegate>(NativeLibrary.GetExport(module, "SignerFreeSignerContext"));
            return new Mssign32LegExecutor(
                handle,
                sign,
                freeContext,
                new X509StoreSigningCertificateSource(),
                certificateStoreLifetime);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Signing runs synchronously, and the result is wrapped in a completed task. Cancellation is
    /// checked only before the native call starts.
    /// </summary>
    public Task<NativeSigningResult> ExecuteAsync(string path, SignatureLeg leg, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Execute(path, leg));
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        library.Dispose();
        disposed = true;
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The context returned by SignerSignEx3 is immediately transferred to the finalizable safe handle.")]
    [SuppressMessage(
        "Maintainability",
        "CA1502:Avoid excessive complexity",
        Justification = "The Mssign32 operation requires fixed native pointer lifetimes in one pin scope; splitting the block would obscure memory ownership.")]
    private NativeSigningResult Execute(string path, SignatureLeg leg)
    {
        // A missing file fails before any certificate lookup is done.
        if (!File.Exists(path))
        {
            return NativeSigningResult.Failure(NativeSigningReasonCode.InvalidInput, unchecked((int)0x80070002));
        }

        // SigningCertificateLifetime.Execute resolves the leg's certificate from the source
        // according to the store lifetime. It then runs the callback, so the native call happens
        // while that certificate is in scope.
        var result = SigningCertificateLifetime.Execute(
            certificateSource,
            leg.Certificate,
            certificateStoreLifetime,
            certificate => ExecuteWithCertificate(path, leg, certificate));
        return result;
    }

    private NativeSigningResult ExecuteWithCertificate(string path, SignatureLeg leg, X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
        {
            return NativeSigningResult.Failure(NativeSigningReasonCode.CertificateHasNoPrivateKey, unchecked((int)0x8009000d));
        }

        // The UTF-16 path and the subject index live in CoTaskMem because the native structures
        // hold raw pointers to them. These pointers must stay valid until the finally block frees
        // them.
        var path16 = Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));
        var subjectIndex = Marshal.AllocCoTaskMem(sizeof(uint));
        var fileMemory = IntPtr.Zero;
        var certificateMemory = IntPtr.Zero;
        IntPtr context = IntPtr.Zero;
        try
        {
            Marshal.WriteInt32(subjectIndex, 0);
            var fileInfo = new SignerFileInfo
            {
                Size = checked((uint)Marshal.SizeOf<SignerFileInfo>()),
                FileName = path16,
                FileHandle = IntPtr.Zero
            };
            // The file-info structure is copied into unmanaged memory, and the subject's union
            // field points at that copy.
            fileMemory = AllocateStructure(fileInfo);

            var subject = new SignerSubjectInfo
            {
                Size = checked((uint)Marshal.SizeOf<SignerSubjectInfo>()),
                SubjectIndex = subjectIndex,
                SubjectChoice = 1,
                SubjectUnion = fileMemory
            };
            // The certificate's native handle is passed directly, so the certificate object must
            // not be disposed before the call returns.
            var storeInfo = new SignerCertStoreInfo
            {
                Size = checked((uint)Marshal.SizeOf<SignerCertStoreInfo>()),
                SigningCertificate = certificate.Handle,
                CertificatePolicy = 8,
                CertificateStore = IntPtr.Zero
            };
            certificateMemory = AllocateStructure(storeInfo);
            var cert = new SignerCert
            {
                Size = checked((uint)Marshal.SizeOf<SignerCert>()),
                CertificateChoice = 2,
                CertificateUnion = certificateMemory,
                WindowHandle = IntPtr.Zero
            };
            var signature = new SignerSignatureInfo
            {
                Size = checked((uint)Marshal.SizeOf<SignerSignatureInfo>()),
                HashAlgorithmId = leg.FileDigest == NativeDigestAlgorithm.Sha1 ? 0x8004u : 0x800Cu,
                AttributeChoice = 0
            };

            // The first flag is set only for an appending leg. The timestamp request uses the
            // leg's absolute URI with the same SHA-256 OID string that the inspector requires for
            // timestamp imprints.
            var hr = sign(
                leg.Append ? 0x1000u : 0u,
                ref subject,
                ref cert,
                ref signature,
                IntPtr.Zero,
                2u,
                "2.16.840.1.101.3.4.2.1",
                leg.TimestampUri.AbsoluteUri,
                IntPtr.Zero,
                IntPtr.Zero,
                out context,
                IntPtr.Zero,
                IntPtr.Zero,
                IntPtr.Zero);
            // A returned context is wrapped immediately, so it is freed through
            // SignerFreeSignerContext when this method returns, whether or not the call succeeded.
            using var contextHandle = context == IntPtr.Zero ? null : new SafeSignerContextHandle(context, freeContext);
            return hr >= 0 ? NativeSigningResult.Success() : NativeSigningResult.Failure(ClassifyFailure(hr), hr);
        }
        finally
        {
            if (certificateMemory != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(certificateMemory);
            }
            if (fileMemory != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileMemory);
            }
            Marshal.FreeCoTaskMem(path16);
            Marshal.FreeCoTaskMem(subjectIndex);
        }
    }

    private static IntPtr AllocateStructure<T>(T value) where T : struct
    {
        var memory = Marshal.AllocCoTaskMem(Marshal.SizeOf<T>());
        // The buffer is freshly allocated, so no old contents are released.
        Marshal.StructureToPtr(value, memory, false);
        return memory;
    }

    /// <summary>
    /// One code maps to OperatorCancelled, and it is the same value that CompatibilityGateRunner
    /// uses for its own Cancelled result. Three listed codes map to TimestampUnavailable. Any other
    /// code becomes NativeSigningFailed, which the gate renames SecondLegFailed on leg index 1.
    /// </summary>
    private static NativeSigningReasonCode ClassifyFailure(int hresult)
        => unchecked((uint)hresult) switch
        {
            0x800704C7 => NativeSigningReasonCode.OperatorCancelled,
            0x80072EE2 or 0x80072EFD or 0x80072EFE => NativeSigningReasonCode.TimestampUnavailable,
            _ => NativeSigningReasonCode.NativeSigningFailed
        };
}
