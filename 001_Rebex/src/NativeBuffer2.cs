using System;
using System.Runtime.InteropServices;

/// <summary>
/// A block of unmanaged memory of a fixed size, written at byte offsets, for structures handed to
/// native calls. Freed on Dispose.
/// </summary>
internal sealed class NativeBuffer2 : IDisposable
{
	private IntPtr memory;
	private readonly int size;

	public NativeBuffer2(int size)
	{
		if (size < 0)
			throw new ArgumentOutOfRangeException("size");

		this.size = size;
		memory = Marshal.AllocHGlobal(size);
	}

	/// <summary>The address of the block.</summary>
	public IntPtr Memory() => memory;

	public void WriteInt32(int offset, int value)
	{
		Check(offset, 4);
		Marshal.WriteInt32(memory, offset, value);
	}

	public void Write(int offset, IntPtr value)
	{
		Check(offset, IntPtr.Size);
		Marshal.WriteIntPtr(memory, offset, value);
	}

	/// <summary>Copies <paramref name="count"/> bytes of the array to the block at <paramref name="offset"/>.</summary>
	public void Write(byte[] data, int index, int count, int offset)
	{
		Check(offset, count);
		Marshal.Copy(data, index, memory + offset, count);
	}

	private void Check(int offset, int count)
	{
		if (memory == IntPtr.Zero)
			throw new ObjectDisposedException(GetType().Name);
		if (offset < 0 || count < 0 || offset > size - count)
			throw new ArgumentOutOfRangeException("offset");
	}

	public void Dispose()
	{
		if (memory != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(memory);
			memory = IntPtr.Zero;
		}
	}
}
