/*
 * Holds an RSA private key as its nine-integer sequence and converts it between RSAParameters, a
 * pair of SSH-style public and private blobs, and ASN.1. Both constructors fill every field and
 * derive the CRT exponents when the input lacks them. While decoding, GetChild maps each sequence
 * position to a field, and End insists the coefficient was reached. Accept writes the fields back
 * and adds the optional tenth element only if one was decoded.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

class RsaPrivateKey
	: IAsn1Node
{
	private readonly IntegerValue version = new IntegerValue(0);
	private readonly IntegerValue modulus;
	private readonly IntegerValue publicExponent;
	private readonly IntegerValue privateExponent;
	private readonly IntegerValue prime1;
	private readonly IntegerValue prime2;
	private readonly IntegerValue exponent1;
	private readonly IntegerValue exponent2;
	private readonly IntegerValue coefficient;
	/// <summary>
	/// Set only when decoding meets a tenth element; Accept writes it back only when this is
	/// non-null.
	/// </summary>
	private Asn1SetContainer otherPrimeInfos;
	private bool hasCoefficient;

	// Creates RFC3447-formatted private key.
	public RsaPrivateKey(RSAParameters parameters)
	{
		modulus = new IntegerValue(parameters.Modulus, false);
		publicExponent = new IntegerValue(parameters.Exponent, false);
		privateExponent = new IntegerValue(parameters.D, false);
		prime1 = new IntegerValue(parameters.P, false);
		prime2 = new IntegerValue(parameters.Q, false);

		// DP/DQ are optional depending on parameters.
		if (parameters.DP != null && parameters.DQ != null)
		{
			exponent1 = new IntegerValue(parameters.DP, false);
			exponent2 = new IntegerValue(parameters.DQ, false);
		}
		else
		{
			// Derives the CRT exponents as d mod (p-1) and d mod (q-1); for example, p=61, q=53
			// and d=2753 give 2753 mod 60 = 53 and 2753 mod 52 = 49.
			BigNumber p = (BigNumber.FromBytes(parameters.P) - 1);
			BigNumber q = (BigNumber.FromBytes(parameters.Q) - 1);
			BigNumber d = BigNumber.FromBytes(parameters.D);
			BigNumber dPrime = d.Mod(p);
			BigNumber dqPrime = d.Mod(q);
			exponent1 = new IntegerValue(dPrime.ToByteArray(false));
			exponent2 = new IntegerValue(dqPrime.ToByteArray(false));
		}

		coefficient = new IntegerValue(parameters.InverseQ, false);
	}

	// Parses the public and private key blobs. Throws if the key type is not RSA.
	internal RsaPrivateKey(System.IO.BinaryReader publicReader, System.IO.BinaryReader privateReader)
	{
		// Read the type and verify it.
		byte[] oid = PrivateKeyInfo.ReadBlob(publicReader);
		// The public blob starts with the key type string, and the length test rejects anything
		// other than seven bytes before the text is compared.
		if (oid.Length != 7 || CodePageProvider.Default.GetString(oid, 0, oid.Length) != "ssh-rsa")
			throw new CryptographicException("Invalid RSA private key.");

		// The public blob holds the exponent before the modulus, and the private blob holds d, p,
		// q and then the coefficient, so these reads must stay in this order.
		byte[] exponentBytes = PrivateKeyInfo.ReadBlob(publicReader);
		byte[] modulusBytes = PrivateKeyInfo.ReadBlob(publicReader);
		byte[] dBytes = PrivateKeyInfo.ReadBlob(privateReader);
		byte[] pBytes = PrivateKeyInfo.ReadBlob(privateReader);
		byte[] qBytes = PrivateKeyInfo.ReadBlob(privateReader);
		byte[] inverseQBytes = PrivateKeyInfo.ReadBlob(privateReader);
		BigNumber pMinusOne, qMinusOne, d, dp, dq;

		modulus = new IntegerValue(modulusBytes, false);
		publicExponent = new IntegerValue(exponentBytes, false);
		privateExponent = new IntegerValue(dBytes, false);
		prime1 = new IntegerValue(pBytes, false);
		prime2 = new IntegerValue(qBytes, false);
		coefficient = new IntegerValue(inverseQBytes, false);
		pMinusOne = BigNumber.FromBytes(pBytes) - 1;
		qMinusOne = BigNumber.FromBytes(qBytes) - 1;
		d = BigNumber.FromBytes(dBytes);
		// The private blob carries no CRT exponents, so they are computed the same way as in the
		// RSAParameters constructor.
		dp = d.Mod(pMinusOne);
		dq = d.Mod(qMinusOne);
		exponent1 = new IntegerValue(dp.ToByteArray(false), false);
		exponent2 = new IntegerValue(dq.ToByteArray(false), false);
	}

	public RSAParameters ToRsaParameters()
	{
		byte[] exp = IntegerValue.ToUnsigned(publicExponent.Data);
		int halfLength;

		RSAParameters p = new RSAParameters();
		p.Modulus = IntegerValue.ToUnsigned(modulus.Data);
		// D is sized to the modulus length and the prime-sized values to half of it; a 256-byte
		// modulus gives a 256-byte D and 128 bytes each for P, Q, DP, DQ and InverseQ.
		halfLength = p.Modulus.Length / 2;

		p.Exponent = exp;
		p.D = IntegerValue.ToFixedLength(privateExponent.Data, p.Modulus.Length, p.Modulus.Length + 1);
		p.P = IntegerValue.ToFixedLength(prime1.Data, halfLength, halfLength + 1);
		p.Q = IntegerValue.ToFixedLength(prime2.Data, halfLength, halfLength + 1);
		p.DP = IntegerValue.ToFixedLength(exponent1.Data, halfLength, halfLength + 1);
		p.DQ = IntegerValue.ToFixedLength(exponent2.Data, halfLength, halfLength + 1);
		p.InverseQ = IntegerValue.ToFixedLength(coefficient.Data, halfLength, halfLength + 1);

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
				// Reaching the ninth element shows that every required field was present; End
				// throws otherwise.
				hasCoefficient = true;
				return coefficient;
			case 9:
				// A tenth element is kept in a set container so Accept can write it back.
				otherPrimeInfos = new Asn1SetContainer();
				return otherPrimeInfos;
			default:
				return null;
		}
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
		if (!hasCoefficient)
			throw new CryptographicException("Invalid RsaPrivateKey.");
	}

	public void Accept(Asn1Visitor visitor)
	{
		if (otherPrimeInfos == null)
			visitor.WriteSequence(version, modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient);
		else
			visitor.WriteSequence(version, modulus, publicExponent, privateExponent, prime1, prime2, exponent1, exponent2, coefficient, otherPrimeInfos);
	}
}
