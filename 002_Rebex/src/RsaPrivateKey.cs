/*
 * Holds an RSA private key as a sequence of version, modulus, public and private exponents, two
 * primes, two prime exponents and a coefficient, with an optional tenth element. It is built from
 * RSAParameters or from two readers carrying an ssh-rsa public blob and its private fields. yyk
 * returns the constructor's own integer instances by position, so ToRsaParameters and
 * WriteChildren see whatever those nodes hold.
 */
using System.IO;
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

internal class RsaPrivateKey : IAsn1Node
{
	private readonly Asn1Integer version;
	private readonly Asn1Integer modulus;
	private readonly Asn1Integer publicExponent;
	private readonly Asn1Integer privateExponent;
	private readonly Asn1Integer prime1;
	private readonly Asn1Integer prime2;
	private readonly Asn1Integer exponent1;
	private readonly Asn1Integer exponent2;
	private readonly Asn1Integer coefficient;
	/// <summary>
	/// Stays null unless yyk is asked for position 9. Whether it is set decides if WriteChildren
	/// emits a tenth element.
	/// </summary>
	private EncodedRequestInfo? otherPrimeInfos;
	private bool hasCoefficient;

	public RsaPrivateKey(RSAParameters parameters)
	{
		version = new Asn1Integer(0);
		modulus = new Asn1Integer(parameters.Modulus, false);
		publicExponent = new Asn1Integer(parameters.Exponent, false);
		privateExponent = new Asn1Integer(parameters.D, false);
		prime1 = new Asn1Integer(parameters.P, false);
		prime2 = new Asn1Integer(parameters.Q, false);
		// If either DP or DQ is null, both are recomputed, each from D together with the matching
		// prime minus one.
		if (parameters.DP != null && parameters.DQ != null)
		{
			exponent1 = new Asn1Integer(parameters.DP, false);
			exponent2 = new Asn1Integer(parameters.DQ, false);
		}
		else
		{
			BigNumber pMinusOne = BigNumber.ubt(parameters.P) - (BigNumber)1;
			BigNumber qMinusOne = BigNumber.ubt(parameters.Q) - (BigNumber)1;
			BigNumber d = BigNumber.ubt(parameters.D);
			BigNumber dp = d.uco(pMinusOne);
			BigNumber dq = d.uco(qMinusOne);
			exponent1 = new Asn1Integer(dp.udd(false));
			exponent2 = new Asn1Integer(dq.udd(false));
		}
		coefficient = new Asn1Integer(parameters.InverseQ, false);
	}

	internal RsaPrivateKey(BinaryReader publicKeyReader, BinaryReader privateKeyReader)
	{
		// The public reader must yield the key type, then the exponent, then the modulus. The
		// private reader must yield D, P, Q and InverseQ, in the order the reads below consume
		// them.
		byte[] keyType = PrivateKeyInfo.pgs(publicKeyReader);
		// The length check rejects any type whose byte count differs from the seven characters of
		// ssh-rsa before the text is compared.
		if (keyType.Length != 7 || TextEncodings.bwo.GetString(keyType, 0, keyType.Length) != "ssh-rsa")
		{
			throw new CryptographicException("Invalid RSA private key.");
		}
		byte[] exponentBytes = PrivateKeyInfo.pgs(publicKeyReader);
		byte[] modulusBytes = PrivateKeyInfo.pgs(publicKeyReader);
		byte[] dBytes = PrivateKeyInfo.pgs(privateKeyReader);
		byte[] pBytes = PrivateKeyInfo.pgs(privateKeyReader);
		byte[] qBytes = PrivateKeyInfo.pgs(privateKeyReader);
		byte[] inverseQBytes = PrivateKeyInfo.pgs(privateKeyReader);

		version = new Asn1Integer(0);
		modulus = new Asn1Integer(modulusBytes, false);
		publicExponent = new Asn1Integer(exponentBytes, false);
		privateExponent = new Asn1Integer(dBytes, false);
		prime1 = new Asn1Integer(pBytes, false);
		prime2 = new Asn1Integer(qBytes, false);
		coefficient = new Asn1Integer(inverseQBytes, false);

		// Neither reader supplies DP or DQ, so they are always derived here from D with P minus
		// one and Q minus one.
		BigNumber pMinusOne = BigNumber.ubt(pBytes) - (BigNumber)1;
		BigNumber qMinusOne = BigNumber.ubt(qBytes) - (BigNumber)1;
		BigNumber d = BigNumber.ubt(dBytes);
		BigNumber dp = d.uco(pMinusOne);
		BigNumber dq = d.uco(qMinusOne);
		exponent1 = new Asn1Integer(dp.udd(false), false);
		exponent2 = new Asn1Integer(dq.udd(false), false);
	}

	public RSAParameters ToRsaParameters()
	{
		RSAParameters parameters = default(RSAParameters);
		parameters.Modulus = Asn1Integer.uli(modulus.tlk);
		// D gets this length and one more, and the remaining secret fields get half of it. For a
		// 256-byte modulus, that is 256 and 257 for D, and 128 and 129 for P, Q, DP, DQ and
		// InverseQ. An odd length such as 257 halves to 128.
		int length = parameters.Modulus.Length;
		parameters.Exponent = Asn1Integer.uli(publicExponent.tlk);
		parameters.D = Asn1Integer.ulj(privateExponent.tlk, length, length + 1);
		length /= 2;
		parameters.P = Asn1Integer.ulj(prime1.tlk, length, length + 1);
		parameters.Q = Asn1Integer.ulj(prime2.tlk, length, length + 1);
		parameters.DP = Asn1Integer.ulj(exponent1.tlk, length, length + 1);
		parameters.DQ = Asn1Integer.ulj(exponent2.tlk, length, length + 1);
		parameters.InverseQ = Asn1Integer.ulj(coefficient.tlk, length, length + 1);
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
				return version;
			case 1:
				return modulus;
			case 2:
				return publicExponent;
			case 3:
				return privateExponent;
			case 4:
				return prime1;
			case 5:
				return prime2;
			case 6:
				return exponent1;
			case 7:
				return exponent2;
			case 8:
				// Position 8 is the last mandatory one, and yym fails unless it has been reached.
				hasCoefficient = true;
				return coefficient;
			case 9:
				otherPrimeInfos = new EncodedRequestInfo();
				return otherPrimeInfos;
			default:
				return null;
		}
	}

	void IAsn1Node.yyl(byte[] data, int offset, int count) { }

	void IAsn1Node.yym()
	{
		if (!hasCoefficient)
		{
			throw new CryptographicException("Invalid RsaPrivateKey.");
		}
	}

	void IAsn1Node.yyn(AsnWriter writer)
	{
		WriteChildren(writer);
	}

	public void WriteChildren(AsnWriter writer)
	{
		// Keys built by either constructor have no tenth element, so they are written as nine
		// integers.
		if ((otherPrimeInfos == null ? 0 : 1) == 0)
		{
			writer.axw(new IAsn1Node[] { version, modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient });
		}
		else
		{
			writer.axw(new IAsn1Node[] { version, modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient, otherPrimeInfos });
		}
	}

	#endregion
}
