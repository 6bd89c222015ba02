using System;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

internal static partial class AlgorithmIdentifierFactory
{
	/// <summary>
	/// The curve OID of an elliptic curve algorithm name ("ecdsa-sha2-nistp256",
	/// "ecdh-sha2-brainpoolp256r1", ...), or null for another name.
	/// </summary>
	internal static string GetCurveOid(string name)
	{
		if (name == null)
			return null;

		int dash = name.IndexOf("-sha2-", StringComparison.Ordinal);
		return dash < 0 ? null : EcCurveHelper.GetCurveOid(name.Substring(dash + 6));
	}

	/// <summary>
	/// The key algorithm of an elliptic curve algorithm name: X25519 or Ed25519 for the
	/// curve25519 names, else id-ecPublicKey with the named curve.
	/// </summary>
	internal static AlgorithmIdentifier Create(string name)
	{
		if (name == "ecdh-sha2-curve25519")
			return new AlgorithmIdentifier("1.3.101.110", null);
		if (name == "ecdsa-sha2-curve25519")
			return new AlgorithmIdentifier("1.3.101.112", null);

		string curve = GetCurveOid(name);
		if (curve == null)
			throw new System.Security.Cryptography.CryptographicException("Unsupported key algorithm.");

		return new AlgorithmIdentifier("1.2.840.10045.2.1", new ObjectIdentifier(curve).EncodeValue(true));
	}
}
