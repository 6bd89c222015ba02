using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// The CNG layer: its key blobs against the layouts of the Windows SDK (bcrypt.h).
	/// </summary>
	public class CngKeyBlobTests
	{
		[Fact]
		public void RsaPublicKeyBlobHasTheBcryptRsaKeyBlobLayoutAndReadsBack()
		{
			RSAParameters parameters;
			using (var rsa = RSA.Create(1024))
				parameters = rsa.ExportParameters(false);
			var key = new PublicKeyInfo(parameters);

			byte[] blob = new RsaKeyBlobConverter().EncodePublicKey(key);

			// BCRYPT_RSAKEY_BLOB: Magic "RSA1", BitLength, cbPublicExp, cbModulus, cbPrime1,
			// cbPrime2 (little-endian ULONGs), then the exponent and the modulus, big-endian.
			Assert.Equal(new byte[] { 0x52, 0x53, 0x41, 0x31 }, blob[0..4]);
			Assert.Equal(1024, BitConverter.ToInt32(blob, 4));
			Assert.Equal(parameters.Exponent.Length, BitConverter.ToInt32(blob, 8));
			Assert.Equal(128, BitConverter.ToInt32(blob, 12));
			Assert.Equal(0, BitConverter.ToInt32(blob, 16));
			Assert.Equal(parameters.Modulus, blob[(24 + parameters.Exponent.Length)..]);

			Assert.Equal(key, new RsaKeyBlobConverter().DecodePublicKey(blob));
		}

		[Fact]
		public void EcdsaPublicKeyBlobHasTheBcryptEccKeyBlobLayoutAndReadsBack()
		{
			byte[] spki;
			ECParameters parameters;
			using (var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256))
			{
				spki = ec.ExportSubjectPublicKeyInfo();
				parameters = ec.ExportParameters(false);
			}
			var descriptor = new CngKeyDescriptor("ecdsa-sha2-nistp256", CurveKind.NistA, CngAlgorithm.EcdsaP256, AsymmetricKeyAlgorithmId.ECDsa);
			var converter = new AsymmetricKeyConverter(descriptor, AsymmetricKeySize.KeySize256Value);

			byte[] blob = converter.EncodePublicKey(new PublicKeyInfo(spki));

			// BCRYPT_ECCKEY_BLOB: Magic "ECS1" (BCRYPT_ECDSA_PUBLIC_P256_MAGIC), cbKey 32, then X
			// and Y.
			Assert.Equal(new byte[] { 0x45, 0x43, 0x53, 0x31 }, blob[0..4]);
			Assert.Equal(32, BitConverter.ToInt32(blob, 4));
			Assert.Equal(parameters.Q.X, blob[8..40]);
			Assert.Equal(parameters.Q.Y, blob[40..72]);

			Assert.Equal(spki, converter.DecodePublicKey(blob).ToBytes());
		}

		[Fact]
		public void DsaPrivateKeyBlobCarriesThePublicValue()
		{
			DSAParameters parameters;
			using (var dsa = DSA.Create(1024))
				parameters = dsa.ExportParameters(true);

			byte[] blob = new DsaKeyBlobConverter().EncodePrivateKey(new PrivateKeyInfo(parameters));

			// BCRYPT_DSA_PRIVATE_BLOB: a 52-byte header, then Modulus, Generator, Public (cbKey
			// bytes each) and the 20-byte PrivateExponent.
			Assert.Equal(parameters.Y, blob[(52 + 256)..(52 + 384)]);
			Assert.Equal(parameters.X, blob[(52 + 384)..]);
		}
	}
}
