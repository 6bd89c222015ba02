using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Represents a list of managed buffers that can be converted into an unmanaged buffer descriptor.
/// </summary>
[SecuritySafeCritical]
internal sealed class NativeAttributeList
    : IDisposable
{
    /// <summary>
    /// The empty descriptor has a null buffer pointer and a count of zero.
    /// </summary>
    private static readonly BCryptNative.DeriveParams emptyDescriptor;

    private bool isBuilt;
    private BCryptNative.DeriveParams descriptor;

    private readonly List<NativeAttribute> managedBuffers;
    private BCryptNative.BCryptNativeHandle buffersHandle;
    private bool isDisposed;

    static NativeAttributeList()
    {
        emptyDescriptor = new BCryptNative.DeriveParams { Buffers = IntPtr.Zero, BufferCount = 0 };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NativeAttributeList"/> class. 
    /// With specified managed buffers.
    /// </summary>
    public NativeAttributeList(IEnumerable<NativeAttribute> buffers)
    {
        if (buffers == null)
        {
            throw new ArgumentNullException(nameof(buffers));
        }

        managedBuffers = new List<NativeAttribute>(buffers);
        isDisposed = false;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="NativeAttributeList"/> class.
    /// </summary>
    public NativeAttributeList() : this(new NativeAttribute[0])
    {
    }
    

    /// <summary>
    /// Gets the descriptor of an empty buffer list.
    /// </summary>
    public static BCryptNative.DeriveParams Empty => emptyDescriptor;

    /// <summary>
    /// Returns an initialized unmanaged C object.
    /// Do not forget to call the <see cref="IDisposable.Dispose"/> method.
    /// </summary>
    public BCryptNative.DeriveParams ToDescriptor()
    {
        EnsureNotDisposed();

        if (isBuilt)
        {
            return descriptor;
        }

        descriptor.Version = 0;

        // With no buffers, nothing is allocated. The shared empty descriptor is returned, while
        // the cached field keeps only Version set.
        if (managedBuffers.Count == 0)
        {
            isBuilt = true;
            return emptyDescriptor;
        }

        descriptor.BufferCount = managedBuffers.Count;

        var width = Marshal.SizeOf<BCryptNative.KeyGenParams>();

        // One contiguous native array holds a copy of each buffer's descriptor, in list order.
        buffersHandle = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(width * managedBuffers.Count));

        IntPtr currentOffset = buffersHandle.DangerousGetHandle();

        descriptor.Buffers = currentOffset;
    
        foreach (var managedBuffer in managedBuffers)
        {
            // fDeleteOld is false because the memory is new and holds no earlier structure to
            // free.
            Marshal.StructureToPtr(managedBuffer.ToDescriptor(), currentOffset, false);
    
            // ToInt64 keeps the offset arithmetic correct for 64-bit pointers.
            currentOffset = new IntPtr(currentOffset.ToInt64() + width);
        }

        isBuilt = true;

        return descriptor;
    }


    [SecuritySafeCritical]
    private void EnsureNotDisposed()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(typeof(NativeAttributeList).FullName);
        }
    }
    /// <summary>
    ///   Releases all resources.
    /// </summary>
    [SecuritySafeCritical]
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // The managed buffers are disposed here only if the list was built, even though they were
        // passed in from outside. Once built, the list owns their native memory.
        if (isBuilt)
        {
            foreach (var buffer in managedBuffers)
            {
                buffer.Dispose();
            }

            if (buffersHandle != null)
            {
                buffersHandle.Dispose();
            }
        }

        isDisposed = true;
    }
}
