/*
 * Keeps an SSH public key in storable form: its SHA-256 fingerprint, size, algorithm name, base64
 * key bytes and comment. Raw bytes are loaded by trying three formats in turn: an SSH public key,
 * then a PKCS#8 PublicKeyInfo, then authorized_keys text. Only the last can yield several keys.
 * Load and LoadFromFile throw when nothing was loaded. PublicKey rebuilds the key from the base64
 * text on every read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Security;
using System.Text.RegularExpressions;
using LiteDB;
using Rebex;
using Rebex.Net;
using Rebex.TerminalEmulation;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.Reader;
using Rebex.Security.Cryptography.Pkcs;
using System.Text.Json.Serialization;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class PublicKeySection
	{
		private string _algorithm;
		private string _comment;
		private byte[] _fingerprint;
		private string _serializedKey;
		private int _size;

		public PublicKeySection()
		{ }

		public PublicKeySection(SshPublicKey pubKey)
		{
			// The fingerprint is always taken with SHA-256, whatever the key algorithm.
			Fingerprint = pubKey.Fingerprint.ToHashBytes(SignatureHashAlgorithm.SHA256);
			Size = pubKey.KeySize;
			SshHostKeyAlgorithm key_alg = pubKey.KeyAlgorithm;
			Algorithm = key_alg.ToString();
			Key = Convert.ToBase64String(pubKey.ToBytes());
			Comment = pubKey.Comment;
		}

		public static PublicKeySection[] Load(byte[] key)
		{
			PublicKeySection[] loaded = TryLoad(key);
			if (loaded.Length == 0)
				throw new CryptographicException(
					"Unable to load SSH public key. Supported formats are SSH2, PKCS#8 and authorized_keys");
			return loaded;
		}

		public static PublicKeySection[] LoadFromFile(string filePath)
		{
			PublicKeySection[] loaded = TryLoad(File.ReadAllBytes(filePath));
			if (loaded.Length == 0)
				throw new CryptographicException("Unable to load SSH public key from '" + filePath +
				                                 "'. Supported formats are SSH2, PKCS#8 and authorized_keys");
			return loaded;
		}

		/// <summary>
		/// The first two attempts swallow only CryptographicException; any other exception
		/// propagates, and the authorized_keys step may return an empty array.
		/// </summary>
		private static PublicKeySection[] TryLoad(byte[] key)
		{
			//Try load key as SshPublicKey
			try
			{
				return new[] {new PublicKeySection(new SshPublicKey(key))};
			}
			catch (CryptographicException)
			{ }

			
			//Try load key as PublicKeyInfo (PKCS#8)
			try
			{
				var pkInfo = new PublicKeyInfo();
				using (MemoryStream pkiMs = new MemoryStream(key))
				{
					pkInfo.ReadFromStream(pkiMs);
				}
				return new[] {new PublicKeySection(new SshPublicKey(pkInfo))};
			}
			catch (CryptographicException)
			{ }


			//Try load key as authorized keys
			string keyStr = Encoding.ASCII.GetString(key);

			SshPublicKey[] pub_keys = FromAuthorizedKeys(keyStr);
			return pub_keys.Select(k => new PublicKeySection(k)).ToArray();
		}

		private static SshPublicKey[] FromAuthorizedKeys(string s)
		{
			// Matches one key per line thanks to Multiline: an optional options prefix not
			// starting with '#', a listed key type, the base64 blob (group 4) and an optional
			// comment, so commented-out lines are skipped.
			Regex re = new Regex(@"^\s*(([^#].*) +)?(ecdsa-sha2-nistp256|ecdsa-sha2-nistp384|ecdsa-sha2-nistp521|ssh-ed25519|ssh-dss|ssh-rsa) +([a-zA-Z0-9+\/=]+)( +(.*))?\r?$",
				RegexOptions.Multiline);
			return re.Matches(s)
				.Cast<Match>()
				.Select(m => m.Groups[4].Value)
				.Distinct()
				.Select(Convert.FromBase64String)
				.Select(data => new SshPublicKey(data)).ToArray();
		}

		public string Algorithm
		{
			get => _algorithm;
			set => _algorithm = value;
		}

		public string Comment
		{
			get => _comment;
			set => _comment = value;
		}

		[BsonIgnore]
		[JsonPropertyName("fingerprint")]
		public string FingerprintString
		{
			get {
					if (Fingerprint == null)
						return null;
					// Renders bytes as lowercase colon-separated hex, e.g. {0xAB, 0x01} becomes
					// "ab:01"; the setter reverses this, and null maps to null.
					return BitConverter.ToString(Fingerprint).Replace('-', ':').ToLowerInvariant();
				}
			set
			{
				Fingerprint = value?.Split(':').Select(s => byte.Parse(s, NumberStyles.HexNumber)).ToArray();
			}
		}

		[BsonField]
		[JsonIgnore]
		public byte[] Fingerprint
		{
			get => _fingerprint;
			set => _fingerprint = value;
		}

		[JsonPropertyName("serializedKey")]
		public string Key
		{
			get => _serializedKey;
			set => _serializedKey = value;
		}

		public int Size
		{
			get => _size;
			set => _size = value;
		}

		[BsonIgnore]
		[JsonIgnore]
		public SshPublicKey PublicKey
		{
			get
			{
				if (Key == null)
					return null;
				return new SshPublicKey(Convert.FromBase64String(Key));
			}
		}
	}
}
