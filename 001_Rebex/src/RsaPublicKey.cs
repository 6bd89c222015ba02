/*
 * Holds an RSA public key as a modulus and an exponent and moves it between RSAParameters and a
 * two-element ASN.1 SEQUENCE, with the modulus first. Decoding fills the fields through GetChild,
 * and End throws if the exponent never arrived.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

class RsaPublicKey
	: IAsn1Node
{
	private readonly IntegerValue modulus = new IntegerValue();
	private readonly IntegerValue exponent = new IntegerValue();
	private bool hasExponent;

	public RsaPublicKey()
	{
	}

	public RsaPublicKey(RSAParameters parameters)
	{
		modulus = new IntegerValue(parameters.Modulus, false);
		exponent = new IntegerValue(parameters.Exponent, false);
	}

	public RSAParameters ToRsaParameters()
	{
		RSAParameters p = new RSAParameters();
		p.Modulus = IntegerValue.ToUnsigned(modulus.Data);
		p.Exponent = IntegerValue.ToUnsigned(exponent.Data);
		return p;
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				return modulus;
			case 1:
				// Set when the second element arrives, so End rejects a sequence that holds only a
				// modulus.
				hasExponent = true;
				return exponent;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		if (!hasExponent)
			throw new CryptographicException("Invalid RsaPublicKey.");
	}

	public void Accept(Asn1Visitor visitor)
	{
		visitor.WriteSequence(modulus, exponent);
	}
}
