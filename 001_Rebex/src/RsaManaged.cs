using System.Numerics;
using System.Security.Cryptography;

/// <summary>
/// RSA key parameters completed in managed code: a private key given by its primes without the
/// private exponent gets D = E^-1 mod lcm(P-1, Q-1).
/// </summary>
internal class RsaManaged
{
	private RSAParameters parameters;

	public void ImportParameters(RSAParameters parameters)
	{
		if (parameters.Modulus == null || parameters.Exponent == null)
			throw new CryptographicException("Invalid RSA parameters.");

		// D is computed only when missing and both primes are given. DP, DQ and InverseQ are left
		// as supplied.
		if (parameters.D == null && parameters.P != null && parameters.Q != null)
		{
			BigInteger p = ToInteger(parameters.P) - 1;
			BigInteger q = ToInteger(parameters.Q) - 1;
			// lcm = (P-1)/gcd*(Q-1). Example: P=61, Q=53 gives 60/4*52 = 780, and E=17 gives
			// D=413, since 17*413 = 9*780 + 1.
			BigInteger lambda = p / BigInteger.GreatestCommonDivisor(p, q) * q;
			BigInteger d = ModInverse(ToInteger(parameters.Exponent), lambda);
			// Left-padded with zeros to the modulus length.
			parameters.D = PadTo(d.ToByteArray(isUnsigned: true, isBigEndian: true), parameters.Modulus.Length);
		}

		this.parameters = parameters;
	}

	public RSAParameters ExportParameters(bool includePrivateParameters)
	{
		if (includePrivateParameters)
			return parameters;

		// The public export carries only the modulus and exponent.
		return new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
	}

	private static BigInteger ToInteger(byte[] value) => new BigInteger(value, isUnsigned: true, isBigEndian: true);

	private static BigInteger ModInverse(BigInteger value, BigInteger modulus)
	{
		BigInteger r0 = modulus, r1 = value % modulus, t0 = 0, t1 = 1;
		while (r1 != 0)
		{
			BigInteger quotient = r0 / r1;
			(r0, r1) = (r1, r0 - quotient * r1);
			(t0, t1) = (t1, t0 - quotient * t1);
		}
		// A remainder other than 1 means E shares a factor with the modulus, so there is no
		// inverse.
		if (r0 != 1)
			throw new CryptographicException("Invalid RSA parameters.");
		// The Bezout coefficient can be negative, and adding the modulus moves it into
		// 0..modulus-1.
		return t0 < 0 ? t0 + modulus : t0;
	}

	private static byte[] PadTo(byte[] value, int length)
	{
		// A value already at least as long is returned unchanged.
		if (value.Length >= length)
			return value;
		byte[] result = new byte[length];
		value.CopyTo(result, length - value.Length);
		return result;
	}
}
