using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Reads the vectors of the TLS presentation language (RFC 8446 section 3.4) from a big-endian
/// reader: lists bounded by their byte length, arrays of a known element count, 24-bit lengths.
/// </summary>
internal static class ListReader
{
	/// <summary>True when no byte is left to read.</summary>
	public static bool IsAtEnd(BigEndianReader reader) => reader.Remaining == 0;

	public static bool IsEndOfData(BigEndianReader reader) => IsAtEnd(reader);

	public static bool IsEndOfStream(BigEndianReader reader) => IsAtEnd(reader);

	public static bool AllRead(BigEndianReader reader) => IsAtEnd(reader);

	/// <summary>The bytes from the position to the end of the data; the position does not move.</summary>
	public static Segment<byte> ReadRemaining(BigEndianReader reader) => new Segment<byte>(reader.GetBuffer(), reader.Position, reader.Remaining);

	/// <summary>The writer's unused room after its position, to be written in place.</summary>
	public static Segment<byte> GetFreeSpace(BigEndianWriter writer) => new Segment<byte>(writer.GetBuffer(), writer.Position, writer.Capacity - writer.Position);

	/// <summary>Reads a 24-bit unsigned length.</summary>
	public static Uint24 ReadUInt24(BigEndianReader reader)
	{
		int high = reader.ReadByte();
		int low = reader.ReadUInt16();
		return (Uint24)(high << 16 | low);
	}

	/// <summary>Reads <paramref name="count"/> bytes as an ASCII string.</summary>
	public static string ReadBytes(BigEndianReader reader, int count) => Encoding.ASCII.GetString(reader.ReadBytes(count));

	/// <summary>Reads exactly <paramref name="count"/> elements.</summary>
	public static T[] ReadArray<T>(BigEndianReader reader, Func<BigEndianReader, T> readElement, int count)
	{
		T[] items = new T[count];
		for (int i = 0; i < count; i++)
			items[i] = readElement(reader);
		return items;
	}

	/// <summary>
	/// Reads elements until <paramref name="byteLength"/> bytes are used. An element that runs past
	/// the end of the list is a decode error.
	/// </summary>
	public static Segment<T> ReadList<T>(BigEndianReader reader, Func<BigEndianReader, T> readElement, int byteLength)
	{
		if (byteLength > reader.Remaining)
			throw new DecodeException("Invalid raw (byte[]) data for extension.");

		int end = reader.Position + byteLength;
		List<T> items = new List<T>();
		while (reader.Position < end)
			items.Add(readElement(reader));

		if (reader.Position != end)
			throw new DecodeException("Invalid raw (byte[]) data for extension.");

		return items.ToArray();
	}

	public static Segment<T> ReadSegment<T>(BigEndianReader reader, Func<BigEndianReader, T> readElement, int byteLength) => ReadList(reader, readElement, byteLength);

	public static Segment<T> Read<T>(BigEndianReader reader, Func<BigEndianReader, T> readElement, int byteLength) => ReadList(reader, readElement, byteLength);

	/// <summary>The sum of the element lengths, e.g. the byte length of a list to be written.</summary>
	public static int GetSumOfIdentityElementsLengths<T>(this Segment<T> items, Func<T, int> getLength)
	{
		int sum = 0;
		foreach (T item in items)
			sum += getLength(item);
		return sum;
	}
}
