using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 INTEGER node. <see cref="Data"/> holds the contents: big-endian two's complement in the
/// fewest octets.
/// </summary>
internal class IntegerValue : IAsn1Node
{
	private byte[] data;

	public IntegerValue()
	{
	}

	public IntegerValue(int value)
	{
		data = Minimize(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
	}

	/// <summary>
	/// An integer of an unsigned big-endian magnitude.
	/// </summary>
	public IntegerValue(byte[] value)
		: this(value, false)
	{
	}

	/// <summary>
	/// An integer of big-endian bytes: two's complement when signed, else an unsigned magnitude.
	/// </summary>
	public IntegerValue(byte[] value, bool signed)
	{
		if (value == null)
			throw new ArgumentNullException("value");
		if (!signed && (value.Length == 0 || (value[0] & 0x80) != 0))
		{
			byte[] extended = new byte[value.Length + 1];
			Array.Copy(value, 0, extended, 1, value.Length);
			value = extended;
		}
		data = Minimize(value);
	}

	public byte[] Data => data;

	public int ToInt32()
	{
		if (data.Length > 4)
			throw new CryptographicException("ASN.1 integer is too large.");
		int value = (data[0] & 0x80) != 0 ? -1 : 0;
		foreach (byte b in data)
			value = (value << 8) | b;
		return value;
	}

	/// <summary>
	/// Returns the unsigned magnitude of non-negative contents, without leading zero octets.
	/// </summary>
	public static byte[] ToUnsigned(byte[] data)
	{
		int start = 0;
		while (start < data.Length - 1 && data[start] == 0)
			start++;
		byte[] result = new byte[data.Length - start];
		Array.Copy(data, start, result, 0, result.Length);
		return result;
	}

	/// <summary>
	/// Returns the unsigned magnitude left-padded with zeros to at least minLength octets; throws
	/// when it takes more than maxLength octets.
	/// </summary>
	public static byte[] ToFixedLength(byte[] data, int minLength, int maxLength)
	{
		byte[] value = ToUnsigned(data);
		if (value.Length > maxLength)
			throw new CryptographicException("ASN.1 integer is too large.");
		if (value.Length >= minLength)
			return value;
		byte[] result = new byte[minLength];
		Array.Copy(value, 0, result, minLength - value.Length, value.Length);
		return result;
	}

	private static byte[] Minimize(byte[] value)
	{
		// Drops leading octets that only repeat the sign (X.690 8.3.2).
		int start = 0;
		while (start < value.Length - 1 && ((value[start] == 0 && (value[start + 1] & 0x80) == 0) || (value[start] == 0xFF && (value[start + 1] & 0x80) != 0)))
			start++;
		byte[] result = new byte[Math.Max(value.Length - start, 1)];
		Array.Copy(value, start, result, 0, value.Length - start);
		return result;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Integer, type, constructed);
		if (length == 0)
			throw new CryptographicException("Invalid ASN.1 integer.");
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		data = new byte[count];
		Array.Copy(buffer, offset, data, 0, count);
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteValue(Asn1Type.Integer, data, 0, data.Length);
	}
}
