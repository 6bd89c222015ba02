using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 BIT STRING node (X.690 8.6): the bits as whole octets with the count of unused bits in
/// the last one.
/// </summary>
internal class BitStringValue : IAsn1Node
{
	private byte[] value;
	private int unusedBits;

	public BitStringValue()
	{
	}

	public BitStringValue(byte[] value, int unusedBits)
	{
		if (value == null)
			throw new ArgumentNullException("value");
		if (unusedBits < 0 || unusedBits > 7 || (value.Length == 0 && unusedBits != 0))
			throw new ArgumentOutOfRangeException("unusedBits");
		this.value = value;
		this.unusedBits = unusedBits;
	}

	public byte[] Value => value;

	/// <summary>
	/// The named bits of a short bit string (such as ReasonFlags, RFC 5280 section 5.3.1) as flags:
	/// the first octet is the low byte, its first bit 128, the next octet the byte above it.
	/// </summary>
	public int ToInt32()
	{
		int result = 0;
		for (int i = 0; i < value.Length && i < 4; i++)
			result |= value[i] << (8 * i);
		return result;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.BitString, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		// The first octet counts the unused bits of the last octet.
		if (count < 1 || buffer[offset] > 7 || (count == 1 && buffer[offset] != 0))
			throw new CryptographicException("Invalid ASN.1 bit string.");
		unusedBits = buffer[offset];
		value = new byte[count - 1];
		Array.Copy(buffer, offset + 1, value, 0, count - 1);
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		byte[] content = new byte[value.Length + 1];
		content[0] = (byte)unusedBits;
		Array.Copy(value, 0, content, 1, value.Length);
		visitor.WriteValue(Asn1Type.BitString, content, 0, content.Length);
	}
}
