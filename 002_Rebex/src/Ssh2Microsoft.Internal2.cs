using System;
using System.Text;

/// <summary>
/// Base for messages written in the SSH wire format. Every multi-byte integer is big-endian to
/// match DataReader.
/// </summary>
internal abstract class BinaryWriterBase
{
	public bool Enabled { get; set; }

	/// <summary>
	/// Serializes itself into byte array using the specified encoding.
	/// </summary>
	/// <param name="stringEncoding">The string encoding.</param>
	/// <returns>Byte array with itself serialized.</returns>
	public byte[] Serialize(Encoding stringEncoding)
	{
		// A new stream per call, so Serialize can be called repeatedly and gives a fresh array
		// each time.
		EncodingMemoryStream mw = new EncodingMemoryStream(stringEncoding);
		WritePayload(mw);
		return mw.ToArray();
	}

	/// <summary>
	/// Write itself into a stream.
	/// </summary>
	/// <param name="mw">The stream to write itself into.</param>
	public virtual void WritePayload(EncodingMemoryStream mw)
	{
		// Types that are serialized must override this; the base always throws.
		throw new NotSupportedException();
	}

	/// <summary>
	/// Writes a byte value to the stream.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The byte value to write.</param>
	public static void PutByte(EncodingMemoryStream mw, byte value)
	{
		mw.WriteByte(value);
	}

	/// <summary>
	/// Writes a Boolean value to the stream as one byte.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The Boolean value to write.</param>
	public static void PutBool(EncodingMemoryStream mw, bool value)
	{
		mw.WriteByte(value ? (byte)1 : (byte)0);
	}

	/// <summary>
	/// Writes a 4-byte unsigned integer to the stream in big-endian order.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The 4-byte unsigned integer value to write.</param>
	public static void PutUInt32(EncodingMemoryStream mw, uint value)
	{
		mw.WriteByte((byte)((value >> 24) & 0xff));
		mw.WriteByte((byte)((value >> 16) & 0xff));
		mw.WriteByte((byte)((value >> 8) & 0xff));
		mw.WriteByte((byte)(value & 0xff));
	}

	/// <summary>
	/// Writes a 8-byte long integer to the stream in big-endian order.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The 8-byte long integer value to write.</param>
	public static void PutInt64(EncodingMemoryStream mw, long value)
	{
		// The cast keeps the bit pattern, so negative values are written in two's complement and
		// ReadInt64 restores them.
		ulong longValue = (ulong)value;

		// High half first, matching ReadUInt64.
		PutUInt32(mw, (uint)(longValue >> 32));
		PutUInt32(mw, (uint)(longValue & 0x00000000ffffffffUL));
	}

	/// <summary>
	/// Writes the big-endian integer value in SSH format.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The big-endian integer value to write.</param>
	public static void PutMpint(EncodingMemoryStream mw, byte[] value)
	{
		int length = value.Length;

		// An empty value also gets a single zero byte, so zero is written as length 1 with byte
		// 00, not as length 0.
		if (length == 0 || value[0] >= 128)
		{
			// A value with the high bit set would be interpreted as a negative value.
			// This is solved by prepending a zero byte to the usual representation.
			PutUInt32(mw, (uint)(length + 1));
			mw.WriteByte(0x00);
		}
		else
		{
			// usual value
			PutUInt32(mw, (uint)length);
		}

		// The original bytes follow the optional zero, so the prefix already counts it.
		mw.Write(value, 0, value.Length);
	}

	/// <summary>
	/// Writes the binary string to the underlying stream.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The byte array to write.</param>
	/// <param name="raw">If set to <c>true</c>, the length prefix is not written.</param>
	public static void PutBinary(EncodingMemoryStream mw, byte[] value, bool raw)
	{
		// With raw set, the reader must know the length some other way, as ReadRemainingBytes
		// does.
		if (!raw)
			PutUInt32(mw, (uint)value.Length);

		mw.Write(value, 0, value.Length);
	}

	/// <summary>
	/// Writes a binary string to the underlying stream.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">A byte array containing the data to write.</param>
	/// <param name="offset">The zero-based byte offset in <paramref name="value" /> at which to begin copying bytes to the current stream.</param>
	/// <param name="count">The number of bytes to be written to the current stream.</param>
	/// <param name="raw">If set to <c>true</c>, the length prefix is not written.</param>
	/// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="offset" /> is negative.</exception>
	/// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="count" /> is negative.</exception>
	public static void PutByteRange(EncodingMemoryStream mw, byte[] value, int offset, int count, bool raw)
	{
		if (offset < 0)
			throw ArgumentChecks.CreateArgumentOutOfRangeException("offset", offset, StringFormatter.Format("Negative offset ({0}).", offset));

		if (count < 0)
			throw ArgumentChecks.CreateArgumentOutOfRangeException("count", count, StringFormatter.Format("Negative byte count ({0}).", count));

		// The prefix is the count, not the array length, so only the slice is described.
		if (!raw)
			PutUInt32(mw, (uint)count);

		mw.Write(value, offset, count);
	}

	/// <summary>
	/// Writes the string value in SSH format using the stream's text encoding.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">String to be written to the stream.</param>
	public static void PutString(EncodingMemoryStream mw, string value)
	{
		// Uses the stream's own encoding, so reader and writer must be built with the same one.
		byte[] bytes = mw.Encoding.GetBytes(value);
		PutBinary(mw, bytes, false);
	}

	/// <summary>
	/// Writes the array of string values as a comma-separated list in SSH format.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="value">The array of string values to be written to the stream.</param>
	public static void PutNameList(EncodingMemoryStream mw, string[] value)
	{
		// Names are not checked for commas; a name containing one reads back as two names.
		PutString(mw, string.Join(",", value));
	}

	/// <summary>
	/// Writes the specified values into the stream.
	/// The values can only be 32-bit unsigned integers (uint) and strings (string).
	/// Values of other kinds result in exceptions.
	/// </summary>
	/// <param name="mw">The stream to write to.</param>
	/// <param name="values">A list of objects to be written to the underlying stream.</param>
	public static void PutObjects(EncodingMemoryStream mw, object[] values)
	{
		// A null array writes nothing; a null element hits the default case and throws.
		if (values == null)
			return;

		for (int i = 0; i < values.Length; i++)
		{
			switch (values[i])
			{
				// Only uint is matched; an int boxed as object is not a uint and throws.
				case uint value:
					PutUInt32(mw, value);
					break;
				case string value:
					PutString(mw, value);
					break;
				default:
					throw new NotSupportedException();
			}
		}
	}


	/// <summary>
	/// Converts byte array into a HEX string without leading zeros.
	/// </summary>
	/// <param name="value">The byte array.</param>
	/// <returns>String containing HEX representation of the byte array, or "0" if it is empty.</returns>
	public static string ToHexString(byte[] value)
	{
		// Leading zero nibbles are trimmed, so bytes 00 0A give "A", and all-zero input gives "0".
		string hex = BitConverter.ToString(value).Replace("-", "").TrimStart('0');
		if (hex.Length == 0)
			return "0";

		return hex;
	}
}
