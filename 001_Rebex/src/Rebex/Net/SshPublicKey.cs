using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Net
{
	/// <summary>
	/// An SSH public key: a host key or a user's key. Reads the SSH public key blob, the SSH2
	/// public key file (RFC 4716) and a one-line OpenSSH public key ("ssh-rsa AAAA... comment").
	/// </summary>
	public class SshPublicKey
	{
		private readonly CryptoProvider _key;
		private readonly byte[] _blob;
		private readonly Certificate _certificate;
		private string _comment;

		public SshPublicKey(byte[] data)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			_blob = ReadKeyData(data, out _comment);
			_key = SshKeyEncoding.DecodePublicKey(_blob);
		}

		public SshPublicKey(System.IO.Stream input) : this(ReadAll(input))
		{
		}

		public SshPublicKey(PublicKeyInfo publicKeyInfo)
		{
			if (publicKeyInfo == null) throw new ArgumentNullException(nameof(publicKeyInfo));
			_key = new CryptoProvider();
			_key.ImportPublicKey(publicKeyInfo);
			_blob = SshKeyEncoding.EncodePublicKey(_key);
		}

		public SshPublicKey(Certificate certificate)
		{
			_certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
			_key = new CryptoProvider();
			_key.ImportPublicKey(certificate.GetPublicKeyInfo());
			_blob = certificate.GetRawCertData();
		}

		internal SshPublicKey(CryptoProvider key, string comment)
		{
			_key = key;
			_blob = SshKeyEncoding.EncodePublicKey(key);
			_comment = comment;
		}

		public SshHostKeyAlgorithm KeyAlgorithm => _certificate != null ? SshHostKeyAlgorithm.Certificate : SshKeyEncoding.GetKeyAlgorithm(_key);

		public AsymmetricKeyAlgorithmId KeyAlgorithmId => _key.Algorithm;

		public int KeySize => _key.KeySize;

		public string Comment
		{
			get => _comment;
			set => _comment = value;
		}

		public Certificate Certificate => _certificate;

		public SshFingerprint Fingerprint => new SshFingerprint(_blob);

		/// <summary>The SSH public key blob (for a certificate, the certificate's data).</summary>
		public byte[] GetPublicKey() => (byte[])_blob.Clone();

		public byte[] ToBytes() => GetPublicKey();

		public PublicKeyInfo GetPublicKeyInfo() => _key.GetPublicKeyInfo();

		/// <summary>
		/// Maps an SSH key or signature algorithm name to the key algorithm; None for an unknown name.
		/// </summary>
		public static SshHostKeyAlgorithm ParseAlgorithm(string algorithmName) => SshKeyEncoding.ParseAlgorithm(algorithmName);

		/// <summary>
		/// Checks an SSH signature blob (algorithm name and signature) over the data; the blob's
		/// algorithm must be the one given and must suit the key.
		/// </summary>
		public bool VerifySignature(byte[] data, byte[] signature, string algorithmName)
		{
			if (!SshKeyEncoding.TryDecodeSignature(signature, out string blobAlgorithm, out byte[] raw))
				return false;
			if (algorithmName != null && blobAlgorithm != algorithmName && ParseAlgorithm(algorithmName) != SshHostKeyAlgorithm.Certificate)
				return false;
			var algorithm = ParseAlgorithm(blobAlgorithm);
			if (algorithm != SshKeyEncoding.GetKeyAlgorithm(_key))
				return false;
			return SshKeyEncoding.Verify(_key, data, raw, blobAlgorithm);
		}

		public bool VerifySignature(byte[] data, byte[] signature) => VerifySignature(data, signature, null);

		/// <summary>Tells whether the other key is the same public key.</summary>
		public bool IsSame(SshPublicKey other) => other != null && _blob.SequenceEqual(other._blob);

		/// <summary>The one-line OpenSSH form: "type base64 [comment]".</summary>
		public override string ToString()
		{
			var text = Encoding.ASCII.GetString(_blob, 4, (int)(_blob[0] << 24 | _blob[1] << 16 | _blob[2] << 8 | _blob[3])) + " " + Convert.ToBase64String(_blob);
			return string.IsNullOrEmpty(_comment) ? text : text + " " + _comment;
		}

		/// <summary>The key as an X.509 SubjectPublicKeyInfo.</summary>
		public static implicit operator PublicKeyInfo(SshPublicKey key) => key?.GetPublicKeyInfo();

		private static byte[] ReadAll(System.IO.Stream input)
		{
			if (input == null) throw new ArgumentNullException(nameof(input));
			var ms = new System.IO.MemoryStream();
			input.CopyTo(ms);
			return ms.ToArray();
		}

		private static byte[] ReadKeyData(byte[] data, out string comment)
		{
			comment = null;
			// a binary blob starts with the length of the type name
			if (data.Length > 4 && data[0] == 0)
				return data;

			string text = Encoding.UTF8.GetString(data).Trim();
			const string begin = "---- BEGIN SSH2 PUBLIC KEY ----";
			const string end = "---- END SSH2 PUBLIC KEY ----";
			try
			{
				if (text.StartsWith(begin, StringComparison.Ordinal))
				{
					int endIndex = text.IndexOf(end, StringComparison.Ordinal);
					if (endIndex < 0)
						throw new CryptographicException("Unterminated SSH2 public key.");
					var lines = text.Substring(begin.Length, endIndex - begin.Length).Replace("\r", "").Split('\n');
					var body = new StringBuilder();
					for (int i = 0; i < lines.Length; i++)
					{
						string line = lines[i].Trim();
						if (line.Length == 0) continue;
						int colon = line.IndexOf(':');
						if (colon > 0 && colon < line.Length - 1 && line[colon + 1] == ' ')
						{
							// header, possibly continued with a trailing backslash
							string value = line.Substring(colon + 2);
							while (value.EndsWith("\\") && i + 1 < lines.Length)
								value = value.Substring(0, value.Length - 1) + lines[++i].Trim();
							if (line.Substring(0, colon).Equals("Comment", StringComparison.OrdinalIgnoreCase))
								comment = value.Trim('"');
							continue;
						}
						body.Append(line);
					}
					return Convert.FromBase64String(body.ToString());
				}

				// one OpenSSH public key line: type, base64 blob, optional comment
				var parts = text.Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
				if (text.IndexOf('\n') < 0 && parts.Length >= 2 && ParseAlgorithm(parts[0]) != SshHostKeyAlgorithm.None)
				{
					if (parts.Length == 3) comment = parts[2];
					return Convert.FromBase64String(parts[1]);
				}
			}
			catch (FormatException ex)
			{
				throw new CryptographicException("Invalid SSH public key data.", ex);
			}
			throw new CryptographicException("Unsupported SSH public key format.");
		}
	}
}
