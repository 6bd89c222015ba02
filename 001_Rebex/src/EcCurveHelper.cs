using System;
using System.Collections.Generic;
using System.Security.Cryptography;

/// <summary>
/// Elliptic curve keys between the platform's ECParameters and KeyMaterial, which holds a key
/// under the curve's SSH name ("nistp256", "brainpoolp256r1", ...) with the public point
/// (0x04, X, Y) and the private scalar.
/// </summary>
internal static class EcCurveHelper
{
	private static readonly Dictionary<string, string> CurveOids = new Dictionary<string, string>
	{
		{ "nistp256", "1.2.840.10045.3.1.7" },
		{ "nistp384", "1.3.132.0.34" },
		{ "nistp521", "1.3.132.0.35" },
		{ "brainpoolp256r1", "1.3.36.3.3.2.8.1.1.7" },
		{ "brainpoolp384r1", "1.3.36.3.3.2.8.1.1.11" },
		{ "brainpoolp512r1", "1.3.36.3.3.2.8.1.1.13" },
		{ "secp256k1", "1.3.132.0.10" },
	};

	/// <summary>
	/// The OID of a curve given by its SSH name, or null for an unknown one.
	/// </summary>
	public static string GetCurveOid(string curveName)
	{
		string oid;
		return curveName != null && CurveOids.TryGetValue(curveName, out oid) ? oid : null;
	}

	/// <summary>
	/// The SSH name of a curve given by its OID.
	/// </summary>
	public static string GetCurveName(string oid)
	{
		foreach (var pair in CurveOids)
		{
			if (pair.Value == oid)
				return pair.Key;
		}
		throw new CryptographicException("Unsupported elliptic curve.");
	}

	public static ECCurve GetCurve(string oid)
	{
		return ECCurve.CreateFromValue(oid);
	}

	public static ECParameters ToParameters(KeyMaterial key)
	{
		string oid = GetCurveOid(key.AlgorithmName);
		if (oid == null)
			throw new CryptographicException("Unsupported elliptic curve.");

		byte[] point = key.PublicBlob;
		int size = GetKeySize(point);
		var parameters = new ECParameters
		{
			Curve = GetCurve(oid),
			Q = new ECPoint
			{
				X = ArrayCopier.Get(point, 1, size),
				Y = ArrayCopier.Get(point, 1 + size, size),
			},
			D = key.PrivateBlob,
		};
		return parameters;
	}

	/// <summary>
	/// The key of the parameters: the curve's name, the public point and, when present, the private
	/// scalar.
	/// </summary>
	public static KeyMaterial GetPublicKeyBlob(ECParameters parameters)
	{
		if (!parameters.Curve.IsNamed)
			throw new CryptographicException("Unsupported elliptic curve.");

		string oid = parameters.Curve.Oid.Value ?? new Oid(parameters.Curve.Oid.FriendlyName).Value;
		byte[] point = new byte[1 + parameters.Q.X.Length + parameters.Q.Y.Length];
		point[0] = 4;
		parameters.Q.X.CopyTo(point, 1);
		parameters.Q.Y.CopyTo(point, 1 + parameters.Q.X.Length);

		return new KeyMaterial
		{
			AlgorithmName = GetCurveName(oid),
			PublicBlob = point,
			PrivateBlob = parameters.D,
		};
	}

	/// <summary>
	/// A public key given as an uncompressed point; its curve is set by the caller.
	/// </summary>
	public static KeyMaterial DecodePublicKey(byte[] point)
	{
		if (point == null || point.Length < 3 || point[0] != 4 || point.Length % 2 != 1)
			throw new CryptographicException("Invalid EC public key.");

		return new KeyMaterial { PublicBlob = point };
	}

	/// <summary>
	/// The coordinate length of an uncompressed point (0x04, X, Y).
	/// </summary>
	public static int GetKeySize(byte[] point)
	{
		return (point.Length - 1) / 2;
	}

	/// <summary>
	/// A brainpoolP256r1 public key (the curve's base point, RFC 5639), to try whether the platform
	/// takes keys on that curve.
	/// </summary>
	public static ECParameters GetTestParameters()
	{
		return new ECParameters
		{
			Curve = ECCurve.NamedCurves.brainpoolP256r1,
			Q = new ECPoint
			{
				X = Convert.FromHexString("8BD2AEB9CB7E57CB2C4B482FFC81B7AFB9DE27E1E3BD23C23A4453BD9ACE3262"),
				Y = Convert.FromHexString("547EF835C3DAC4FD97F8461A14611DC9C27745132DED8E545C1D54C72F046997"),
			},
		};
	}
}
