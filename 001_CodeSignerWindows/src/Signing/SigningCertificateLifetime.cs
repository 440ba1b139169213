/*
 * Finds a signing certificate by thumbprint in a Windows certificate store, passes it to a native
 * signing callback, and then releases it. Execute asks the source for a selection, which owns the
 * certificate and, unless DisposeAfterNativeCall was chosen, the still-open store. Disposing the
 * selection after the callback releases both. A cleanup error is dropped only when the callback
 * already threw or failed. A captured exception is rethrown with its original stack.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;

namespace CodeSigner.Windows.Signing;

/// <summary>
/// Dispose runs only once. The store lease and the IsDisposed flag are handled in finally, so the
/// store is still released if disposing the certificate throws, and a second call never retries.
/// </summary>
internal sealed class SigningCertificateSelection : IDisposable
{
    private readonly IDisposable? storeLease;

    public SigningCertificateSelection(X509Certificate2 certificate, IDisposable? storeLease)
    {
        this.storeLease = storeLease;
        Certificate = certificate;
    }

    internal X509Certificate2 Certificate { get; }
    internal bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        try
        {
            Certificate.Dispose();
        }
        finally
        {
            storeLease?.Dispose();
            IsDisposed = true;
        }
    }
}

internal static class SigningCertificateLifetime
{
    internal static NativeSigningResult Execute(
        ISigningCertificateSource source,
        CertificateReference reference,
        CertificateStoreLifetime storeLifetime,
        Func<X509Certificate2, NativeSigningResult> nativeCall)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(nativeCall);

        SigningCertificateSelection? selection = source.Select(reference, storeLifetime);
        if (selection is null)
        {
            // A missing certificate becomes a failed result with a fixed HRESULT instead of an
            // exception, so the caller handles it like any other native failure.
            return NativeSigningResult.Failure(
                NativeSigningReasonCode.CertificateNotFound,
                unchecked((int)0x80092004U));
        }

        NativeSigningResult? result = null;
        // The callback's exception is captured rather than allowed to propagate, so the selection
        // is disposed before it is rethrown.
        ExceptionDispatchInfo? pending = null;
        try
        {
            result = nativeCall(selection.Certificate);
        }
        catch (Exception exception)
        {
            pending = ExceptionDispatchInfo.Capture(exception);
        }

        // A disposal exception is suppressed only when a more specific failure already exists.
        // After a successful signing it propagates, so cleanup failure is never hidden.
        try
        {
            selection.Dispose();
        }
        catch (Exception) when (pending is not null
            || (result is not null && !result.Succeeded))
        {
            // Preserve the more specific native/follow-up diagnostic. A
            // successful signing result must still surface cleanup failure.
        }

        // A captured exception wins over a result. If the callback returned null without throwing,
        // this throws InvalidOperationException instead.
        pending?.Throw();
        return result ?? throw new InvalidOperationException(
            "The native signing call completed without a result.");
    }
}

internal sealed class X509StoreSigningCertificateSource : ISigningCertificateSource
{
    private readonly ISigningCertificateStoreFactory storeFactory;

    internal X509StoreSigningCertificateSource()
        : this(new SystemSigningCertificateStoreFactory())
    {
    }

    internal X509StoreSigningCertificateSource(
        ISigningCertificateStoreFactory storeFactory)
    {
        ArgumentNullException.ThrowIfNull(storeFactory);
        this.storeFactory = storeFactory;
    }

    /// <summary>
    /// Scans every certificate in the store and disposes each one except the first whose normalized
    /// thumbprint matches ordinally. A duplicate match later in the store is disposed too.
    /// </summary>
    public SigningCertificateSelection? Select(
        CertificateReference reference,
        CertificateStoreLifetime storeLifetime)
    {
        ISigningCertificateStore store = storeFactory.Create(
            reference.StoreName, reference.StoreLocation);
        X509Certificate2? selected = null;

        try
        {
            // OpenExistingOnly makes a missing store fail instead of being created, and ReadOnly
            // means the store is never modified.
            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                string thumbprint = CertificateReference.NormalizeThumbprint(
                    certificate.Thumbprint);
                if (selected is null && string.Equals(
                        thumbprint, reference.Thumbprint, StringComparison.Ordinal))
                {
                    selected = certificate;
                }
                else
                {
                    certificate.Dispose();
                }
            }

            if (selected is null)
            {
                store.Dispose();
                return null;
            }

            // With DisposeAfterNativeCall the store is closed now. Otherwise its ownership passes
            // to the selection, which disposes it after the native call.
            if (storeLifetime == CertificateStoreLifetime.DisposeAfterNativeCall)
            {
                store.Dispose();
                return new SigningCertificateSelection(selected, storeLease: null);
            }

            return new SigningCertificateSelection(selected, store);
        }
        catch
        {
            selected?.Dispose();
            store.Dispose();
            throw;
        }
    }
}

internal sealed class SystemSigningCertificateStoreFactory : ISigningCertificateStoreFactory
{
    public ISigningCertificateStore Create(
        string storeName, StoreLocation storeLocation) =>
        new SystemSigningCertificateStore(new X509Store(storeName, storeLocation));
}

internal sealed class SystemSigningCertificateStore : ISigningCertificateStore
{
    private X509Store store;

    public SystemSigningCertificateStore(X509Store store)
    {
        this.store = store;
    }

    public X509Certificate2Collection Certificates => store.Certificates;

    public void Open(OpenFlags openFlags) => store.Open(openFlags);

    public void Dispose() => store.Dispose();
}
