/*
 * Wraps a signature hash algorithm for native calls by lazily building a native signature info
 * structure whose only field points to the algorithm's enum name in unmanaged memory. One memoized
 * function creates that string and the structure. A second marshals the structure into a separate
 * unmanaged block and returns its pointer, reusing the first result. The implicit conversions and
 * ToNativeInfo all pass through these, so repeated conversions share the same memory until Dispose
 * frees both blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Certificates;
using Rebex.Utils.Functional;


#pragma warning disable 0067, 0169, 0649

[SecuritySafeCritical]
internal class ManagedSignatureInfo : IDisposable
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


    private readonly SignatureHashAlgorithm algorithm;
    /// <summary>
    /// Memoized so the name string is allocated once, however many conversions run.
    /// </summary>
    private readonly Func<BCryptNative.NativeSignatureInfo> managedStructFunc;
    /// <summary>
    /// Memoized; its first call also triggers the structure function, so the string and the block
    /// are created together.
    /// </summary>
    private readonly Func<IntPtr> nativeStructFunc;
    private bool isDisposed;

    private BCryptNative.BCryptNativeHandle algorithmIdBuffer;
    private BCryptNative.BCryptNativeHandle nativeStruct;


    public ManagedSignatureInfo(SignatureHashAlgorithm algorithm)
    {
        this.algorithm = algorithm;

        this.isDisposed = false;

        this.managedStructFunc = this.GetManagedInfo;
        this.managedStructFunc = FuncUtils.Memoize(this.managedStructFunc);

        this.nativeStructFunc = this.GetNativeStruct;
        this.nativeStructFunc = FuncUtils.Memoize(this.nativeStructFunc);
    }


    [SecuritySafeCritical]
    public void Dispose()
    {
        // Returns early on a second call; handles are null-checked since neither exists until a
        // conversion asks for it.
        if (this.isDisposed)
            return;

        if (this.algorithmIdBuffer != null) this.algorithmIdBuffer.Dispose();
        if (this.nativeStruct != null) this.nativeStruct.Dispose();

        this.isDisposed = true;
    }


    /// <summary>
    /// Converts a <see cref="ManagedSignatureInfo"/> into a managed signature info structure.
    /// </summary>
    public BCryptNative.NativeSignatureInfo ToNativeInfo()
    {
        this.EnsureNotDisposed();
        return this.managedStructFunc();
    }


    /// <summary>
    /// Converts a <see cref="ManagedSignatureInfo"/> into a managed signature info structure.
    /// </summary>
    public static implicit operator BCryptNative.NativeSignatureInfo(ManagedSignatureInfo managedInfo)
    {
        // Null is rejected here; a conversion on a disposed instance throws
        // ObjectDisposedException via ToNativeInfo.
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.ToNativeInfo();
    }


    /// <summary>
    /// Converts a <see cref="ManagedSignatureInfo"/> into a pointer to a native signature info structure.
    /// </summary>
    public static implicit operator IntPtr(ManagedSignatureInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        return managedInfo.GetNativeHandle();
    }


    /// <summary>
    /// Converts a <see cref="ManagedSignatureInfo"/> into the handle of a native signature info structure.
    /// </summary>
    public static implicit operator BCryptNative.BCryptNativeHandle(ManagedSignatureInfo managedInfo)
    {
        if (managedInfo == null)
            throw new ArgumentNullException("managedInfo");

        // The pointer is discarded; the call only guarantees that nativeStruct is allocated before
        // it is returned.
        managedInfo.GetNativeHandle();
        return managedInfo.nativeStruct;
    }


    /// <summary>
    /// Converts a <see cref="ManagedSignatureInfo"/> into a pointer to a native signature info structure.
    /// </summary>
    public IntPtr GetNativeHandle()
    {
        this.EnsureNotDisposed();
        return this.nativeStructFunc();
    }


    private BCryptNative.NativeSignatureInfo GetManagedInfo()
    {
        this.CreateNativeStructs();

        return new BCryptNative.NativeSignatureInfo
        {
            pszAlgId = this.algorithmIdBuffer.DangerousGetHandle()
        };
    }


    private IntPtr GetNativeStruct()
    {
        var managedInfo = this.managedStructFunc();
        // Allocated to the marshaled size of the structure and kept in nativeStruct so that
        // Dispose can free it.
        this.nativeStruct = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(Marshal.SizeOf(managedInfo)));
        // false because the new block holds no earlier structure whose references would need
        // freeing.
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
        // The enum's ToString name is copied to unmanaged memory; the handle keeps it alive until
        // Dispose.
        this.algorithmIdBuffer = new BCryptNative.BCryptNativeHandle(NativeStringHelper.ToUnmanagedString(this.SignatureHashAlgorithm.ToString()));
    }
}
