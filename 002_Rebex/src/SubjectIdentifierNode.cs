using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Decodes a CHOICE. The header's mode picks which identifier form is built, and every later call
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
	/// Selects the node for the given mode and passes the header on to it.
	/// </summary>
	void IAsn1Node.WriteHeader(Asn1Type type, bool context, int mode)
	{
		Asn1Helper.CheckChoice(Asn1Type.Any, type, context);

		// Mode 0 reads issuer and serial directly, while the other two forms go through
		// AttributeSetWrapper with their own numbers. Unknown modes get a NullNode, and
		// ToIdentifier then returns null.
		switch (mode)
		{
			case 0:
				outputNode = issuerSerial = new IssuerAndSerial();
				break;
			case 65536:
				subjectKeyIdentifier = new Asn1OctetString();
				outputNode = new AttributeSetWrapper(subjectKeyIdentifier, 0, Asn1Type.OctetString);
				break;
			case 65537:
				publicKey = new OriginatorPublicKey();
				outputNode = new AttributeSetWrapper(publicKey, 1, Asn1Type.Sequence);
				break;
			default:
				outputNode = NullNode.Instance;
				break;
		}
		// The header is also passed on, so the chosen node performs its own type check.
		outputNode.WriteHeader(type, context, mode);
	}

	#endregion

	/// <summary>
	/// Create node according to the selected identifier.
	/// </summary>
	IAsn1Node IAsn1Node.BeginNode(Asn1Type type, bool context, int mode)
	{
		// outputNode is set only in WriteHeader, so any call made before the header is ignored or
		// returns null.
		if (outputNode != null)
			return outputNode.BeginNode(type, context, mode);
		return null;
	}

	/// <summary>
	/// Passes decoded content to the selected identifier.
	/// </summary>
	void IAsn1Node.WriteContent(byte[] content, int offset, int count)
	{
		if (outputNode != null)
			outputNode.WriteContent(content, offset, count);
	}

	void IAsn1Node.EndNode()
	{
		if (outputNode != null)
			outputNode.EndNode();
	}

	/// <summary>
	/// Unlike the other members, this has no null check and requires WriteHeader to have run first.
	/// </summary>
	void IAsn1Node.Accept(AsnWriter encoder) =>
		outputNode.Accept(encoder);

	private IssuerAndSerial issuerSerial;
	private Asn1OctetString subjectKeyIdentifier;
	private OriginatorPublicKey publicKey;

	private IAsn1Node outputNode;
}
