using System;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// The algorithms a session negotiated.
	/// </summary>
	public class SshCipher
	{
		/// <summary>
		/// Cipher of a session that has not negotiated yet.
		/// </summary>
		public static readonly SshCipher None = new SshCipher();

		/// <summary>
		/// CS means client to server and SC means server to client. Note that the constructor takes
		/// the SC arguments first.
		/// </summary>
		private readonly string _encryptionCS;
		private readonly string _encryptionSC;
		private readonly string _macCS;
		private readonly string _macSC;
		private readonly SshKeyExchangeAlgorithm _keyExchange;
		private readonly string _keyExchangeName;
		private readonly SshHostKeyAlgorithm _hostKey;
		private readonly string _hostKeyName;
		private readonly bool _compressionSC;
		private readonly bool _compressionCS;

		/// <summary>
		/// This constructor is used only for None. Every name stays null, so ToString prints
		/// "none".
		/// </summary>
		private SshCipher()
		{
		}

		/// <summary>
		/// A null cipher leaves its encryption name null.
		/// </summary>
		internal SshCipher(MacAlgorithm macSC, MacAlgorithm macCS, CipherTransform cipherSC, CipherTransform cipherCS, SshKeyExchangeAlgorithm keyExchange, string keyExchangeName, SshHostKeyAlgorithm hostKey, string hostKeyName, bool compressionSC, bool compressionCS)
		{
			_encryptionSC = cipherSC != null ? cipherSC.Name : null;
			_encryptionCS = cipherCS != null ? cipherCS.Name : null;
			// Authenticated ciphers carry their own integrity and have no MAC.
			_macSC = macSC != null ? macSC.Name : _encryptionSC;
			_macCS = macCS != null ? macCS.Name : _encryptionCS;
			_keyExchange = keyExchange;
			_keyExchangeName = keyExchangeName;
			_hostKey = hostKey;
			_hostKeyName = hostKeyName;
			_compressionSC = compressionSC;
			_compressionCS = compressionCS;
		}

		public string EncryptionAlgorithmClientToServer => _encryptionCS;
		public string EncryptionAlgorithmServerToClient => _encryptionSC;
		public string MacAlgorithmClientToServer => _macCS;
		public string MacAlgorithmServerToClient => _macSC;
		public SshKeyExchangeAlgorithm KeyExchangeAlgorithm => _keyExchange;
		public string KeyExchangeAlgorithmName => _keyExchangeName;
		public SshHostKeyAlgorithm PublicKeyAlgorithm => _hostKey;
		public string PublicKeyAlgorithmName => _hostKeyName;
		public bool CompressionClientToServer => _compressionCS;
		public bool CompressionServerToClient => _compressionSC;

		/// <summary>
		/// Maps a key exchange name to its algorithm, exchange hash, group size (0 for group
		/// exchange, -1 for elliptic curves), key size and curve OID.
		/// </summary>
		internal static SshKeyExchangeAlgorithm GetKeyExchangeAlgorithm(string name, out HashingAlgorithmId hashAlgorithm, out int groupBits, out int keySize, out string curveName)
		{
			// The defaults cover SHA-256 with no fixed group and no curve. Each case overrides
			// only what differs.
			hashAlgorithm = HashingAlgorithmId.SHA256;
			groupBits = 0;
			keySize = 0;
			curveName = null;
			switch (name)
			{
				// groupBits is the size of the fixed prime of the named group. For example, group1
				// is 1024 bits, group14 is 2048 and group18 is 8192.
				case "diffie-hellman-group1-sha1": hashAlgorithm = HashingAlgorithmId.SHA1; groupBits = 1024; return SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1;
				case "diffie-hellman-group14-sha1": hashAlgorithm = HashingAlgorithmId.SHA1; groupBits = 2048; return SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1;
				case "diffie-hellman-group14-sha256": groupBits = 2048; return SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA256;
				case "diffie-hellman-group15-sha512": hashAlgorithm = HashingAlgorithmId.SHA512; groupBits = 3072; return SshKeyExchangeAlgorithm.DiffieHellmanGroup15SHA512;
				case "diffie-hellman-group16-sha512": hashAlgorithm = HashingAlgorithmId.SHA512; groupBits = 4096; return SshKeyExchangeAlgorithm.DiffieHellmanGroup16SHA512;
				case "diffie-hellman-group17-sha512": hashAlgorithm = HashingAlgorithmId.SHA512; groupBits = 6144; return SshKeyExchangeAlgorithm.DiffieHellmanGroup17SHA512;
				case "diffie-hellman-group18-sha512": hashAlgorithm = HashingAlgorithmId.SHA512; groupBits = 8192; return SshKeyExchangeAlgorithm.DiffieHellmanGroup18SHA512;
				// Group exchange leaves groupBits at 0 because the server supplies the prime
				// during the exchange.
				case "diffie-hellman-group-exchange-sha1": hashAlgorithm = HashingAlgorithmId.SHA1; return SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1;
				case "diffie-hellman-group-exchange-sha256": return SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256;
				// A groupBits of -1 marks an elliptic curve. curveName holds the curve OID, not
				// the SSH curve name.
				case "ecdh-sha2-nistp256": groupBits = -1; keySize = 256; curveName = "1.2.840.10045.3.1.7"; return SshKeyExchangeAlgorithm.EllipticCurveDiffieHellmanNistP256;
				case "ecdh-sha2-nistp384": hashAlgorithm = HashingAlgorithmId.SHA384; groupBits = -1; keySize = 384; curveName = "1.3.132.0.34"; return SshKeyExchangeAlgorithm.EllipticCurveDiffieHellmanNistP384;
				// The key size is 521 bits, not 512, so each field of this curve takes 66 bytes.
				case "ecdh-sha2-nistp521": hashAlgorithm = HashingAlgorithmId.SHA512; groupBits = -1; keySize = 521; curveName = "1.3.132.0.35"; return SshKeyExchangeAlgorithm.EllipticCurveDiffieHellmanNistP521;
				// Both names select the same exchange.
				case "curve25519-sha256":
				case "curve25519-sha256@libssh.org": groupBits = -1; keySize = 256; curveName = "1.3.101.110"; return SshKeyExchangeAlgorithm.Curve25519;
				// An unknown name returns None, with the default out values still set. Callers
				// must test for None before using them.
				default: return SshKeyExchangeAlgorithm.None;
			}
		}

		/// <summary>
		/// Maps a host key algorithm name to its algorithm.
		/// </summary>
		internal static SshHostKeyAlgorithm GetHostKeyAlgorithm(string name)
		{
			// Several names share one key algorithm. The RSA names differ only in the signature
			// hash.
			switch (name)
			{
				case "ssh-rsa":
				case "rsa-sha2-256":
				case "rsa-sha2-512":
				case "ssh-rsa-sha256@ssh.com":
					return SshHostKeyAlgorithm.RSA;
				case "ssh-dss":
					return SshHostKeyAlgorithm.DSS;
				// Certificate names combine the key algorithm with the Certificate flag, so
				// callers can test either bit.
				case "x509v3-sign-rsa":
				case "x509v3-sign-rsa-sha256@ssh.com":
				case "x509v3-ssh-rsa":
				case "x509v3-rsa2048-sha256":
				case "x509v3-rsa2048-sha512":
					return SshHostKeyAlgorithm.RSA | SshHostKeyAlgorithm.Certificate;
				case "x509v3-ecdsa-sha2-nistp256":
					return SshHostKeyAlgorithm.ECDsaNistP256 | SshHostKeyAlgorithm.Certificate;
				case "x509v3-ecdsa-sha2-nistp384":
					return SshHostKeyAlgorithm.ECDsaNistP384 | SshHostKeyAlgorithm.Certificate;
				case "x509v3-ecdsa-sha2-nistp521":
					return SshHostKeyAlgorithm.ECDsaNistP521 | SshHostKeyAlgorithm.Certificate;
				case "x509v3-sign-dss":
					return SshHostKeyAlgorithm.DSS | SshHostKeyAlgorithm.Certificate;
				case "ssh-ed25519":
					return SshHostKeyAlgorithm.ED25519;
				case "ecdsa-sha2-nistp256":
					return SshHostKeyAlgorithm.ECDsaNistP256;
				case "ecdsa-sha2-nistp384":
					return SshHostKeyAlgorithm.ECDsaNistP384;
				case "ecdsa-sha2-nistp521":
					return SshHostKeyAlgorithm.ECDsaNistP521;
				default:
					return SshHostKeyAlgorithm.None;
			}
		}

		public override string ToString()
		{
			// A null key exchange name, as in None, prints "none" and nothing else.
			if (_keyExchangeName == null)
				return "none";
			// Each pair lists client to server first, for example "cipher=aes256-ctr/aes128-ctr".
			return StringFormatter.Format("kex={0}, hostkey={1}, cipher={2}/{3}, mac={4}/{5}, compression={6}/{7}", new object[] { _keyExchangeName, _hostKeyName, _encryptionCS, _encryptionSC, _macCS, _macSC, _compressionCS, _compressionSC });
		}
	}
}
