using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Decodes DER (X.690) into <see cref="IAsn1Node"/> trees.
/// </summary>
internal static class Asn1Codec
{
	/// <summary>
	/// Throws unless a value has the expected tag, constructed for SEQUENCE and SET and primitive
	/// otherwise.
	/// </summary>
	public static void CheckType(Asn1Type expected, Asn1Type type, bool constructed)
	{
		if (type != expected || constructed != (expected == Asn1Type.Sequence || expected == Asn1Type.Set))
			throw new CryptographicException("Unexpected ASN.1 type " + type + ", " + expected + " was expected.");
	}

	public static void Decode(IAsn1Node node, byte[] data)
	{
		Decode(node, data, 0, data.Length);
	}

	/// <summary>
	/// Decodes the value at the start of the given range into the node.
	/// </summary>
	public static void Decode(IAsn1Node node, byte[] data, int offset, int count)
	{
		DecodeValue(node, data, offset, offset + count);
	}

	private static int DecodeValue(IAsn1Node node, byte[] data, int offset, int end)
	{
		int contentOffset = ReadHeader(data, offset, end, out Asn1Type type, out bool constructed, out int length);
		int contentEnd = contentOffset + length;
		node.Begin(type, constructed, length);
		if (constructed)
		{
			int position = contentOffset;
			for (int index = 0; position < contentEnd; index++)
			{
				int childContent = ReadHeader(data, position, contentEnd, out Asn1Type childType, out bool childConstructed, out int childLength);
				IAsn1Node child = node.GetChild(childType, childConstructed, index);
				if (child != null)
					DecodeValue(child, data, position, contentEnd);
				position = childContent + childLength;
			}
		}
		else
		{
			node.ReadValue(data, contentOffset, length);
		}
		node.End();
		return contentEnd;
	}

	/// <summary>
	/// Reads the identifier and length octets at offset and returns the offset of the contents.
	/// </summary>
	private static int ReadHeader(byte[] data, int offset, int end, out Asn1Type type, out bool constructed, out int length)
	{
		if (end - offset < 2)
			throw new CryptographicException("Invalid ASN.1 data.");

		byte identifier = data[offset++];
		constructed = (identifier & 0x20) != 0;
		int number = identifier & 0x1F;
		if (number == 0x1F)
		{
			number = 0;
			byte b;
			do
			{
				if (offset >= end || number > 0x1FF)
					throw new CryptographicException("Invalid ASN.1 tag.");
				b = data[offset++];
				number = (number << 7) | (b & 0x7F);
			}
			while ((b & 0x80) != 0);
		}
		type = (Asn1Type)(((identifier & 0xC0) << 16) | number);

		if (offset >= end)
			throw new CryptographicException("Invalid ASN.1 data.");
		int first = data[offset++];
		if (first < 0x80)
		{
			length = first;
		}
		else
		{
			// The indefinite form (0x80) is BER only.
			int octets = first & 0x7F;
			if (octets == 0 || octets > 4 || end - offset < octets)
				throw new CryptographicException("Invalid ASN.1 length.");
			length = 0;
			for (int i = 0; i < octets; i++)
				length = (length << 8) | data[offset++];
		}
		if (length < 0 || length > end - offset)
			throw new CryptographicException("Invalid ASN.1 length.");
		return offset;
	}
}
