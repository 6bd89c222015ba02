namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// A node of an ASN.1 structure. <see cref="Asn1Codec"/> decodes DER into it: Begin with the
	/// node's own tag, then GetChild for each child of a constructed value (null skips that child)
	/// or ReadValue with the contents of a primitive one, then End. Accept writes the node to an
	/// <see cref="Asn1Visitor"/>.
	/// </summary>
	internal interface IAsn1Node
	{
		void Begin(Asn1Type type, bool constructed, int length);

		IAsn1Node GetChild(Asn1Type type, bool constructed, int index);

		void ReadValue(byte[] buffer, int offset, int count);

		void End();

		void Accept(Asn1Visitor visitor);
	}
}
