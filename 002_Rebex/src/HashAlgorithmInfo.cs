/*
 * Builds, on first request, an unmanaged structure that describes a hash algorithm by its name and
 * an optional parameter blob, and can also copy that structure into its own unmanaged block.
 * GetInfo calls CreateInfo through a Memoize wrapper, and CreateInfo allocates the name string and
 * the parameter copy and stores their addresses. GetPointer calls CreatePointer through a second
 * wrapper, which marshals the structure into a new HGlobal block. Dispose releases whichever
 * handles exist, and after that every public member except Dispose throws ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Rebex.Security.Cryptography;
using Rebex.Utils.Functional;

[SecuritySafeCritical]
internal sealed class HashAlgorithmInfo
    : IDisposable
{
    private readonly HashingAlgorithmId hashAlgorithmId;

    /// <summary>
    /// Never null, because the constructor replaces a null argument with an empty array. The field
    /// holds the caller's own array, so any edits the caller makes before CreateInfo runs are what
    /// get copied.
    /// </summary>
    private readonly byte[] parameters;
    private readonly Func<BCryptInterop.KeyDataInfo> infoFactory;
    private readonly Func<nint> pointerFactory;
    private bool isDisposed;
    /// <summary>
    /// These three handles stay null until CreateInfo or CreatePointer fills them, so Dispose
    /// checks each one for null.
    /// </summary>
    private BCryptInterop.SafeBufferHandle nameHandle;
    private BCryptInterop.SafeBufferHandle parametersHandle;
    private BCryptInterop.SafeBufferHandle infoHandle;

    /// <summary>
    /// Initializes a new instance of the <see cref="HashAlgorithmInfo"/> class.
    /// </summary>
    public HashAlgorithmInfo(HashingAlgorithmId hashingAlgorithmId, byte[] hashingAlgorithmParameters)
    {
        hashAlgorithmId = hashingAlgorithmId;

        var hashingAlgorithmParam = hashingAlgorithmParameters;

        if (hashingAlgorithmParameters == null)
        {
            hashingAlgorithmParam = new byte[0];
        }

        parameters = hashingAlgorithmParam;
        // Each delegate is replaced by its Memoize wrapper, so GetInfo, GetPointer and
        // CreatePointer all call the wrappers and never call CreateInfo or CreatePointer directly.
        infoFactory = CreateInfo;
        infoFactory = Rebex.Utils.Functional.FuncUtils.Memoize<BCryptInterop.KeyDataInfo>(infoFactory);
        pointerFactory = CreatePointer;
        pointerFactory = Rebex.Utils.Functional.FuncUtils.Memoize<nint>(pointerFactory);
        isDisposed = false;
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="HashAlgorithmInfo"/> class.
    /// </summary>
    public HashAlgorithmInfo(HashingAlgorithmId hashingAlgorithmId) : this(hashingAlgorithmId, new byte[0])
    {
    }

    public HashingAlgorithmId HashAlgorithmId
    {
        get
        {
            EnsureNotDisposed();

            return hashAlgorithmId;
        }
    }

    public byte[] Parameters
    {
        get
        {
            EnsureNotDisposed();

            return parameters;
        }
    }

    /// <summary>
    /// Releases all resources used.
    /// </summary>
    [SecuritySafeCritical]
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        if (nameHandle != null)
        {
            nameHandle.Dispose();
        }

        if (parametersHandle != null)
        {
            parametersHandle.Dispose();
        }

        if (infoHandle != null)
        {
            infoHandle.Dispose();
        }

        isDisposed = true;
    }

    /// <summary>
    /// Returns the current instance as an unmanaged structure.
    /// </summary>
    public BCryptInterop.KeyDataInfo GetInfo()
    {
        EnsureNotDisposed();

        return infoFactory.Invoke();
    }

    public static implicit operator BCryptInterop.KeyDataInfo(HashAlgorithmInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetInfo();
    }

    public static implicit operator nint(HashAlgorithmInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        return managedInfo.GetPointer();
    }

    public static implicit operator BCryptInterop.SafeBufferHandle(HashAlgorithmInfo managedInfo)
    {
        if (managedInfo == null)
        {
            throw new ArgumentNullException(nameof(managedInfo));
        }

        // Called only for its side effect: CreatePointer stores the block in infoHandle. The
        // handle returned still belongs to this instance, and this instance's Dispose releases it.
        managedInfo.GetPointer();

        return managedInfo.infoHandle;
    }

    /// <summary>
    /// Returns a new fixed memory block initialized with the current instance as an unmanaged structure.
    /// </summary>
    public nint GetPointer()
    {
        EnsureNotDisposed();

        return pointerFactory.Invoke();
    }


    private BCryptInterop.KeyDataInfo CreateInfo()
    {
        var value = default(BCryptInterop.KeyDataInfo);

        CreateNameHandle();

        value.dmy = nameHandle.DangerousGetHandle();

        value.dna = Parameters.Length;

        // With parameters {1,2,3,4}, dna is 4 and dmz points at a new 4-byte copy. With no
        // parameters, dna is 0 and dmz is zero.
        CreateParametersHandle();

        value.dmz = parametersHandle.DangerousGetHandle();

        return value;
    }

    private nint CreatePointer()
    {
        // Gets the structure from the same wrapper that GetInfo uses, so the name and parameter
        // handles are created on that path.
        var unmanagedInfo = infoFactory.Invoke();

        infoHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(Marshal.SizeOf(unmanagedInfo)));

        // false tells StructureToPtr not to free any old contents, because the block was just
        // allocated and holds none.
        Marshal.StructureToPtr(unmanagedInfo, infoHandle.DangerousGetHandle(), false);

        return infoHandle.DangerousGetHandle();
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
        // Native code receives the text of HashAlgorithmId.ToString() as an unmanaged string, and
        // nameHandle owns that string so Dispose can release it.
        nameHandle = new BCryptInterop.SafeBufferHandle(NativeStringHelper.ToUnmanagedString(HashAlgorithmId.ToString()));
    }

    private void CreateParametersHandle()
    {
        // An empty blob allocates nothing, but a handle wrapping zero is still created, so
        // CreateInfo can read it without a null check.
        if (Parameters.Length == 0)
        {
            parametersHandle = new BCryptInterop.SafeBufferHandle(IntPtr.Zero);

            return;
        }

        parametersHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(Parameters.Length));

        Marshal.Copy(Parameters, 0, parametersHandle.DangerousGetHandle(), Parameters.Length);
    }


}
