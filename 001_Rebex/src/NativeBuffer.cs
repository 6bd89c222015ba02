using System;
using System.Runtime.InteropServices;

/// <summary>
/// A block of memory handed to native calls: either a pinned range of a managed array, or an
/// unmanaged block of a given size. <see cref="Release"/> unpins or frees it.
/// </summary>
internal struct NativeBuffer : IDisposable
{
    /// <summary>
    /// Only one of these is set: the handle by the array form, memory by the size form.
    /// </summary>
    private GCHandle handle;
    private IntPtr memory;
    private readonly int offset;
    private readonly int length;

    public NativeBuffer(byte[] array, int offset, int count)
    {
        if (array == null)
            throw new ArgumentNullException("array");
        // An offset equal to array.Length is allowed and gives an empty range.
        if (offset < 0 || offset > array.Length)
            throw new ArgumentOutOfRangeException("offset");
        if (count < 0 || count > array.Length - offset)
            throw new ArgumentOutOfRangeException("count");

        handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        memory = IntPtr.Zero;
        this.offset = offset;
        length = count;
    }

    /// <summary>
    /// A null array is rejected by the delegated constructor; the test here only keeps the length
    /// computation from throwing first.
    /// </summary>
    public NativeBuffer(byte[] array, int offset)
        : this(array, offset, array == null ? 0 : array.Length - offset)
    {
    }

    /// <summary>An unmanaged block of <paramref name="size"/> zeroed bytes.</summary>
    public NativeBuffer(int size)
    {
        if (size < 0)
            throw new ArgumentOutOfRangeException("size");

        handle = default(GCHandle);
        memory = Marshal.AllocHGlobal(size);
        offset = 0;
        length = size;
        // AllocHGlobal does not clear its block, so it is zeroed byte by byte.
        for (int i = 0; i < size; i++)
            Marshal.WriteByte(memory, i, 0);
    }

    public int Length => length;

    public IntPtr GetPointer()
    {
        if (memory != IntPtr.Zero)
            return memory;
        // default(NativeBuffer) and a released array buffer both give IntPtr.Zero.
        if (!handle.IsAllocated)
            return IntPtr.Zero;
        return IntPtr.Add(handle.AddrOfPinnedObject(), offset);
    }

    /// <summary>
    /// position counts from the start of the range, not of the array; callers keep writes within
    /// Length.
    /// </summary>
    public void WriteInt32(int position, int value) => Marshal.WriteInt32(GetPointer(), position, value);

    public void WriteIntPtr(int position, IntPtr value) => Marshal.WriteIntPtr(GetPointer(), position, value);

    public void WriteBytes(byte[] source, int sourceOffset, int count, int position)
        => Marshal.Copy(source, sourceOffset, IntPtr.Add(GetPointer(), position), count);

    /// <summary>
    /// Because this is a struct, release the instance that was created: a copy holds its own fields
    /// and still points at the freed memory.
    /// </summary>
    public void Release()
    {
        if (handle.IsAllocated)
            handle.Free();
        if (memory != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(memory);
            memory = IntPtr.Zero;
        }
    }

    public void Dispose() => Release();
}
