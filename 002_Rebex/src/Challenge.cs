/*
 * Holds an IA5String node's text. ReadValue decodes the content bytes as ASCII, and Accept encodes
 * the text the same way and writes it back as IA5String content.
 */
using System.Text;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// The challenge of a signed public key and challenge: an IA5String (ASCII) node.
/// </summary>
internal class Challenge : IAsn1Node
{
	private string value;

	public override string ToString() => value;

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.IA5String, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		// Encoding.ASCII turns each byte above 127 into '?', so such content does not round-trip
		// through Accept.
		value = Encoding.ASCII.GetString(buffer, offset, count);
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		byte[] content = Encoding.ASCII.GetBytes(value);
		visitor.WriteValue(Asn1Type.IA5String, content, 0, content.Length);
	}
}
