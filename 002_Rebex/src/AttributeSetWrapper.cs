using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// The IMPLICIT context-specific tag [n] of a node (X.680 section 31.2.7): the tag [n] stands in
/// place of the node's own universal tag. Decoding hands the node its universal type, encoding
/// writes [n] in place of it.
/// </summary>
internal class AttributeSetWrapper : IAsn1Node
{
	private readonly IAsn1Node node;
	private readonly Asn1Type tag;
	private readonly Asn1Type type;

	public AttributeSetWrapper(IAsn1Node node, int tag, Asn1Type type)
	{
		this.node = node;
		this.tag = (Asn1Type)((int)Asn1Type.Context0 | tag);
		this.type = type;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		if (type != tag)
			throw new CryptographicException("Unexpected ASN.1 type " + type + ", " + tag + " was expected.");
		node.Begin(this.type, constructed, length);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index) => node.GetChild(type, constructed, index);

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count) => node.ReadValue(buffer, offset, count);

	void IAsn1Node.End() => node.End();

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// The node's own identifier octet (a universal tag below 31) becomes [n], its constructed
		// bit kept.
		byte[] encoded = Asn1Visitor.Write(node);
		encoded[0] = (byte)((encoded[0] & 0x20) | 0x80 | ((int)tag & 0x1F));
		visitor.WriteEncoded(encoded, 0, encoded.Length);
	}
}
