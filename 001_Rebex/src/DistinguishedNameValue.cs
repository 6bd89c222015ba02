using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// X.501 Name node (RFC 5280 section 4.1.2.4): a <see cref="DistinguishedName"/> read from and
/// written as its DER encoding.
/// </summary>
internal class DistinguishedNameValue : IAsn1Node
{
	private DistinguishedName value;
	private Asn1SetContainer node;

	public DistinguishedNameValue()
	{
	}

	public DistinguishedNameValue(DistinguishedName value)
	{
		this.value = value;
	}

	public DistinguishedName Value => value;

	public DistinguishedName Name => value;

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		// The whole SEQUENCE goes to a raw container so End can build the name from its exact
		// encoding.
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
		node = new Asn1SetContainer();
		((IAsn1Node)node).Begin(type, constructed, length);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index) => ((IAsn1Node)node).GetChild(type, constructed, index);

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		value = new DistinguishedName(node.RawData);
		// Dropped after use; the next read gets a fresh container in Begin.
		node = null;
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// Writes the stored encoding unchanged; value must come from the constructor or an earlier
		// read.
		byte[] encoded = value.CopyRawBytes();
		visitor.WriteEncoded(encoded, 0, encoded.Length);
	}
}
