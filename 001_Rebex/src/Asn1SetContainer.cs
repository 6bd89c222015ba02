using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// An ASN.1 value of any type kept as it was decoded (its tag, and its contents or its children),
/// so that it is written back with the same encoding.
/// </summary>
internal class Asn1SetContainer : IAsn1Node
{
	private Asn1Type type;
	private bool constructed;
	private byte[] content;
	private List<Asn1SetContainer> children;

	public Asn1SetContainer()
	{
	}

	/// <summary>
	/// Keeps the given DER-encoded value.
	/// </summary>
	public Asn1SetContainer(byte[] encoded)
	{
		if (encoded == null)
			throw new ArgumentNullException("encoded");
		Asn1Codec.Decode(this, encoded);
	}

	/// <summary>
	/// The DER encoding of the value (for a decoded value, the bytes it was decoded from).
	/// </summary>
	public byte[] RawData => Asn1Visitor.Write(this);

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		this.type = type;
		this.constructed = constructed;
		content = null;
		children = constructed ? new List<Asn1SetContainer>() : null;
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		var child = new Asn1SetContainer();
		children.Add(child);
		return child;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		content = new byte[count];
		Array.Copy(buffer, offset, content, 0, count);
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		if (constructed)
			visitor.WriteConstructed(type, children.ToArray());
		else
			visitor.WriteValue(type, content, 0, content.Length);
	}
}
