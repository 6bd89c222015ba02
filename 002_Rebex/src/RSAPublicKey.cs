/*
 * Holds an RSA public key as an ASN.1 sequence of modulus then public exponent, and converts it to
 * and from RSAParameters. yyk returns the two integer nodes by position and records when the
 * exponent slot is reached. yym rejects the key otherwise.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;

internal class RsaPublicKey : IAsn1Node
{
	private bool hasExponent;
	private readonly Asn1Integer modulus = new Asn1Integer();
	private readonly Asn1Integer exponent = new Asn1Integer();

	public RsaPublicKey() { }

	public RsaPublicKey(RSAParameters parameters)
	{
		this.modulus = new Asn1Integer(parameters.Modulus, false);
		this.exponent = new Asn1Integer(parameters.Exponent, false);
	}

	public RSAParameters ToRsaParameters()
	{
		RSAParameters parameters = default(RSAParameters);
		// Both values pass through Asn1Integer.uli with no target length, unlike
		// RsaPrivateKey.ToRsaParameters, which passes lengths derived from the modulus.
		parameters.Modulus = Asn1Integer.uli(this.modulus.tlk);
		parameters.Exponent = Asn1Integer.uli(this.exponent.tlk);
		return parameters;
	}

	#region IAsn1Node Members

	void IAsn1Node.yyj(Asn1Type type, bool constructed, int length)
	{
		Asn1Helper.mgr(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node? IAsn1Node.yyk(Asn1Type type, bool constructed, int index)
	{
		switch (index)
		{
			case 0:
				return this.modulus;
			case 1:
				this.hasExponent = true;
				return this.exponent;
			default:
				return null;
		}
	}

	void IAsn1Node.yyl(byte[] data, int offset, int count) { }

	void IAsn1Node.yym()
	{
		if (!this.hasExponent)
		{
			throw new CryptographicException("Invalid RsaPublicKey.");
		}
	}

	void IAsn1Node.yyn(AsnWriter writer)
	{
		WriteChildren(writer);
	}

	/// <summary>
	/// Shares the field order with yyk, so the modulus is written before the exponent.
	/// </summary>
	public void WriteChildren(AsnWriter writer)
	{
		writer.axw(new IAsn1Node[] { this.modulus, this.exponent });
	}

	#endregion
}
