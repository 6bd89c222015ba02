using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// The forms in which the CNG key classes make and read public keys.
	/// </summary>
	public partial class PublicKeyInfo
	{
		/// <summary>
		/// An elliptic curve public key (KeyMaterial with the curve's name and the public point).
		/// </summary>
		internal PublicKeyInfo(KeyMaterial key)
		{
			var parameters = EcCurveHelper.ToParameters(key);
			parameters.D = null;
			using (var ec = ECDsa.Create(parameters))
				Decode(ec.ExportSubjectPublicKeyInfo());
		}

		internal PublicKeyInfo(AlgorithmIdentifier algorithm, byte[] publicKey)
			: this(algorithm.Oid.Value, algorithm.Parameters, publicKey)
		{
		}

		/// <summary>
		/// The DSA parameters of a DSA key.
		/// </summary>
		internal DSAParameters GetDsaParameters()
		{
			using (var dsa = DSA.Create())
			{
				dsa.ImportSubjectPublicKeyInfo(_encoded, out _);
				return dsa.ExportParameters(false);
			}
		}

		/// <summary>
		/// An elliptic curve key as KeyMaterial.
		/// </summary>
		internal KeyMaterial GetKeyMaterial()
		{
			using (var ec = ECDsa.Create())
			{
				ec.ImportSubjectPublicKeyInfo(_encoded, out _);
				return EcCurveHelper.GetPublicKeyBlob(ec.ExportParameters(false));
			}
		}
	}
}
