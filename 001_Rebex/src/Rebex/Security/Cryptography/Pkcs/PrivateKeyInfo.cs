using System;
using System.Formats.Asn1;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// PKCS#8 PrivateKeyInfo: an algorithm identifier and the private key. Loads DER or PEM, plain or
	/// password-encrypted PKCS#8, the older PKCS#1 RSA, SEC1 EC and OpenSSL DSA forms, and OpenSSH keys.
	/// </summary>
	public partial class PrivateKeyInfo
	{
		private byte[] _encoded;
		private AlgorithmIdentifier _algorithm;
		private byte[] _privateKey;

		public PrivateKeyInfo()
		{
		}

		public PrivateKeyInfo(byte[] pkcs8)
		{
			Decode(pkcs8);
		}

		public AlgorithmIdentifier KeyAlgorithm => _algorithm;

		public void Load(Stream input, string password)
		{
			var ms = new MemoryStream();
			input.CopyTo(ms);
			Load(ms.ToArray(), password);
		}

		public void Load(string fileName, string password)
		{
			Load(File.ReadAllBytes(fileName), password);
		}

		internal void Load(byte[] data, string password)
		{
			// a key in OpenSSH's own format, as the keygen verb writes it
			if (Rebex.Net.SshKeyEncoding.IsOpenSshPrivateKey(data))
			{
				using (var key = Rebex.Net.SshKeyEncoding.DecodeOpenSshPrivateKey(data, password, out _))
					Decode(key.GetPrivateKeyInfo().ToBytes());
				return;
			}

			byte[] der = PemData.Decode(data, new[] { "PRIVATE KEY", "ENCRYPTED PRIVATE KEY", "RSA PRIVATE KEY", "EC PRIVATE KEY", "DSA PRIVATE KEY" }, out string label);
			try
			{
				switch (label)
				{
					case "RSA PRIVATE KEY":
						using (var rsa = RSA.Create())
						{
							rsa.ImportRSAPrivateKey(der, out _);
							Decode(rsa.ExportPkcs8PrivateKey());
						}
						return;
					case "EC PRIVATE KEY":
						using (var ec = ECDsa.Create())
						{
							ec.ImportECPrivateKey(der, out _);
							Decode(ec.ExportPkcs8PrivateKey());
						}
						return;
					case "DSA PRIVATE KEY":
						Decode(DecodeOpenSslDsa(der));
						return;
				}

				if (IsEncrypted(der))
				{
					if (password == null)
						throw new CryptographicException("The private key is encrypted and no password was given.");
					Decode(Decrypt(der, password));
				}
				else
				{
					Decode(der);
				}
			}
			catch (AsnContentException ex)
			{
				throw new CryptographicException("Invalid private key data.", ex);
			}
		}

		public void Save(Stream output)
		{
			output.Write(_encoded, 0, _encoded.Length);
		}

		public byte[] ToBytes() => (byte[])_encoded.Clone();

		/// <summary>The contents of the privateKey octet string.</summary>
		public byte[] GetPrivateKeyBytes() => (byte[])_privateKey.Clone();

		public RSAParameters GetRSAParameters()
		{
			using (var rsa = RSA.Create())
			{
				rsa.ImportPkcs8PrivateKey(_encoded, out _);
				return rsa.ExportParameters(true);
			}
		}

		internal static PrivateKeyInfo Create(string oid, byte[] parameters, byte[] privateKey)
		{
			var writer = new AsnWriter(AsnEncodingRules.DER);
			using (writer.PushSequence())
			{
				writer.WriteInteger(0);
				using (writer.PushSequence())
				{
					writer.WriteObjectIdentifier(oid);
					if (parameters != null)
						writer.WriteEncodedValue(parameters);
				}
				writer.WriteOctetString(privateKey);
			}
			return new PrivateKeyInfo(writer.Encode());
		}

		private void Decode(byte[] der)
		{
			var reader = new AsnReader(der, AsnEncodingRules.BER);
			var seq = reader.ReadSequence();
			seq.ReadInteger();
			var alg = seq.ReadSequence();
			string oid = alg.ReadObjectIdentifier();
			byte[] parameters = alg.HasData ? alg.ReadEncodedValue().ToArray() : null;
			_privateKey = seq.ReadOctetString();
			_algorithm = new AlgorithmIdentifier(oid, parameters);
			_encoded = der;
		}

		private static bool IsEncrypted(byte[] der)
		{
			// EncryptedPrivateKeyInfo starts with a SEQUENCE (the algorithm), PrivateKeyInfo with the
			// INTEGER version.
			var seq = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
			return seq.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence);
		}

		private static byte[] Decrypt(byte[] der, string password)
		{
			// The platform decrypts PBES1/PBES2 for each algorithm it knows; the result is the plain
			// PKCS#8 form.
			Exception last = null;
			foreach (var alg in new AsymmetricAlgorithm[] { RSA.Create(), ECDsa.Create(), DSA.Create() })
			{
				using (alg)
				{
					try
					{
						alg.ImportEncryptedPkcs8PrivateKey(password, der, out _);
						return alg.ExportPkcs8PrivateKey();
					}
					catch (CryptographicException ex)
					{
						last = ex;
					}
				}
			}
			throw new CryptographicException("Unable to decrypt the private key; the password may be wrong.", last);
		}

		private static byte[] DecodeOpenSslDsa(byte[] der)
		{
			// SEQUENCE { version, p, q, g, y, x }
			var seq = new AsnReader(der, AsnEncodingRules.BER).ReadSequence();
			seq.ReadInteger();
			var p = Unsigned(seq.ReadInteger());
			var q = Unsigned(seq.ReadInteger());
			var g = Unsigned(seq.ReadInteger());
			var y = Unsigned(seq.ReadInteger());
			var x = Unsigned(seq.ReadInteger());
			using (var dsa = DSA.Create())
			{
				dsa.ImportParameters(new DSAParameters { P = p, Q = q, G = Pad(g, p.Length), Y = Pad(y, p.Length), X = Pad(x, q.Length) });
				return dsa.ExportPkcs8PrivateKey();
			}
		}

		internal static byte[] Unsigned(BigInteger value) => value.ToByteArray(isUnsigned: true, isBigEndian: true);

		internal static byte[] Pad(byte[] value, int length)
		{
			if (value.Length >= length)
				return value;
			var result = new byte[length];
			Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
			return result;
		}

		/// <summary>
		/// Reads an SSH string (RFC 4251): a 32-bit big-endian length and that many bytes.
		/// </summary>
		internal static byte[] ReadBlob(BinaryReader reader)
		{
			byte[] length = reader.ReadBytes(4);
			if (length.Length != 4)
				throw new CryptographicException("Unexpected end of key data.");
			uint count = (uint)(length[0] << 24 | length[1] << 16 | length[2] << 8 | length[3]);
			if (count > reader.BaseStream.Length - reader.BaseStream.Position)
				throw new CryptographicException("Unexpected end of key data.");
			return reader.ReadBytes((int)count);
		}

		/// <summary>
		/// The DER forms of a key blob that PrivateKeyInfoReader tells apart by its outer sequence.
		/// </summary>
		internal enum PrivateKeyFormat
		{
			PublicKey,
			Traditional,
			Pkcs8,
			EncryptedPkcs8,
		}
	}
}
