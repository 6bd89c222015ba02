/*
 * Turns a SignatureHashAlgorithm into an unmanaged HandleHolder whose oer field points at the
 * algorithm's name as an unmanaged string, and can also copy that structure into its own unmanaged
 * block. GetInfo calls CreateInfo, which allocates the name, through a Memoize wrapper. GetPointer
 * calls CreatePointer through a second wrapper; CreatePointer requests the structure from the
 * first wrapper and marshals it into an HGlobal block. Dispose releases the name and structure
 * handles if they were created, and after that every public member except Dispose throws
 * ObjectDisposedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

/// <summary>
/// Represents an initialized unmanaged C representation of the <see cref="SignatureHashAlgorithm"/> object.
/// </summary>
[SecuritySafeCritical]
internal class SignatureHashInfo : IDisposable
{
    private readonly SignatureHashAlgorithm hashAlgorithm;

    private readonly Func<BCryptInterop.HandleHolder> infoFactory;

    private readonly Func<nint> pointerFactory;
    private bool isDisposed;
    /// <summary>
    /// Both handles stay null until the lazy paths run, so Dispose checks each one for null.
    /// </summary>
    private BCryptInterop.SafeBufferHandle nameHandle;
    private BCryptInterop.SafeBufferHandle infoHandle;
    /// <summary>
    /// Initializes a new instance of the <see cref="SignatureHashInfo"/> class. 
    /// With specified parameters.
    /// </summary>
    public SignatureHashInfo(SignatureHashAlgorithm signatureAlgorithm)

    {
        hashAlgorithm = signatureAlgorithm;
        infoFactory = CreateInfo;
        // After this, all later calls go through the Memoize wrapper rather than calling
        // CreateInfo directly, and CreatePointer also relies on this same wrapper.
        infoFactory = Rebex.Utils.Functional.FuncUtils.Memoize<BCryptInterop.HandleHolder>(infoFactory);
        pointerFactory = CreatePointer;
        pointerFactory = Rebex.Utils.Functional.FuncUtils.Memoize<nint>(pointerFactory);
        isDisposed = false;
    }

    public SignatureHashAlgorithm HashAlgorithm
    {
        get
        {
            EnsureNotDisposed();

            return hashAlgorithm;
        }
    }

    /// <summary>
    /// Releases all allocated memory.
    /// </summary>
    [SecuritySafeCritical]
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        nameHandle?.Dispose();

        if (infoHandle != null)
        {
            infoHandle.Dispose();
        }

        isDisposed = true;
    }

    /// <summary>
    /// Returns the initialized structure representing SignatureHashAlgorithm.
    /// </summary>
    public BCryptInterop.HandleHolder GetInfo()
    {
        EnsureNotDisposed();

        return infoFactory.Invoke();
    }
    /// <summary>
    /// Converts the specified <see cref="SignatureHashInfo"/>
    /// representation to its unmanaged representation.
    /// </summary>
    public static implicit operator BCryptInterop.HandleHolder(SignatureHashInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetInfo();
    }

    public static implicit operator nint(SignatureHashInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetPointer();
    }

    public static implicit operator BCryptInterop.SafeBufferHandle(SignatureHashInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        // Called only for its side effect of filling infoHandle. The handle returned still belongs
        // to this instance, and its Dispose releases it.
        managedInfo.GetPointer();

        return managedInfo.infoHandle;
    }
    /// <summary>
    /// Returns unamanaged pointer to the initialized structure representing a SignatureHashAlgorithm.
    /// </summary>
    public nint GetPointer()
    {
        EnsureNotDisposed();

        return pointerFactory.Invoke();
    }

    private BCryptInterop.HandleHolder CreateInfo()
    {
        var v = default(BCryptInterop.HandleHolder);

        CreateNameHandle();

        v.oer = nameHandle.DangerousGetHandle();

        return v;
    }

    private void EnsureNotDisposed()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }

    private void CreateNameHandle()
    {
        // Native code receives the text of HashAlgorithm.ToString(). The HashAlgorithm getter
        // throws once the instance is disposed.
        nameHandle = new BCryptInterop.SafeBufferHandle(NativeStringHelper.ToUnmanagedString(HashAlgorithm.ToString()));
    }


    private nint CreatePointer()
    {
        var unmanagedInfo = infoFactory.Invoke();

        infoHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(Marshal.SizeOf(unmanagedInfo)));

        // false is correct here because the block was just allocated, so StructureToPtr has no old
        // contents to free.
        Marshal.StructureToPtr(unmanagedInfo, infoHandle.DangerousGetHandle(), false);

        return infoHandle.DangerousGetHandle();
    }
}
