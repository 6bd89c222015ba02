using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// A node that keeps nothing: a value of a form not known is read and dropped, and nothing is
/// written for it.
/// </summary>
internal class NullNode : IAsn1Node
{
	public static readonly NullNode Instance = new NullNode();

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index) => null;

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
	}
}
