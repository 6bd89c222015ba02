using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Decodes a CHOICE. The header's type picks which identifier form is built, and every later call
/// is forwarded to that node.
/// </summary>
internal class SubjectIdentifierNode : IAsn1Node
{
	public SubjectIdentifier ToIdentifier()
	{
		if (issuerSerial != null)
			return new SubjectIdentifier(issuerSerial);

		if (subjectKeyIdentifier != null)
			return new SubjectIdentifier(subjectKeyIdentifier);

		if (publicKey != null)
			return new SubjectIdentifier(publicKey);

		return null;
	}

	#region Constructor

	/// <summary>
	/// Default constructor.
	/// </summary>
	public SubjectIdentifierNode()
	{
	}

	/// <summary>
	/// Selects the node for the given type and passes the header on to it.
	/// </summary>
	void IAsn1Node.Begin(Asn1Type type, bool context, int mode)
	{
		// The CHOICE takes any type. A SEQUENCE reads issuer and serial directly, while the other
		// two forms go through AttributeSetWrapper with their own numbers. Unknown types get a
		// NullNode, and ToIdentifier then returns null.
		switch (type)
		{
			case Asn1Type.Sequence:
				outputNode = issuerSerial = new IssuerAndSerial();
				break;
			case Asn1Type.Context0:
				subjectKeyIdentifier = new KeyBlob();
				outputNode = new AttributeSetWrapper(subjectKeyIdentifier, 0, Asn1Type.OctetString);
				break;
			case (Asn1Type)((int)Asn1Type.Context0 | 1):
				publicKey = new OriginatorPublicKey();
				outputNode = new AttributeSetWrapper(publicKey, 1, Asn1Type.Sequence);
				break;
			default:
				outputNode = NullNode.Instance;
				break;
		}
		// The header is also passed on, so the chosen node performs its own type check.
		outputNode.Begin(type, context, mode);
	}

	#endregion

	/// <summary>
	/// Create node according to the selected identifier.
	/// </summary>
	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool context, int mode)
	{
		// outputNode is set only in Begin, so any call made before the header is ignored or
		// returns null.
		if (outputNode != null)
			return outputNode.GetChild(type, context, mode);
		return null;
	}

	/// <summary>
	/// Passes decoded content to the selected identifier.
	/// </summary>
	void IAsn1Node.ReadValue(byte[] content, int offset, int count)
	{
		if (outputNode != null)
			outputNode.ReadValue(content, offset, count);
	}

	void IAsn1Node.End()
	{
		if (outputNode != null)
			outputNode.End();
	}

	/// <summary>
	/// Unlike the other members, this has no null check and requires Begin to have run first.
	/// </summary>
	void IAsn1Node.Accept(Asn1Visitor encoder) =>
		outputNode.Accept(encoder);

	private IssuerAndSerial issuerSerial;
	private KeyBlob subjectKeyIdentifier;
	private OriginatorPublicKey publicKey;

	private IAsn1Node outputNode;
}
