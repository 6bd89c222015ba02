using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Elliptic curves beyond the NIST ones (brainpool, secp256k1), registered as a plugin through
	/// CryptoProvider.RegisterAlgorithm; here the platform's implementation of the named curve is
	/// used when it has one.
	/// </summary>
	public class EllipticCurveAlgorithm
	{
		private readonly ECCurve _curve;

		private EllipticCurveAlgorithm(ECCurve curve)
		{
			_curve = curve;
		}

		public ECCurve Curve => _curve;

		public static object Create(string algorithmName)
		{
			if (string.IsNullOrEmpty(algorithmName) || !char.IsDigit(algorithmName[0]))
				return null;
			try
			{
				var curve = ECCurve.CreateFromValue(algorithmName);
				using (var ec = ECDsa.Create(curve))
					return new EllipticCurveAlgorithm(curve);
			}
			catch (CryptographicException)
			{
				return null;
			}
			catch (PlatformNotSupportedException)
			{
				return null;
			}
		}
	}
}
