/*
 * Holds a hash algorithm identifier and an optional key, and lazily builds the unmanaged memory
 * that a native hash info structure needs. ToNativeInfo and the implicit conversions go through
 * two memoized functions. The first allocates the algorithm-name string and a key copy and fills
 * the structure. The second marshals that structure into its own unmanaged block and returns the
 * pointer. Every handle created stays with this object until Dispose frees it, so pointers handed
 * out must not be used afterwards.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Cryptography;
using Rebex.Utils.Functional;


#pragma warning disable 0067, 0169, 0649

[SecuritySafeCritical]
internal sealed class ManagedHashInfo : IDisposable
{
    /// <summary>
    /// Gets the hash algorithm identifier.
    /// </summary>
    public HashingAlgorithmId HashAlgorithm
    {
        get
        {
            this.EnsureNotDisposed();
            return this.algorithmId;
        }
    }


    /// <summary>
    /// Gets the secret key.
    /// </summary>
    public byte[] HashData
    {
        get
        {
            this.EnsureNotDisposed();
            return this.key;
        }
    }


    private readonly HashingAlgorithmId algorithmId;
    private readonly byte[] key;
    /// <summary>
    /// Memoized: the native buffers are created on the first call only, so repeated conversions
    /// share one allocation.
    /// </summary>
    private readonly Func<BCryptNative.NativeHashInfo> bCryptManagedInfoFunc;
    /// <summary>
    /// Memoized like the structure function and built on its result, so the pointed-to structure
    /// refers to the same buffers.
    /// </summary>
    private readonly Func<IntPtr> nativeBCryptInfoFunc;
    private bool isDisposed;

    private BCryptNative.BCryptNativeHandle algorithmIdBuffer;
    private BCryptNative.BCryptNativeHandle keyBuffer;
    private BCryptNative.BCryptNativeHandle bCryptManagedInfo;


    public ManagedHashInfo(HashingAlgorithmId algorithmId, byte[] key)
    {
        this.algorithmId = algorithmId;
        // A null key becomes an empty array, which later yields a zero pointer and zero length
        // instead of an allocation.
        this.key = key ?? new byte[0];

        this.isDisposed = false;

        this.bCryptManagedInfoFunc = this.GetBCryptManagedInfo;
        this.bCryptManagedInfoFunc = FuncUtils.Memoize(this.bCryptManagedInfoFunc);

        this.nativeBCryptInfoFunc = this.GetNativeBCryptInfo;
        this.nativeBCryptInfoFunc = FuncUtils.Memoize(this.nativeBCryptInfoFunc);
    }


    public ManagedHashInfo(HashingAlgorithmId algorithmId)
        : this(algorithmId, new byte[0])
    {
    }


    [SecuritySafeCritical]
    public void Dispose()
    {
        // Repeated calls return early; handles are null-checked because native memory exists only
        // for the conversions already requested.
        if (this.isDisposed)
            return;

        if (this.algorithmIdBuffer != null) this.algorithmIdBuffer.Dispose();
        if (this.keyBuffer != null) this.keyBuffer.Dispose();
        if (this.bCryptManagedInfo != null) this.bCryptManagedInfo.Dispose();

        this.isDisposed = true;
    }


    /// <summary>
    /// Converts a <see cref="ManagedHashInfo"/> into a managed hash info structure.
    /// </summary>
    public BCryptNative.NativeHashInfo ToNativeInfo()
    {
        this.EnsureNotDisposed();
        return this.bCryptManagedInfoFunc();
    }


    /// <summary>
    /// Converts a <see cref="ManagedHashInfo"/> into a managed hash info structure.
    /// </summary>
    public static implicit operator BCryptNative.NativeHashInfo(ManagedHashInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.ToNativeInfo();
    }


    /// <summary>
    /// Converts a <see cref="ManagedHashInfo"/> into a pointer to a native hash info structure.
    /// </summary>
    public static implicit operator IntPtr(ManagedHashInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.GetNativeHandle();
    }


    /// <summary>
    /// Converts a <see cref="ManagedHashInfo"/> into the handle of a native hash info structure.
    /// </summary>
    public static implicit operator BCryptNative.BCryptNativeHandle(ManagedHashInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        // Called for its side effect: it makes sure bCryptManagedInfo has been allocated before
        // the field is returned.
        managedInfo.GetNativeHandle();
        return managedInfo.bCryptManagedInfo;
    }


    /// <summary>
    /// Converts a <see cref="ManagedHashInfo"/> into a pointer to a native hash info structure.
    /// </summary>
    public IntPtr GetNativeHandle()
    {
        this.EnsureNotDisposed();
        return this.nativeBCryptInfoFunc();
    }


    private BCryptNative.NativeHashInfo GetBCryptManagedInfo()
    {
        this.CreateNativeStructs();
        this.CreateKeyBuffer();

        return new BCryptNative.NativeHashInfo
        {
            hashAlgorithm = this.algorithmIdBuffer.DangerousGetHandle(),
            secretKey = this.keyBuffer.DangerousGetHandle(),
            secretKeyLength = this.HashData.Length
        };
    }


    private IntPtr GetNativeBCryptInfo()
    {
        var managedInfo = this.bCryptManagedInfoFunc();
        // Sized from the marshaled layout of the structure; the block is owned by
        // bCryptManagedInfo and freed in Dispose.
        this.bCryptManagedInfo = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(managedInfo)));
        // false: this freshly allocated block holds no earlier structure, so there is no old
        // content to release.
        Marshal.StructureToPtr(managedInfo, this.bCryptManagedInfo.DangerousGetHandle(), false);
        return this.bCryptManagedInfo.DangerousGetHandle();
    }


    private void EnsureNotDisposed()
    {
        if (this.isDisposed)
            throw new ObjectDisposedException(this.GetType().FullName);
    }


    private void CreateNativeStructs()
    {
        // The identifier's enum name is copied as an unmanaged string; the structure holds only
        // its pointer.
        this.algorithmIdBuffer = new BCryptNative.BCryptNativeHandle(NativeStringHelper.ToUnmanagedString(this.HashAlgorithm.ToString()));
    }


    private void CreateKeyBuffer()
    {
        // Example: a 32-byte key gets a 32-byte block with the bytes copied in, while an empty key
        // gets no block and a zero handle.
        if (this.HashData.Length == 0)
        {
            this.keyBuffer = new BCryptNative.BCryptNativeHandle(IntPtr.Zero);
            return;
        }

        this.keyBuffer = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(this.HashData.Length));
        Marshal.Copy(this.HashData, 0, this.keyBuffer.DangerousGetHandle(), this.HashData.Length);
    }
}
