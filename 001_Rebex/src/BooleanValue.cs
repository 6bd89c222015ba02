using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 BOOLEAN node (X.690 8.2): one octet, zero for FALSE; DER writes TRUE as 0xFF.
/// </summary>
internal class BooleanValue : IAsn1Node
{
	private bool value;

	public BooleanValue()
	{
	}

	public BooleanValue(bool value)
	{
		this.value = value;
	}

	public bool GetValue() => value;

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Boolean, type, constructed);
		// A BOOLEAN has exactly one content octet, so any other length is rejected before
		// ReadValue runs.
		if (length != 1)
			throw new CryptographicException("Invalid ASN.1 boolean.");
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		// Any nonzero octet reads as TRUE. Only the written form is fixed to 0xFF.
		value = buffer[offset] != 0;
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteValue(Asn1Type.Boolean, new[] { value ? (byte)0xFF : (byte)0 }, 0, 1);
	}
}
