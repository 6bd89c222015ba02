using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Issuer name followed by serial number, encoded as a SEQUENCE. When decoding, the fields are
/// filled through GetChild, and both must be present by End.
/// </summary>
internal class IssuerAndSerial : IAsn1Node
{
	#region Constructor

	/// <summary>
	/// Default constructor.
	/// </summary>
	public IssuerAndSerial()
	{
	}

	/// <summary>
	/// Creates a new instance initialized from issuer and serial number.
	/// </summary>
	public IssuerAndSerial(DistinguishedName issuer, byte[] serialNumber)
	{
		this.issuer = new DistinguishedNameValue(issuer);
		this.serial = new IntegerValue(serialNumber);
	}

	#endregion

	/// <summary>
	/// Gets the issuer DN.
	/// </summary>
	public DistinguishedName Issuer => issuer.Name;

	/// <summary>
	/// Gets the serial number.
	/// </summary>
	public byte[] SerialNumber => serial.Data;

	void IAsn1Node.Begin(Asn1Type type, bool context, int mode) =>
		Asn1Codec.CheckType(Asn1Type.Sequence, type, context);

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool context, int mode)
	{
		// Mode 0 creates the issuer and mode 1 the serial number. Any other mode returns null and
		// keeps nothing. A repeated mode replaces the earlier child.
		switch (mode)
		{
			case 0:
				issuer = new DistinguishedNameValue();
				return issuer;
			case 1:
				serial = new IntegerValue();
				return serial;
		}

		return null;
	}

	void IAsn1Node.ReadValue(byte[] content, int offset, int count)
	{
	}

	/// <summary>
	/// Both children are required. A SEQUENCE missing either one is rejected here instead of
	/// failing later, when Issuer or SerialNumber would dereference a null field.
	/// </summary>
	void IAsn1Node.End()
	{
		if (issuer == null)
			throw new CryptographicException("Subject identifier does not contain an issuer.");

		if (serial == null)
			throw new CryptographicException("Subject identifier does not contain a serial number.");
	}

	/// <summary>
	/// The issuer is written before the serial, the same order as modes 0 and 1 in GetChild.
	/// </summary>
	void IAsn1Node.Accept(Asn1Visitor encoder) =>
		encoder.WriteConstructed(Asn1Type.Sequence, new IAsn1Node[] { issuer, serial });

	#region Private fields

	private DistinguishedNameValue issuer;
	private IntegerValue serial;

	#endregion
}

/// <summary>
/// Algorithm identifier followed by the public key, encoded as a SEQUENCE. The only constructor
/// leaves both fields null, so instances are filled only by decoding.
/// </summary>
internal class OriginatorPublicKey : IAsn1Node
{
	#region Constructor

	/// <summary>
	/// Default constructor.
	/// </summary>
	public OriginatorPublicKey()
	{
	}

	#endregion

	/// <summary>
	/// Gets the algorithm identifier.
	/// </summary>
	public AlgorithmIdentifier Algorithm => algorithm;

	/// <summary>
	/// Gets the public key.
	/// </summary>
	public byte[] PublicKey => publicKey.Value;

	void IAsn1Node.Begin(Asn1Type type, bool context, int mode) =>
		Asn1Codec.CheckType(Asn1Type.Sequence, type, context);

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool context, int mode)
	{
		switch (mode)
		{
			case 0:
				algorithm = new AlgorithmIdentifier();
				return algorithm;
			case 1:
				publicKey = new BitStringValue();
				return publicKey;
		}

		return null;
	}

	void IAsn1Node.ReadValue(byte[] content, int offset, int count)
	{
	}

	/// <summary>
	/// Both parts are required, so Algorithm and PublicKey never see a half-decoded identifier.
	/// </summary>
	void IAsn1Node.End()
	{
		if (algorithm == null)
			throw new CryptographicException("Originator identifier does not contain an algorithm.");

		if (publicKey == null)
			throw new CryptographicException("Originator identifier does not contain a public key.");
	}

	void IAsn1Node.Accept(Asn1Visitor encoder) =>
		encoder.WriteConstructed(Asn1Type.Sequence, new IAsn1Node[] { algorithm, publicKey });

	#region Private fields

	private AlgorithmIdentifier algorithm;
	private BitStringValue publicKey;

	#endregion
}
