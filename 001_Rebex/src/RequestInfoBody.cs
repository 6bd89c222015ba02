using System.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// The body of a PKCS #10 certification request, the part that is signed (RFC 2986 section 4.1):
/// CertificationRequestInfo ::= SEQUENCE { version INTEGER { v1(0) }, subject Name,
/// subjectPKInfo SubjectPublicKeyInfo, attributes [0] Attributes }.
/// </summary>
internal class RequestInfoBody : IAsn1Node
{
	private IntegerValue versionNode;
	private Asn1SetContainer subjectNode;
	private Asn1SetContainer publicKeyNode;

	public RequestInfoBody()
	{
		Attributes = new CryptographicAttributeCollection();
	}

	public DistinguishedName Subject { get; set; }

	public PublicKeyInfo PublicKey { get; set; }

	public CryptographicAttributeCollection Attributes { get; private set; }

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				versionNode = new IntegerValue();
				return versionNode;
			case 1:
				subjectNode = new Asn1SetContainer();
				return subjectNode;
			case 2:
				publicKeyNode = new Asn1SetContainer();
				return publicKeyNode;
			case 3:
				return Attributes;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		if (versionNode == null || subjectNode == null || publicKeyNode == null)
			throw new CryptographicException("Invalid certification request info.");
		if (versionNode.ToInt32() != 0)
			throw new CryptographicException("Unsupported certification request version.");
		Subject = new DistinguishedName(subjectNode.RawData);
		PublicKey = new PublicKeyInfo(publicKeyNode.RawData);
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		visitor.WriteSequence(new IntegerValue(0), new Asn1SetContainer(Subject.CopyRawBytes()), new Asn1SetContainer(PublicKey.ToBytes()), Attributes);
	}
}
