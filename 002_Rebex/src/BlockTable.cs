using System;
using System.Runtime.InteropServices;

/// <summary>
/// Native table laid out as a header (two ints and a pointer to the first entry) followed by
/// entries of the same shape (size, type, data pointer).
/// </summary>
internal class BlockTable
{
	private readonly NativeBlock _nativeStorage;
	/// <summary>
	/// Keeps each entry's native data block referenced so the pointer written into the table stays
	/// valid.
	/// </summary>
	private readonly NativeBlock[] _data;

	// size of the header and of each entry
	private int _entrySize;

	private BlockTable()
	{
		_nativeStorage = null;
		_data = new NativeBlock[0];
	}

	/// <summary>
	/// Table with no native storage; its header pointer is zero and every index is out of range.
	/// </summary>
	public static BlockTable Empty => new BlockTable();

	public BlockTable(int count)
	{
		if (count < 1)
			throw new ArgumentOutOfRangeException(nameof(count));

		// Two 4-byte ints plus one pointer: 16 bytes on 64-bit, 12 on 32-bit.
		_entrySize = 8 + IntPtr.Size;

		// header followed by the entries
		_nativeStorage = new NativeBlock(_entrySize + count*_entrySize);

		_nativeStorage.dmg(0, 0);
		_nativeStorage.dmg(4, count); // number of elements

		// pointer to the first entry
		_nativeStorage.dmm(8, new IntPtr(_nativeStorage.dlz().ToInt64() + _entrySize));

		_data = new NativeBlock[count];

		// now fill "array"
		for (int i = 0; i < count; i++)
		{
			int position = _entrySize + i*_entrySize;
			_nativeStorage.dmg(position, 0);
			_nativeStorage.dmg(position + 4, 0); // no item
			_nativeStorage.dmm(position + 8, IntPtr.Zero);
		}
	}

	public IntPtr GetHeaderPointer()
	{
		return (_nativeStorage == null) ? IntPtr.Zero : _nativeStorage.dlz();
	}

	public void SetEntry(int index, int type, byte[] data)
	{
		// sanity check
		if (index < 0 || index >= _data.Length)
			throw new ArgumentOutOfRangeException(nameof(index));

		IntPtr nativeData;
		int size;

		if (data != null)
		{
			// allocate new variable for this
			size = data.Length;
			// Copies the bytes into a new native block; the previous block for this index is
			// replaced.
			NativeBlock field = NativeBlock.dmt(data);
			_data[index] = field;
			nativeData = field.dlz();
		}
		else
		{
			size = 0;
			_data[index] = null;
			nativeData = IntPtr.Zero;
		}
		int offset = _entrySize + _entrySize*index;
		_nativeStorage.dmg(offset, size); // StructSize
		_nativeStorage.dmg(offset + 4, type);
		_nativeStorage.dmm(offset + 8, nativeData);
	}

	[System.Security.SecuritySafeCritical]
	public byte[] GetEntry(int index)
	{
		// sanity check
		if (index < 0 || index >= _data.Length)
			throw new ArgumentOutOfRangeException(nameof(index));

		int offset = _entrySize + _entrySize*index;

		int size;
		IntPtr pointer;

		// Reads the size recorded in the entry, not the managed array length.
		size = _nativeStorage.dmh(offset);
		pointer = _nativeStorage.dmn(offset + 8);

		// An entry set with null data comes back as null rather than an empty array.
		if (pointer == IntPtr.Zero)
			return null;

		// ... and if it is not null, extract value from it
		var data = new byte[size];
		Marshal.Copy(pointer, data, 0, size);
		return data;
	}
}
