using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH private key: a server's host key or a user's key. Loads OpenSSH ("openssh-key-v1"),
	/// PKCS#8 (plain or encrypted), PKCS#1 RSA, SEC1 EC and OpenSSL DSA keys, PEM or DER; saves
	/// OpenSSH, PKCS#8 PEM and PKCS#8 DER.
	/// </summary>
	public class SshPrivateKey
	{
		private readonly CryptoProvider _key;
		private readonly Certificate _certificate;
		private string _comment;

		public SshPrivateKey(string fileName) : this(fileName, null)
		{
		}

		public SshPrivateKey(string fileName, string password)
		{
			if (fileName == null) throw new ArgumentNullException(nameof(fileName));
			_key = Load(File.ReadAllBytes(fileName), password, out _comment);
		}

		public SshPrivateKey(byte[] data, string password)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			_key = Load(data, password, out _comment);
		}

		public SshPrivateKey(PrivateKeyInfo privateKeyInfo)
		{
			if (privateKeyInfo == null) throw new ArgumentNullException(nameof(privateKeyInfo));
			_key = new CryptoProvider();
			_key.ImportPrivateKey(privateKeyInfo);
		}

		private SshPrivateKey(CryptoProvider key)
		{
			_key = key;
		}

		/// <summary>
		/// Generates a key; RSA and DSS take the size in bits, the other algorithms have a fixed size.
		/// </summary>
		public static SshPrivateKey Generate(SshHostKeyAlgorithm algorithm, int keySize)
		{
			var key = new CryptoProvider();
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					key.GenerateKey(AsymmetricKeyAlgorithmId.RSA, keySize);
					break;
				case SshHostKeyAlgorithm.DSS:
					key.GenerateKey(AsymmetricKeyAlgorithmId.DSA, keySize);
					break;
				case SshHostKeyAlgorithm.ECDsaNistP256:
					key.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, CryptoProvider.OidP256);
					break;
				case SshHostKeyAlgorithm.ECDsaNistP384:
					key.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, CryptoProvider.OidP384);
					break;
				case SshHostKeyAlgorithm.ECDsaNistP521:
					key.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, CryptoProvider.OidP521);
					break;
				case SshHostKeyAlgorithm.ED25519:
					key.GenerateKey(AsymmetricKeyAlgorithmId.EdDsa, Ed25519.Oid);
					break;
				default:
					throw new NotSupportedException("Key algorithm " + algorithm + " cannot be generated.");
			}
			return new SshPrivateKey(key);
		}

		public static SshPrivateKey Generate(SshHostKeyAlgorithm algorithm) => Generate(algorithm, 0);

		public SshHostKeyAlgorithm KeyAlgorithm => SshKeyEncoding.GetKeyAlgorithm(_key);

		public AsymmetricKeyAlgorithmId KeyAlgorithmId => _key.Algorithm;

		public int KeySize => _key.KeySize;

		/// <summary>An X.509 certificate the key goes with, or null for a plain key.</summary>
		public Certificate Certificate => _certificate;

		public string Comment
		{
			get => _comment;
			set => _comment = value;
		}

		public SshFingerprint Fingerprint => new SshFingerprint(GetPublicKey());

		/// <summary>The SSH public key blob.</summary>
		public byte[] GetPublicKey() => SshKeyEncoding.EncodePublicKey(_key);

		public SshPublicKey GetSshPublicKey() => new SshPublicKey(_key, _comment);

		public PrivateKeyInfo GetPrivateKeyInfo() => _key.GetPrivateKeyInfo();

		public PublicKeyInfo GetPublicKeyInfo() => _key.GetPublicKeyInfo();

		/// <summary>
		/// Signs the data with the SSH signature algorithm given by name ("ssh-rsa", "rsa-sha2-256",
		/// "ecdsa-sha2-nistp256", "ssh-ed25519" ...). Gives the SSH signature blob (algorithm name
		/// and signature), or only the signature when raw is set.
		/// </summary>
		public byte[] CreateSignature(byte[] data, string algorithmName, bool raw)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			if (algorithmName == null || SshKeyEncoding.ParseAlgorithm(algorithmName) != KeyAlgorithm)
				throw new CryptographicException("Signature algorithm '" + algorithmName + "' does not suit the " + KeyAlgorithm + " key.");
			byte[] signature = SshKeyEncoding.Sign(_key, data, algorithmName);
			return raw ? signature : SshKeyEncoding.EncodeSignature(algorithmName, signature);
		}

		public void Save(string fileName, string password, KeyFormat format)
		{
			if (fileName == null) throw new ArgumentNullException(nameof(fileName));
			// a private key file is readable by its owner only (OpenSSH refuses other modes)
			var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
			if (!OperatingSystem.IsWindows())
				options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
			using (var output = new FileStream(fileName, options))
				Save(output, password, format);
		}

		public void Save(Stream output, string password, KeyFormat format)
		{
			if (output == null) throw new ArgumentNullException(nameof(output));
			byte[] data;
			switch (format)
			{
				case KeyFormat.OpenSsh:
					if (!string.IsNullOrEmpty(password))
						throw new NotSupportedException("Password-protected keys cannot be saved in OpenSSH format here; use PKCS#8 (Pem).");
					data = Encoding.ASCII.GetBytes(SshKeyEncoding.EncodeOpenSshPrivateKey(_key, _comment));
					break;
				case KeyFormat.Pem:
					data = Encoding.ASCII.GetBytes(string.IsNullOrEmpty(password)
						? PemData.Encode("PRIVATE KEY", GetPkcs8(null))
						: PemData.Encode("ENCRYPTED PRIVATE KEY", GetPkcs8(password)));
					break;
				case KeyFormat.Der:
					data = GetPkcs8(password);
					break;
				default:
					throw new NotSupportedException("Key format " + format + " is not supported.");
			}
			output.Write(data, 0, data.Length);
		}

		private byte[] GetPkcs8(string password)
		{
			byte[] pkcs8 = _key.GetPrivateKeyInfo().ToBytes();
			if (string.IsNullOrEmpty(password))
				return pkcs8;
			if (_key.Algorithm == AsymmetricKeyAlgorithmId.EdDsa)
				throw new NotSupportedException("Password-protected Ed25519 keys cannot be saved here.");
			var pbe = new System.Security.Cryptography.PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000);
			switch (_key.Algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA: return _key.Rsa.ExportEncryptedPkcs8PrivateKey(password, pbe);
				case AsymmetricKeyAlgorithmId.DSA: return _key.Dsa.ExportEncryptedPkcs8PrivateKey(password, pbe);
				default: return _key.ECDsa.ExportEncryptedPkcs8PrivateKey(password, pbe);
			}
		}

		private static CryptoProvider Load(byte[] data, string password, out string comment)
		{
			comment = null;
			if (SshKeyEncoding.IsOpenSshPrivateKey(data))
				return SshKeyEncoding.DecodeOpenSshPrivateKey(data, password, out comment);

			var info = new PrivateKeyInfo();
			info.Load(data, password);
			var key = new CryptoProvider();
			key.ImportPrivateKey(info);
			// only keys that SSH can use are accepted
			SshKeyEncoding.GetKeyAlgorithm(key);
			return key;
		}
	}
}
