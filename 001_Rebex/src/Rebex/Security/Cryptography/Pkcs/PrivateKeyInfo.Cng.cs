using System;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// The forms in which the CNG key classes make and read private keys.
	/// </summary>
	public partial class PrivateKeyInfo
	{
		public PrivateKeyInfo(RSAParameters parameters)
		{
			using (var rsa = RSA.Create())
			{
				rsa.ImportParameters(parameters);
				Decode(rsa.ExportPkcs8PrivateKey());
			}
		}

		public PrivateKeyInfo(DSAParameters parameters)
		{
			using (var dsa = DSA.Create())
			{
				dsa.ImportParameters(parameters);
				Decode(dsa.ExportPkcs8PrivateKey());
			}
		}

		/// <summary>
		/// An elliptic curve key (KeyMaterial with the curve's name, the public point and the
		/// private scalar).
		/// </summary>
		internal PrivateKeyInfo(KeyMaterial key, AsymmetricKeyAlgorithmId? algorithmId)
		{
			using (var ec = ECDsa.Create(EcCurveHelper.ToParameters(key)))
				Decode(ec.ExportPkcs8PrivateKey());
		}

		/// <summary>
		/// A key of the given algorithm with its private key octets and, when given, its public key
		/// (a version 2 PrivateKeyInfo, RFC 5958).
		/// </summary>
		internal PrivateKeyInfo(AlgorithmIdentifier algorithm, byte[] privateKey, byte[] publicKey, AsymmetricKeyAlgorithmId algorithmId)
		{
			var writer = new AsnWriter(AsnEncodingRules.DER);
			using (writer.PushSequence())
			{
				writer.WriteInteger(publicKey != null ? 1 : 0);
				using (writer.PushSequence())
				{
					writer.WriteObjectIdentifier(algorithm.Oid.Value);
					if (algorithm.Parameters != null)
						writer.WriteEncodedValue(algorithm.Parameters);
				}
				writer.WriteOctetString(privateKey);
				if (publicKey != null)
					writer.WriteBitString(publicKey, 0, new Asn1Tag(TagClass.ContextSpecific, 1));
			}
			Decode(writer.Encode());
		}

		/// <summary>
		/// The DSA parameters of a DSA key.
		/// </summary>
		internal DSAParameters GetDsaParameters()
		{
			using (var dsa = DSA.Create())
			{
				dsa.ImportPkcs8PrivateKey(_encoded, out _);
				return dsa.ExportParameters(true);
			}
		}

		/// <summary>
		/// The public key a version 2 PrivateKeyInfo carries ([1] publicKey), or null.
		/// </summary>
		public byte[] GetPublicKeyBytes()
		{
			var seq = new AsnReader(_encoded, AsnEncodingRules.BER).ReadSequence();
			seq.ReadInteger();
			seq.ReadSequence();
			seq.ReadOctetString();
			var publicKeyTag = new Asn1Tag(TagClass.ContextSpecific, 1);
			while (seq.HasData)
			{
				if (seq.PeekTag().HasSameClassAndValue(publicKeyTag))
					return seq.ReadBitString(out _, publicKeyTag);
				seq.ReadEncodedValue();
			}
			return null;
		}

		/// <summary>
		/// An elliptic curve key as KeyMaterial.
		/// </summary>
		internal KeyMaterial GetKeyMaterial()
		{
			using (var ec = ECDsa.Create())
			{
				ec.ImportPkcs8PrivateKey(_encoded, out _);
				return EcCurveHelper.GetPublicKeyBlob(ec.ExportParameters(true));
			}
		}
	}
}
