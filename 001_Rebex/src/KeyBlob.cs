using System;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 OCTET STRING node.
/// </summary>
internal class KeyBlob : IAsn1Node
{
	private byte[] data;

	public KeyBlob()
	{
	}

	public KeyBlob(byte[] value)
	{
		if (value == null)
			throw new ArgumentNullException("value");
		data = value;
	}

	public byte[] Data => data;

	/// <summary>
	/// Decodes an encoded OCTET STRING.
	/// </summary>
	public static KeyBlob Parse(byte[] encoded)
	{
		var blob = new KeyBlob();
		Asn1Codec.Decode(blob, encoded);
		return blob;
	}

	/// <summary>
	/// The DER encoding of the OCTET STRING.
	/// </summary>
	public byte[] ToArray() => Asn1Visitor.Write(this);

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.OctetString, type, constructed);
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
		visitor.WriteValue(Asn1Type.OctetString, data, 0, data.Length);
	}
}
