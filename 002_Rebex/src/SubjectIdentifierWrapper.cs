using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Holds one of two identifier forms together with the node that encodes it. Issuer and serial is
/// wrapped with number 0, and the subject key identifier with number 2.
/// </summary>
internal class SubjectIdentifierWrapper
{
	#region Constructors

	/// <summary>
	/// Creates a new instance initialized from serial number of 
	/// a X.509 certificate used in a signed message.
	/// </summary>
	public SubjectIdentifierWrapper(IssuerAndSerial signer)
	{
		this.signer = signer;
		this.node = new AttributeSetWrapper(signer, 0, Asn1Type.Sequence);
	}

	/// <summary>
	/// Creates a new instance initialized from subject key identifier of 
	/// a X.509 certificate used in a signed message.
	/// </summary>
	public SubjectIdentifierWrapper(KeyBlob identifier)
	{
		this.identifier = identifier;
		this.node = new AttributeSetWrapper(identifier, 2, Asn1Type.OctetString);
	}

	public SubjectIdentifier GetIdentifier()
	{
		// Issuer and serial takes precedence. Null is returned only for an instance built from an
		// unrecognised mode.
		if (signer != null)
			return new SubjectIdentifier(signer);

		if (identifier != null)
			return new SubjectIdentifier(identifier);

		return null;
	}

	/// <summary>
	/// Creates an instance that represents any possible content.
	/// </summary>
	public SubjectIdentifierWrapper(int mode)
	{
		// Any mode other than these two values gives a NullNode and leaves both fields null, so
		// GetIdentifier then returns null.
		switch (mode)
		{
			case (int)Asn1Type.Context0:
				this.signer = new IssuerAndSerial();
				this.node = new AttributeSetWrapper(signer, 0, Asn1Type.Sequence);
				break;

			case (int)Asn1Type.Context0 | 2:
				this.identifier = new KeyBlob();
				this.node = new AttributeSetWrapper(identifier, 2, Asn1Type.OctetString);
				break;

			default:
				this.node = NullNode.Instance;
				break;
		}
	}

	#endregion Constructors

	#region Internal methods

	/// <summary>
	/// Gets Asn1 node for processing.
	/// </summary>
	public IAsn1Node GetNode() => node;

	#endregion

	#region Private fields

	private IAsn1Node node;
	private IssuerAndSerial signer;
	private KeyBlob identifier;

	#endregion
}
