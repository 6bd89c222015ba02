using System;
using System.Security.Cryptography;
using Rfc8032 = Org.BouncyCastle.Math.EC.Rfc8032;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Ed25519 signature algorithm (RFC 8032), registered as a plugin through
	/// CryptoProvider.RegisterAlgorithm. The key is the 32-byte private seed and the 32-byte public key.
	/// </summary>
	public class Ed25519
	{
		internal const string Oid = "1.3.101.112";

		private byte[] _privateKey;
		private byte[] _publicKey;

		/// <summary>
		/// Plugin factory: gives an instance for the Ed25519 OID or name, null for anything else.
		/// </summary>
		public static object Create(string algorithmName)
		{
			// String switch matching is ordinal and case-sensitive, so "Ed25519" yields null.
			switch (algorithmName)
			{
				case Oid:
				case "ed25519":
				case "ssh-ed25519":
					return new Ed25519();
				default:
					return null;
			}
		}

		public int KeySize => 256;

		public bool HasPrivateKey => _privateKey != null;

		public void GenerateKey()
		{
			var seed = new byte[Rfc8032.Ed25519.SecretKeySize];
			RandomNumberGenerator.Fill(seed);
			ImportPrivateKey(seed);
		}

		public void ImportPrivateKey(byte[] privateKey)
		{
			// Longer input is accepted. Only its first SecretKeySize bytes become the seed.
			if (privateKey == null || privateKey.Length < Rfc8032.Ed25519.SecretKeySize)
				throw new CryptographicException("Invalid Ed25519 private key.");
			_privateKey = new byte[Rfc8032.Ed25519.SecretKeySize];
			Buffer.BlockCopy(privateKey, 0, _privateKey, 0, _privateKey.Length);
			_publicKey = new byte[Rfc8032.Ed25519.PublicKeySize];
			// The public key is always derived from the stored seed, so the two never disagree.
			Rfc8032.Ed25519.GeneratePublicKey(_privateKey, 0, _publicKey, 0);
		}

		public void ImportPublicKey(byte[] publicKey)
		{
			if (publicKey == null || publicKey.Length != Rfc8032.Ed25519.PublicKeySize)
				throw new CryptographicException("Invalid Ed25519 public key.");
			// Importing a public key drops any private key, and HasPrivateKey becomes false.
			_privateKey = null;
			_publicKey = (byte[])publicKey.Clone();
		}

		public byte[] GetPrivateKey() => (byte[])_privateKey?.Clone();

		/// <summary>
		/// Needs a key generated or imported first.
		/// </summary>
		public byte[] GetPublicKey() => (byte[])_publicKey.Clone();

		public byte[] SignMessage(byte[] message)
		{
			if (_privateKey == null)
				throw new CryptographicException("The private key is not available.");
			var signature = new byte[Rfc8032.Ed25519.SignatureSize];
			Rfc8032.Ed25519.Sign(_privateKey, 0, message, 0, message.Length, signature, 0);
			return signature;
		}

		public bool VerifyMessage(byte[] message, byte[] signature)
		{
			// A signature of the wrong length gives false rather than an exception.
			if (signature == null || signature.Length != Rfc8032.Ed25519.SignatureSize)
				return false;
			return Rfc8032.Ed25519.Verify(signature, 0, _publicKey, 0, message, 0, message.Length);
		}
	}
}
