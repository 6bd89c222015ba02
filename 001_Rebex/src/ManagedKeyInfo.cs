/*
 * Holds a signature hash algorithm and a key size, and lazily builds the unmanaged memory for a
 * native key info structure. Two memoized functions build it. One copies the algorithm's enum name
 * to an unmanaged string and fills the structure with that pointer and the key size. The other
 * marshals the structure into its own unmanaged block. Both blocks belong to this object and are
 * freed by Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;


#pragma warning disable 0067, 0169, 0649

[SecuritySafeCritical]
internal class ManagedKeyInfo : IDisposable
{
    /// <summary>
    /// Gets the signature hash algorithm.
    /// </summary>
    public SignatureHashAlgorithm SignatureHashAlgorithm
    {
        get
        {
            this.EnsureNotDisposed();
            return this.algorithm;
        }
    }

    /// <summary>
    /// Not guarded by the disposal check, unlike SignatureHashAlgorithm, so it stays readable after
    /// Dispose.
    /// </summary>
    public int KeySize { get; }


    private readonly SignatureHashAlgorithm algorithm;
    /// <summary>
    /// Memoized, so the algorithm-name buffer is allocated once, on first use.
    /// </summary>
    private readonly Func<BCryptNative.NativeKeyInfo> managedInfoFunc;
    /// <summary>
    /// Memoized and built on the structure function's result, so later calls return the same
    /// pointer.
    /// </summary>
    private readonly Func<IntPtr> nativeStructFunc;
    private bool isDisposed;

    private BCryptNative.BCryptNativeHandle algorithmNameBuffer;
    private BCryptNative.BCryptNativeHandle nativeStruct;


    public ManagedKeyInfo(SignatureHashAlgorithm algorithm, int keySize)
    {
        this.algorithm = algorithm;
        this.KeySize = keySize;

        this.managedInfoFunc = this.GetManagedInfo;
        this.managedInfoFunc = FuncUtils.Memoize(this.managedInfoFunc);

        this.nativeStructFunc = this.GetNativeStruct;
        this.nativeStructFunc = FuncUtils.Memoize(this.nativeStructFunc);

        this.isDisposed = false;
    }


    [SecuritySafeCritical]
    public void Dispose()
    {
        // Idempotent; each handle is checked for null because it exists only if the matching
        // conversion ran.
        if (this.isDisposed)
            return;

        if (this.algorithmNameBuffer != null) this.algorithmNameBuffer.Dispose();
        if (this.nativeStruct != null) this.nativeStruct.Dispose();

        this.isDisposed = true;
    }


    /// <summary>
    /// Converts a <see cref="ManagedKeyInfo"/> into a managed key info structure.
    /// </summary>
    public BCryptNative.NativeKeyInfo ToNativeInfo()
    {
        this.EnsureNotDisposed();
        return this.managedInfoFunc();
    }


    /// <summary>
    /// Converts a <see cref="ManagedKeyInfo"/> into a managed key info structure.
    /// </summary>
    public static implicit operator BCryptNative.NativeKeyInfo(ManagedKeyInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.ToNativeInfo();
    }


    /// <summary>
    /// Converts a <see cref="ManagedKeyInfo"/> into a pointer to a native key info structure.
    /// </summary>
    public static implicit operator IntPtr(ManagedKeyInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.GetNativeHandle();
    }


    /// <summary>
    /// Converts a <see cref="ManagedKeyInfo"/> into the handle of a native key info structure.
    /// </summary>
    public static implicit operator BCryptNative.BCryptNativeHandle(ManagedKeyInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        // Forces allocation of nativeStruct before returning it; the handle stays owned by this
        // object.
        managedInfo.GetNativeHandle();
        return managedInfo.nativeStruct;
    }


    /// <summary>
    /// Converts a <see cref="ManagedKeyInfo"/> into a pointer to a native key info structure.
    /// </summary>
    public IntPtr GetNativeHandle()
    {
        this.EnsureNotDisposed();
        return this.nativeStructFunc();
    }


    private BCryptNative.NativeKeyInfo GetManagedInfo()
    {
        this.CreateNativeStructs();

        // keySize is passed through unchanged; no range check happens here.
        return new BCryptNative.NativeKeyInfo
        {
            pszAlgId = this.algorithmNameBuffer.DangerousGetHandle(),
            keySize = this.KeySize
        };
    }


    private IntPtr GetNativeStruct()
    {
        var managedInfo = this.managedInfoFunc();
        // Block size follows the marshaled layout; the block is released through nativeStruct in
        // Dispose.
        this.nativeStruct = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(managedInfo)));
        Marshal.StructureToPtr(managedInfo, this.nativeStruct.DangerousGetHandle(), false);
        return this.nativeStruct.DangerousGetHandle();
    }


    private void EnsureNotDisposed()
    {
        if (this.isDisposed)
            throw new ObjectDisposedException(this.GetType().FullName);
    }


    private void CreateNativeStructs()
    {
        // The enum member name from ToString becomes the native algorithm string; only its pointer
        // goes into the structure.
        this.algorithmNameBuffer = new BCryptNative.BCryptNativeHandle(NativeStringHelper.ToUnmanagedString(this.SignatureHashAlgorithm.ToString()));
    }
}
