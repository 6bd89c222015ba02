using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Represents a list of managed buffers that can be converted into an unmanaged buffer descriptor.
/// </summary>
[SecuritySafeCritical]
internal sealed class BufferList
    : IDisposable
{
    /// <summary>
    /// The empty descriptor has a null buffer pointer and a count of zero.
    /// </summary>
    private static readonly BCryptInterop.DeriveParams emptyDescriptor;

    private bool isBuilt;
    private BCryptInterop.DeriveParams descriptor;

    private readonly List<ManagedBuffer> managedBuffers;
    private BCryptInterop.SafeBufferHandle buffersHandle;
    private bool isDisposed;

    static BufferList()
    {
        emptyDescriptor = new BCryptInterop.DeriveParams { pvj = IntPtr.Zero, pvi = 0 };
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BufferList"/> class. 
    /// With specified managed buffers.
    /// </summary>
    public BufferList(IEnumerable<ManagedBuffer> buffers)
    {
        if (buffers == null)
        {
            throw new ArgumentNullException(nameof(buffers));
        }

        managedBuffers = new List<ManagedBuffer>(buffers);
        isDisposed = false;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BufferList"/> class.
    /// </summary>
    public BufferList() : this(new ManagedBuffer[0])
    {
    }
    

    /// <summary>
    /// Gets the descriptor of an empty buffer list.
    /// </summary>
    public static BCryptInterop.DeriveParams EmptyDescriptor => emptyDescriptor;

    /// <summary>
    /// Returns an initialized unmanaged C object.
    /// Do not forget to call the <see cref="IDisposable.Dispose"/> method.
    /// </summary>
    public BCryptInterop.DeriveParams BuildDescriptor()
    {
        EnsureNotDisposed();

        if (isBuilt)
        {
            return descriptor;
        }

        descriptor.pvh = 0;

        // With no buffers, nothing is allocated. The shared empty descriptor is returned, while
        // the cached field keeps only pvh set.
        if (managedBuffers.Count == 0)
        {
            isBuilt = true;
            return emptyDescriptor;
        }

        descriptor.pvi = managedBuffers.Count;

        var width = Marshal.SizeOf<BCryptInterop.KeyGenParams>();

        // One contiguous native array holds a copy of each buffer's descriptor, in list order.
        buffersHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(width * managedBuffers.Count));

        IntPtr currentOffset = buffersHandle.DangerousGetHandle();

        descriptor.pvj = currentOffset;
    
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
            throw new ObjectDisposedException(typeof(BufferList).FullName);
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
