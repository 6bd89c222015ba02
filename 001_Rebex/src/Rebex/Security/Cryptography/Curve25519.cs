using System;
using System.Security.Cryptography;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Curve25519 key agreement (X25519, RFC 7748), registered as a plugin through
	/// CryptoProvider.RegisterAlgorithm.
	/// </summary>
	public class Curve25519
	{
		internal const string Oid = "1.3.101.110";

		private byte[] _privateKey;
		private byte[] _publicKey;

		/// <summary>
		/// Plugin factory: gives an instance for the X25519 OID or name, null for anything else.
		/// </summary>
		public static object Create(string algorithmName)
		{
			switch (algorithmName)
			{
				case Oid:
				case "curve25519":
				case "curve25519-sha256":
				case "curve25519-sha256@libssh.org":
					return new Curve25519();
				default:
					return null;
			}
		}

		public int KeySize => 256;

		public void GenerateKey()
		{
			_privateKey = new byte[Rfc7748.X25519.ScalarSize];
			RandomNumberGenerator.Fill(_privateKey);
			_publicKey = new byte[Rfc7748.X25519.PointSize];
			Rfc7748.X25519.ScalarMultBase(_privateKey, 0, _publicKey, 0);
		}

		public byte[] GetPublicKey() => (byte[])_publicKey.Clone();

		/// <summary>
		/// Computes the shared secret with the other party's 32-byte public key; an all-zero result
		/// (a low-order point) is refused.
		/// </summary>
		public byte[] ComputeSecret(byte[] otherPublicKey)
		{
			if (otherPublicKey == null || otherPublicKey.Length != Rfc7748.X25519.PointSize)
				throw new CryptographicException("Invalid Curve25519 public key.");
			var secret = new byte[Rfc7748.X25519.PointSize];
			if (!Rfc7748.X25519.CalculateAgreement(_privateKey, 0, otherPublicKey, 0, secret, 0))
				throw new CryptographicException("Invalid Curve25519 public key.");
			return secret;
		}
	}
}
