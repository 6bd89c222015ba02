using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// The EXPLICIT context-specific tag [n] around a node (X.680 section 31.2.7): decoding takes the
/// wrapper off and hands its one inner value to the node, encoding puts it back around the node.
/// </summary>
internal class Asn1NodeProxy : IAsn1Node
{
	private readonly IAsn1Node node;
	private readonly Asn1Type type;

	public Asn1NodeProxy(IAsn1Node node, int tag)
	{
		this.node = node;
		type = (Asn1Type)((int)Asn1Type.Context0 | tag);
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		if (type != this.type || !constructed)
			throw new CryptographicException("Unexpected ASN.1 type " + type + ", " + this.type + " was expected.");
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return index == 0 ? node : null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteConstructed(type, node);
	}
}
