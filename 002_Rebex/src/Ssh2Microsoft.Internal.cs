using System;
using System.Text;

/// <summary>
/// Cursor over a caller-owned buffer; offset and length always move together, so offset + length
/// stays the end of the readable window.
/// </summary>
class DataReader
{
	private readonly byte[] buf;                    // piped buffer
	private int offset;                             // current position in pipe
	private int length;                             // number of available byes on pipe

	/// <summary>
	/// Returns the whole backing array, not just the unread part; pair with Position and Remaining.
	/// </summary>
	public byte[] GetBuffer()
	{
		return buf;
	}

	public int Position
	{
		get { return offset; }
	}

	/// <summary>
	/// Bytes still unread, not the buffer size.
	/// </summary>
	public int Remaining
	{
		get { return length; }
	}

	private readonly Encoding stringEncoding;

	/// <summary>
	/// Initializes a new instance of the <see cref="DataReader"/> class.
	/// </summary>
	/// <param name="buf">The array to provide data for reading.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="buf"/> at which to begin reading bytes.</param>
	/// <param name="length">The maximum number of bytes to read from <paramref name="buf"/>.</param>
	/// <param name="stringEncoding">The string encoding.</param>
	public DataReader(byte[] buf, int offset, int length, Encoding stringEncoding)
	{
		this.buf = buf;
		this.offset = offset;
		this.length = length;
		this.stringEncoding = stringEncoding;
	}

	public const string NotEnoughDataMessage = "Not enough data.";
	public const string DataTooLongMessage = "Data too long.";
	public const string InvalidDataMessage = "Invalid data.";

	/// <summary>
	/// Reads a byte from the current source.
	/// </summary>
	/// <returns>The next byte read from the current source.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public byte ReadByte()
	{
		// Each read checks the bytes it needs first, so a failed read leaves the position
		// unchanged.
		if (length == 0)
			throw new InvalidOperationException(NotEnoughDataMessage);

		byte b = buf[offset];
		offset++;
		length--;

		return b;
	}

	/// <summary>
	/// Reads previously written Boolean value.
	/// </summary>
	/// <returns>A Boolean value that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public bool ReadBool()
	{
		// Any nonzero byte counts as true, not only 1.
		return (ReadByte() != 0);
	}

	/// <summary>
	/// Reads previously written Int32 value.
	/// </summary>
	/// <returns>An Int32 value that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public int ReadInt32()
	{
		// Reinterprets the bits, so values of 0x80000000 and above become negative.
		return (int)ReadUInt32();
	}

	/// <summary>
	/// Reads previously written UInt32 value.
	/// </summary>
	/// <returns>An UInt32 value that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public uint ReadUInt32()
	{
		// The whole value is checked before anything is consumed, so a short buffer throws without
		// partial advance.
		if (length < 4)
			throw new InvalidOperationException(NotEnoughDataMessage);

		// Big-endian: bytes 00 00 01 02 give 258. The int sum wraps for a high first byte, but the
		// cast back to uint gives the correct bits.
		int value = (buf[offset] << 24) + (buf[offset + 1] << 16) + (buf[offset + 2] << 8) + buf[offset + 3];

		offset += 4;
		length -= 4;

		return (uint)value;
	}

	/// <summary>
	/// Reads previously written Int64 value.
	/// </summary>
	/// <returns>An Int64 value that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public long ReadInt64()
	{
		return (long)ReadUInt64();
	}

	/// <summary>
	/// Reads previously written UInt64 value.
	/// </summary>
	/// <returns>An UInt64 value that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public ulong ReadUInt64()
	{
		// High word first, as in the writer's PutInt64; swapping these reads would scramble every
		// 64-bit value.
		uint high = ReadUInt32();
		uint low = ReadUInt32();

		return (((ulong)high) << 32) + low;
	}

	/// <summary>
	/// Reads previously written byte array.
	/// </summary>
	/// <param name="count">The number of bytes to read.</param>
	/// <returns>Byte array that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public byte[] ReadBytes(int count)
	{
		// A negative count passes this check and fails in the array allocation instead.
		if (length < count)
			throw new InvalidOperationException(NotEnoughDataMessage);

		byte[] bytes = new byte[count];

		Array.Copy(buf, offset, bytes, 0, count);

		offset += count;
		length -= count;

		return bytes;
	}

	/// <summary>
	/// Reads a length-prefixed big-endian integer value in SSH format.
	/// </summary>
	/// <param name="positive">If set to <c>true</c>, a negative value is rejected
	/// and a leading zero byte is removed.</param>
	/// <returns>Byte array holding the big-endian value.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer, data too long or invalid.</exception>
	public byte[] ReadMpint(bool positive)
	{
		// The length prefix is consumed before validation, so on a later throw the position has
		// already moved by 4.
		uint count = ReadUInt32();

		// Caps the value at 65535 bytes; ReadBinary allows one byte more.
		if (count > 65535)
			throw new InvalidOperationException(DataTooLongMessage);

		if (length < count)
			throw new InvalidOperationException(NotEnoughDataMessage);

		// A zero-length mpint is the value zero and is returned as an empty array.
		if (count == 0)
			return new byte[0];

		if (!positive)
			return ReadBytes((int)count);

		// The first bit must be zero, otherwise this is a negative value.
		if (buf[offset] >= 0x80)
			throw new InvalidOperationException(InvalidDataMessage);

		// Strips one leading zero that only marks the value as positive, so 00 80 is returned as
		// 80. At most one byte is removed.
		if (buf[offset] == 0x00)
		{
			count--;
			offset++;
			length--;
		}

		return ReadBytes((int)count);
	}

	/// <summary>
	/// Reads a length-prefixed binary string.
	/// </summary>
	/// <returns>Byte array that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer or data too long.</exception>
	public byte[] ReadBinary()
	{
		uint count = ReadUInt32();

		// Limits a single string to 64 KiB, so a hostile length prefix cannot force a huge
		// allocation.
		if (count > 65536)
			throw new InvalidOperationException(DataTooLongMessage);

		if (length < count)
			throw new InvalidOperationException(NotEnoughDataMessage);

		return ReadBytes((int)count);
	}

	/// <summary>
	/// Reads the string value in SSH format using the reader's string encoding.
	/// Control characters other than tab, line feed and carriage return are removed.
	/// </summary>
	/// <returns>String that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public string ReadString()
	{
		byte[] data = ReadBinary();
		// Bytes invalid for the encoding are replaced by the decoder, not rejected.
		string value = stringEncoding.GetString(data, 0, data.Length);

		StringBuilder sb = new StringBuilder();

		// Removes control characters below 0x20 except tab, LF and CR, so text from the peer
		// cannot carry terminal or log control codes. DEL (0x7F) and above are kept.
		for (int i = 0; i < value.Length; i++)
		{
			char c = value[i];
			// throw out any invalid characters
			switch (c)
			{
				case '\t':
				case '\n':
				case '\r':
					sb.Append(c);
					break;
				default:
					if (c >= 0x20)
					{
						sb.Append(c);
					}

					break;
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Reads the comma-separated list of string values in SSH format.
	/// </summary>
	/// <returns>String array that has been written previously to the underlying stream.</returns>
	/// <exception cref="InvalidOperationException">Not enough data in buffer.</exception>
	public string[] ReadNameList()
	{
		string value = ReadString();
		// An empty string gives an empty array rather than one empty name.
		if (value.Length == 0)
		{
			return new string[0];
		}

		// split on delimiter
		return value.TrimEnd(',').Split(',');
	}

	/// <summary>
	/// Reads rest of the buffer
	/// </summary>
	/// <returns>The remaining bytes.</returns>
	public byte[] ReadRemainingBytes()
	{
		return ReadBytes(length);
	}

}
