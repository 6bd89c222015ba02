/*
 * Turns a SignatureHashAlgorithm and a length into an unmanaged PointerSize structure: mps points
 * at the algorithm's name as an unmanaged string, and mpt holds the length. GetInfo reaches
 * CreateInfo through a Memoize wrapper. GetPointer reaches CreatePointer the same way, and
 * CreatePointer takes the structure from the first wrapper before marshaling it into an HGlobal
 * block. Dispose releases the name and structure handles when they exist.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;

[SecuritySafeCritical]
internal class SignatureInfo
    : IDisposable
{
    private readonly SignatureHashAlgorithm hashAlgorithm;
    /// <summary>
    /// Stored exactly as passed in, with no range check, and copied into mpt by CreateInfo.
    /// </summary>
    private readonly int keyLength;
    private readonly Func<BCryptInterop.PointerSize> infoFactory;
    private readonly Func<nint> pointerFactory;
    private bool isDisposed;
    private BCryptInterop.SafeBufferHandle nameHandle;
    private BCryptInterop.SafeBufferHandle infoHandle;

    /// <summary>
    /// Initializes a new instance of the <see cref="SignatureInfo"/> class.
    /// </summary>
    public SignatureInfo(SignatureHashAlgorithm signatureAlgorithm, int digestLength)
    {
        hashAlgorithm = signatureAlgorithm;
        keyLength = digestLength;
        infoFactory = CreateInfo;
        // Replaces the direct delegate, so both GetInfo and CreatePointer go through this wrapper.
        infoFactory = Rebex.Utils.Functional.FuncUtils.Memoize<BCryptInterop.PointerSize>(infoFactory);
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
    /// Unlike HashAlgorithm, this getter does not call EnsureNotDisposed, so it still returns the
    /// value after Dispose.
    /// </summary>
    public int KeyLength => keyLength;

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
    /// Returns an unsafe <see cref="BCryptInterop.PointerSize"/> representation.
    /// </summary>
    public BCryptInterop.PointerSize GetInfo()
    {
        EnsureNotDisposed();

        return infoFactory.Invoke();
    }
    /// <summary>
    /// Converts a <see cref="SignatureInfo"/>
    /// to its unmanaged representation.
    /// </summary>
    public static implicit operator BCryptInterop.PointerSize(SignatureInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetInfo();
    }

    public static implicit operator nint(SignatureInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetPointer();
    }

    public static implicit operator BCryptInterop.SafeBufferHandle(SignatureInfo managedInfo)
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
    /// Returns a managed pointer to an allocated structure 
    /// in a unmanaged memory space.
    /// </summary>
    public nint GetPointer()
    {
        EnsureNotDisposed();

        return pointerFactory.Invoke();
    }

    private BCryptInterop.PointerSize CreateInfo()
    {
        BCryptInterop.PointerSize value = default;

        CreateNameHandle();

        // The constructor's length arrives here unchanged: a digestLength of 32 gives mpt = 32.
        value.mpt = KeyLength;

        value.mps = nameHandle.DangerousGetHandle();

        return value;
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
        // The name comes from HashAlgorithm.ToString(), and nameHandle owns the unmanaged string
        // so Dispose can release it.
        nameHandle = new BCryptInterop.SafeBufferHandle(NativeStringHelper.ToUnmanagedString(HashAlgorithm.ToString()));
    }


    private nint CreatePointer()
    {
        var unmanagedInfo = infoFactory.Invoke();

        infoHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(Marshal.SizeOf(unmanagedInfo)));

        // false is correct here because the block was just allocated and holds no earlier
        // structure for StructureToPtr to free.
        Marshal.StructureToPtr(unmanagedInfo, infoHandle.DangerousGetHandle(), false);

        return infoHandle.DangerousGetHandle();
    }
}
