using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// An elliptic curve private key (ECPrivateKey of RFC 5915): version 1, the private key, and
/// optionally the curve ([0]) and the public point ([1]).
/// </summary>
internal class AsnKeyInfo : IAsn1Node
{
	private KeyBlob privateKey;
	private Asn1SetContainer curveNode;
	private Asn1SetContainer publicKeyNode;

	private byte[] privateKeyValue;
	private byte[] publicKeyValue;
	private ObjectIdentifier curve;

	public AsnKeyInfo()
	{
	}

	public AsnKeyInfo(byte[] privateKey, byte[] publicKey, ObjectIdentifier curve)
	{
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");

		privateKeyValue = privateKey;
		publicKeyValue = publicKey;
		this.curve = curve;
	}

	public byte[] PrivateKey => privateKeyValue;

	/// <summary>
	/// The public point, or an empty array when the key holds none.
	/// </summary>
	public byte[] PublicKey => publicKeyValue ?? new byte[0];

	public ObjectIdentifier Curve => curve;

	/// <summary>
	/// The key in the form a PKCS#8 PrivateKeyInfo holds it, without the curve, which the
	/// PrivateKeyInfo's algorithm gives; a curve the key names must be the one of the algorithm
	/// name (e.g. "ecdsa-sha2-nistp256").
	/// </summary>
	public static byte[] DecodePrivateKey(byte[] encoded, string algorithmName)
	{
		var info = new AsnKeyInfo();
		Asn1Codec.Decode(info, encoded);

		if (info.curve != null && info.curve.Value != AlgorithmIdentifierFactory.GetCurveOid(algorithmName))
			throw new CryptographicException("Unexpected EC key curve.");

		return Asn1Visitor.Write(new AsnKeyInfo(info.privateKeyValue, info.publicKeyValue, null));
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		switch (type)
		{
			case Asn1Type.Integer:
				return new IntegerValue();
			case Asn1Type.OctetString:
				privateKey = new KeyBlob();
				return privateKey;
			case Asn1Type.Context0:
				curveNode = new Asn1SetContainer();
				return curveNode;
			case Asn1Type.Context0 + 1:
				publicKeyNode = new Asn1SetContainer();
				return publicKeyNode;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		if (privateKey == null)
			throw new CryptographicException("Invalid EC private key.");

		privateKeyValue = privateKey.Data;

		if (curveNode != null)
		{
			var reader = new AsnReader(Asn1Visitor.Write(curveNode), AsnEncodingRules.DER).ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
			curve = new ObjectIdentifier(reader.ReadObjectIdentifier());
		}

		if (publicKeyNode != null)
		{
			var reader = new AsnReader(Asn1Visitor.Write(publicKeyNode), AsnEncodingRules.DER).ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true));
			publicKeyValue = reader.ReadBitString(out _);
		}
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		var writer = new AsnWriter(AsnEncodingRules.DER);
		using (writer.PushSequence())
		{
			writer.WriteInteger(1);
			writer.WriteOctetString(privateKeyValue);
			if (curve != null)
			{
				using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
					writer.WriteObjectIdentifier(curve.Value);
			}
			if (publicKeyValue != null)
			{
				using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
					writer.WriteBitString(publicKeyValue);
			}
		}
		byte[] encoded = writer.Encode();
		visitor.WriteEncoded(encoded, 0, encoded.Length);
	}
}
