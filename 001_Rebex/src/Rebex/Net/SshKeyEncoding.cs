using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

namespace Rebex.Net
{
	/// <summary>
	/// The SSH forms of keys and signatures: public key blobs (RFC 4253, RFC 5656, RFC 8709),
	/// signature blobs and OpenSSH's "openssh-key-v1" private key format.
	/// </summary>
	internal static class SshKeyEncoding
	{
		private const string OpenSshMagic = "openssh-key-v1";
		private const string OpenSshLabel = "OPENSSH PRIVATE KEY";

		/// <summary>
		/// This returns the key blob name, not the signature name, so RSA is always "ssh-rsa".
		/// Combined flags such as Certificate throw.
		/// </summary>
		public static string GetKeyTypeName(SshHostKeyAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.RSA: return "ssh-rsa";
				case SshHostKeyAlgorithm.DSS: return "ssh-dss";
				case SshHostKeyAlgorithm.ECDsaNistP256: return "ecdsa-sha2-nistp256";
				case SshHostKeyAlgorithm.ECDsaNistP384: return "ecdsa-sha2-nistp384";
				case SshHostKeyAlgorithm.ECDsaNistP521: return "ecdsa-sha2-nistp521";
				case SshHostKeyAlgorithm.ED25519: return "ssh-ed25519";
				default: throw new NotSupportedException("Key algorithm " + algorithm + " has no SSH name.");
			}
		}

		/// <summary>
		/// Maps an SSH key or signature algorithm name to the key algorithm; None for an unknown name.
		/// </summary>
		public static SshHostKeyAlgorithm ParseAlgorithm(string name)
		{
			// Signature names are accepted too, so "rsa-sha2-256" and "rsa-sha2-512" map to RSA. A
			// caller reading a key blob must check the exact name.
			switch (name)
			{
				case "ssh-rsa":
				case "rsa-sha2-256":
				case "rsa-sha2-512":
					return SshHostKeyAlgorithm.RSA;
				case "ssh-dss":
					return SshHostKeyAlgorithm.DSS;
				// These names give the Certificate flag with no key algorithm, so ReadPublicKey
				// and DecodeOpenSshPrivateKey reject them.
				case "x509v3-sign-rsa":
				case "x509v3-sign-dss":
					return SshHostKeyAlgorithm.Certificate;
				case "ecdsa-sha2-nistp256":
					return SshHostKeyAlgorithm.ECDsaNistP256;
				case "ecdsa-sha2-nistp384":
					return SshHostKeyAlgorithm.ECDsaNistP384;
				case "ecdsa-sha2-nistp521":
					return SshHostKeyAlgorithm.ECDsaNistP521;
				case "ssh-ed25519":
					return SshHostKeyAlgorithm.ED25519;
				default:
					return SshHostKeyAlgorithm.None;
			}
		}

		/// <summary>
		/// An ECDSA key on any curve other than P-256, P-384 or P-521 throws.
		/// </summary>
		public static SshHostKeyAlgorithm GetKeyAlgorithm(CryptoProvider key)
		{
			switch (key.Algorithm)
			{
				case AsymmetricKeyAlgorithmId.RSA: return SshHostKeyAlgorithm.RSA;
				case AsymmetricKeyAlgorithmId.DSA: return SshHostKeyAlgorithm.DSS;
				case AsymmetricKeyAlgorithmId.EdDsa: return SshHostKeyAlgorithm.ED25519;
				case AsymmetricKeyAlgorithmId.ECDsa:
					switch (key.Curve)
					{
						case CryptoProvider.OidP256: return SshHostKeyAlgorithm.ECDsaNistP256;
						case CryptoProvider.OidP384: return SshHostKeyAlgorithm.ECDsaNistP384;
						case CryptoProvider.OidP521: return SshHostKeyAlgorithm.ECDsaNistP521;
					}
					// An unsupported curve leaves the switch and reaches the throw.
					break;
			}
			throw new CryptographicException("The key algorithm is not supported for SSH.");
		}

		/// <summary>
		/// The SSH curve name is the suffix of the key type: "ecdsa-sha2-" + "nistp256".
		/// </summary>
		private static string GetCurveName(string curveOid)
		{
			switch (curveOid)
			{
				case CryptoProvider.OidP256: return "nistp256";
				case CryptoProvider.OidP384: return "nistp384";
				case CryptoProvider.OidP521: return "nistp521";
				default: throw new CryptographicException("The curve is not supported for SSH.");
			}
		}

		private static string GetCurveOid(string curveName)
		{
			switch (curveName)
			{
				case "nistp256": return CryptoProvider.OidP256;
				case "nistp384": return CryptoProvider.OidP384;
				case "nistp521": return CryptoProvider.OidP521;
				default: throw new CryptographicException("Unsupported elliptic curve '" + curveName + "'.");
			}
		}

		// public key blob

		public static byte[] EncodePublicKey(CryptoProvider key)
		{
			var w = new Writer();
			WritePublicKey(w, key);
			return w.ToArray();
		}

		/// <summary>
		/// RSA writes e before n here. The OpenSSH private section starts with n instead.
		/// </summary>
		private static void WritePublicKey(Writer w, CryptoProvider key)
		{
			var algorithm = GetKeyAlgorithm(key);
			w.WriteString(GetKeyTypeName(algorithm));
			switch (algorithm)
			{
				case SshHostKeyAlgorithm.RSA:
					var rsa = key.Rsa.ExportParameters(false);
					w.WriteMpint(rsa.Exponent);
					w.WriteMpint(rsa.Modulus);
					break;
				case SshHostKeyAlgorithm.DSS:
					var dsa = key.Dsa.ExportParameters(false);
					w.WriteMpint(dsa.P);
					w.WriteMpint(dsa.Q);
					w.WriteMpint(dsa.G);
					w.WriteMpint(dsa.Y);
					break;
				case SshHostKeyAlgorithm.ED25519:
					w.WriteString(key.Ed25519.GetPublicKey());
					break;
				// Only ECDSA keys reach this branch, because GetKeyAlgorithm has already thrown
				// for anything else.
				default:
					w.WriteString(GetCurveName(key.Curve));
					w.WriteString(CryptoProvider.EncodePoint(key.ECDsa.ExportParameters(false).Q));
					break;
			}
		}

		/// <summary>
		/// Trailing bytes are rejected, and a truncated blob becomes a CryptographicException.
		/// </summary>
		public static CryptoProvider DecodePublicKey(byte[] blob)
		{
			try
			{
				var r = new Reader(blob);
				var key = ReadPublicKey(r, out _);
				if (r.HasData)
					throw new CryptographicException("Unexpected data after the SSH public key.");
				return key;
			}
			catch (EndOfStreamException ex)
			{
				throw new CryptographicException("Invalid SSH public key.", ex);
			}
		}

		private static CryptoProvider ReadPublicKey(Reader r, out string typeName)
		{
			typeName = r.ReadText();
			var key = new CryptoProvider();
			switch (ParseAlgorithm(typeName))
			{
				// RSA key blobs always say "ssh-rsa". The "rsa-sha2-*" names belong to signatures,
				// so they fall to the default case and are refused.
				case SshHostKeyAlgorithm.RSA when typeName == "ssh-rsa":
					var e = r.ReadMpint();
					var n = r.ReadMpint();
					var rsa = RSA.Create();
					rsa.ImportParameters(new RSAParameters { Exponent = e, Modulus = n });
					key.ImportKey(rsa, AsymmetricKeyAlgorithmId.RSA, null);
					break;
				case SshHostKeyAlgorithm.DSS:
					var p = r.ReadMpint();
					var q = r.ReadMpint();
					var g = r.ReadMpint();
					var y = r.ReadMpint();
					var dsa = DSA.Create();
					// ReadMpint drops leading zeros, so G and Y are padded back to the length of
					// P, which the platform's DSA import expects.
					dsa.ImportParameters(new DSAParameters { P = p, Q = q, G = Pad(g, p.Length), Y = Pad(y, p.Length) });
					key.ImportKey(dsa, AsymmetricKeyAlgorithmId.DSA, null);
					break;
				case SshHostKeyAlgorithm.ED25519:
					var ed = CryptoProvider.CreateEd25519();
					ed.ImportPublicKey(r.ReadString());
					key.ImportEd25519(ed);
					break;
				case SshHostKeyAlgorithm.ECDsaNistP256:
				case SshHostKeyAlgorithm.ECDsaNistP384:
				case SshHostKeyAlgorithm.ECDsaNistP521:
					string curveOid = GetCurveOid(r.ReadText());
					// The curve inside the blob must agree with the key type, for example
					// ecdsa-sha2-nistp384 with nistp384.
					if (GetKeyTypeName(ParseAlgorithm(typeName)) != "ecdsa-sha2-" + GetCurveName(curveOid))
						throw new CryptographicException("The curve does not match the key type.");
					var ec = ECDsa.Create(CreateEcParameters(curveOid, r.ReadString(), null));
					key.ImportKey(ec, AsymmetricKeyAlgorithmId.ECDsa, curveOid);
					break;
				default:
					throw new CryptographicException("Unsupported SSH key type '" + typeName + "'.");
			}
			return key;
		}

		private static ECParameters CreateEcParameters(string curveOid, byte[] point, byte[] d)
		{
			// This is the field size in bytes: 32 for P-256, 48 for P-384 and 66 for P-521, since
			// (521 + 7) / 8 = 66. Callers pass only the three OIDs from GetCurveOid.
			int fieldLength = curveOid == CryptoProvider.OidP256 ? 32 : curveOid == CryptoProvider.OidP384 ? 48 : 66;
			var parameters = new ECParameters
			{
				Curve = ECCurve.CreateFromValue(curveOid),
				Q = CryptoProvider.DecodePoint(point, fieldLength),
			};
			// D is padded to the field length because leading zeros may have been stripped.
			if (d != null)
				parameters.D = Pad(d, fieldLength);
			return parameters;
		}

		// signatures

		public static HashAlgorithmName GetSignatureHash(CryptoProvider key, string algorithmName)
		{
			// The key argument plays no part here. Any name not listed, including ssh-rsa and
			// ssh-dss, gets SHA-1.
			switch (algorithmName)
			{
				case "rsa-sha2-256": return HashAlgorithmName.SHA256;
				case "rsa-sha2-512": return HashAlgorithmName.SHA512;
				case "ecdsa-sha2-nistp256": return HashAlgorithmName.SHA256;
				case "ecdsa-sha2-nistp384": return HashAlgorithmName.SHA384;
				case "ecdsa-sha2-nistp521": return HashAlgorithmName.SHA512;
				default: return HashAlgorithmName.SHA1;
			}
		}

		/// <summary>
		/// The raw signature in the form the SSH algorithm defines: PKCS#1 for RSA, r and s of 20
		/// bytes each for DSS, mpint r and mpint s for ECDSA, 64 bytes for Ed25519.
		/// </summary>
		public static byte[] Sign(CryptoProvider key, byte[] data, string algorithmName)
		{
			var hash = GetSignatureHash(key, algorithmName);
			switch (key.Algorithm)
			{
				case AsymmetricKeyAlgorithmId.DSA:
					return key.SignMessage(data, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
				case AsymmetricKeyAlgorithmId.ECDsa:
					// The platform gives fixed r||s, and SSH wants two mpints. For P-256, the 64
					// bytes split into a 32-byte r and a 32-byte s. WriteMpint then strips leading
					// zeros and adds a zero byte wherever the top bit is set.
					var rs = key.SignMessage(data, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
					int half = rs.Length / 2;
					var w = new Writer();
					w.WriteMpint(Slice(rs, 0, half));
					w.WriteMpint(Slice(rs, half, half));
					return w.ToArray();
				default:
					return key.SignMessage(data, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
			}
		}

		public static bool Verify(CryptoProvider key, byte[] data, byte[] signature, string algorithmName)
		{
			var hash = GetSignatureHash(key, algorithmName);
			try
			{
				switch (key.Algorithm)
				{
					case AsymmetricKeyAlgorithmId.ECDsa:
						var r = new Reader(signature);
						// This rebuilds fixed r||s with each value right-aligned in fieldLength
						// bytes. For example, KeySize 521 gives 66 bytes each and a 132-byte
						// array.
						int fieldLength = (key.KeySize + 7) / 8;
						var rs = new byte[2 * fieldLength];
						var rv = Strip(r.ReadString());
						var sv = Strip(r.ReadString());
						// A value longer than the field cannot match. Rejecting it also keeps the
						// BlockCopy offsets from going negative.
						if (rv.Length > fieldLength || sv.Length > fieldLength)
							return false;
						Buffer.BlockCopy(rv, 0, rs, fieldLength - rv.Length, rv.Length);
						Buffer.BlockCopy(sv, 0, rs, 2 * fieldLength - sv.Length, sv.Length);
						return key.VerifyMessage(data, rs, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
					default:
						return key.VerifyMessage(data, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
				}
			}
			catch (EndOfStreamException)
			{
				return false;
			}
		}

		public static byte[] EncodeSignature(string algorithmName, byte[] signature)
		{
			var w = new Writer();
			w.WriteString(algorithmName);
			w.WriteString(signature);
			return w.ToArray();
		}

		public static bool TryDecodeSignature(byte[] blob, out string algorithmName, out byte[] signature)
		{
			try
			{
				var r = new Reader(blob);
				algorithmName = r.ReadText();
				signature = r.ReadString();
				// Trailing bytes make the result false, but the out values are still set.
				return !r.HasData;
			}
			catch (EndOfStreamException)
			{
				algorithmName = null;
				signature = null;
				return false;
			}
		}

		// OpenSSH private key format

		public static bool IsOpenSshPrivateKey(byte[] data)
		{
			// Only the first 200 bytes are searched, so the PEM header must appear near the start.
			return Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 200)).Contains("-----BEGIN " + OpenSshLabel + "-----");
		}

		public static string EncodeOpenSshPrivateKey(CryptoProvider key, string comment)
		{
			// The same 4 random bytes are written twice, and decoding requires the two copies to
			// match.
			var checkBytes = new byte[4];
			RandomNumberGenerator.Fill(checkBytes);

			var priv = new Writer();
			priv.WriteRaw(checkBytes);
			priv.WriteRaw(checkBytes);
			var algorithm = GetKeyAlgorithm(key);
			priv.WriteString(GetKeyTypeName(algorithm));
			switch (algorithm)
			{
				// The private order is n, e, d, iqmp, p, q, unlike the public blob's e, n.
				case SshHostKeyAlgorithm.RSA:
					var rsa = key.Rsa.ExportParameters(true);
					priv.WriteMpint(rsa.Modulus);
					priv.WriteMpint(rsa.Exponent);
					priv.WriteMpint(rsa.D);
					priv.WriteMpint(rsa.InverseQ);
					priv.WriteMpint(rsa.P);
					priv.WriteMpint(rsa.Q);
					break;
				case SshHostKeyAlgorithm.DSS:
					var dsa = key.Dsa.ExportParameters(true);
					priv.WriteMpint(dsa.P);
					priv.WriteMpint(dsa.Q);
					priv.WriteMpint(dsa.G);
					priv.WriteMpint(dsa.Y);
					priv.WriteMpint(dsa.X);
					break;
				// Ed25519 stores the public key, then 64 bytes: the 32-byte seed followed by the
				// 32-byte public key.
				case SshHostKeyAlgorithm.ED25519:
					var pub = key.Ed25519.GetPublicKey();
					var seed = key.Ed25519.GetPrivateKey();
					priv.WriteString(pub);
					var both = new byte[64];
					Buffer.BlockCopy(seed, 0, both, 0, 32);
					Buffer.BlockCopy(pub, 0, both, 32, 32);
					priv.WriteString(both);
					break;
				default:
					var ec = key.ECDsa.ExportParameters(true);
					priv.WriteString(GetCurveName(key.Curve));
					priv.WriteString(CryptoProvider.EncodePoint(ec.Q));
					priv.WriteMpint(ec.D);
					break;
			}
			// A null comment is written as an empty string.
			priv.WriteString(comment ?? "");
			// padding 1, 2, 3 ... up to the cipher block size (8 when not encrypted)
			for (byte i = 1; priv.Length % 8 != 0; i++)
				priv.WriteRaw(new[] { i });

			var w = new Writer();
			// The terminating zero byte is part of the magic.
			w.WriteRaw(Encoding.ASCII.GetBytes(OpenSshMagic + "\0"));
			// Cipher "none", KDF "none", empty KDF options and a count of 1 describe an
			// unencrypted file with one key.
			w.WriteString("none");
			w.WriteString("none");
			w.WriteString(new byte[0]);
			w.WriteUInt32(1);
			w.WriteString(EncodePublicKey(key));
			w.WriteString(priv.ToArray());

			return Rebex.Security.Cryptography.Pkcs.PemData.Encode(OpenSshLabel, w.ToArray(), 70);
		}

		public static CryptoProvider DecodeOpenSshPrivateKey(byte[] data, string password, out string comment)
		{
			byte[] raw = Rebex.Security.Cryptography.Pkcs.PemData.Decode(data, OpenSshLabel);
			try
			{
				var r = new Reader(raw);
				var magic = r.ReadRaw(OpenSshMagic.Length + 1);
				if (Encoding.ASCII.GetString(magic) != OpenSshMagic + "\0")
					throw new CryptographicException("Invalid OpenSSH private key.");
				string cipher = r.ReadText();
				string kdf = r.ReadText();
				// The KDF options are read past before the cipher and KDF check.
				r.ReadString();
				if (cipher != "none" || kdf != "none")
					throw new CryptographicException("Encrypted OpenSSH private keys (" + cipher + ", " + kdf + ") are not supported.");
				if (r.ReadUInt32() != 1)
					throw new CryptographicException("Only OpenSSH private key files with one key are supported.");
				// The public key blob is skipped, and the key is rebuilt from the private section
				// alone.
				r.ReadString();

				var p = new Reader(r.ReadString());
				// Both check values are read from the private section and must be equal.
				if (p.ReadUInt32() != p.ReadUInt32())
					throw new CryptographicException("Invalid OpenSSH private key (check bytes differ).");
				string typeName = p.ReadText();
				var key = new CryptoProvider();
				switch (ParseAlgorithm(typeName))
				{
					case SshHostKeyAlgorithm.RSA when typeName == "ssh-rsa":
						var n = p.ReadMpint();
						var e = p.ReadMpint();
						var d = p.ReadMpint();
						var iqmp = p.ReadMpint();
						var pp = p.ReadMpint();
						var q = p.ReadMpint();
						key.ImportKey(CreateRsa(n, e, d, pp, q, iqmp), AsymmetricKeyAlgorithmId.RSA, null);
						break;
					case SshHostKeyAlgorithm.DSS:
						var dp = p.ReadMpint();
						var dq = p.ReadMpint();
						var dg = p.ReadMpint();
						var dy = p.ReadMpint();
						var dx = p.ReadMpint();
						var dsa = DSA.Create();
						dsa.ImportParameters(new DSAParameters { P = dp, Q = dq, G = Pad(dg, dp.Length), Y = Pad(dy, dp.Length), X = Pad(dx, dq.Length) });
						key.ImportKey(dsa, AsymmetricKeyAlgorithmId.DSA, null);
						break;
					case SshHostKeyAlgorithm.ED25519:
						// The first string repeats the public key. The second holds the 64 bytes
						// of seed and public key.
						p.ReadString();
						var ed = CryptoProvider.CreateEd25519();
						ed.ImportPrivateKey(p.ReadString());
						key.ImportEd25519(ed);
						break;
					case SshHostKeyAlgorithm.ECDsaNistP256:
					case SshHostKeyAlgorithm.ECDsaNistP384:
					case SshHostKeyAlgorithm.ECDsaNistP521:
						string curveOid = GetCurveOid(p.ReadText());
						var point = p.ReadString();
						// The point is read before D, matching the write order. D loses its
						// leading zeros here and is padded again to the field length.
						var ec = ECDsa.Create(CreateEcParameters(curveOid, point, Strip(p.ReadString())));
						key.ImportKey(ec, AsymmetricKeyAlgorithmId.ECDsa, curveOid);
						break;
					default:
						throw new CryptographicException("Unsupported SSH key type '" + typeName + "'.");
				}
				// The padding after the comment is neither read nor checked.
				comment = p.ReadText();
				return key;
			}
			catch (EndOfStreamException ex)
			{
				throw new CryptographicException("Invalid OpenSSH private key.", ex);
			}
		}

		/// <summary>
		/// iqmp is the inverse of q modulo p, which is what the platform calls InverseQ.
		/// </summary>
		private static RSA CreateRsa(byte[] n, byte[] e, byte[] d, byte[] p, byte[] q, byte[] iqmp)
		{
			// The platform wants the CRT exponents as well; they follow from d, p and q.
			var bd = new BigInteger(d, true, true);
			var bp = new BigInteger(p, true, true);
			var bq = new BigInteger(q, true, true);
			// half is the prime length for a balanced key. A 256-byte modulus gives 128, and a
			// 257-byte one gives 129.
			int half = (n.Length + 1) / 2;
			var rsa = RSA.Create();
			// DP = d mod (p - 1) and DQ = d mod (q - 1). The CRT fields are padded to half and D
			// to the modulus length.
			rsa.ImportParameters(new RSAParameters
			{
				Modulus = n,
				Exponent = e,
				D = Pad(d, n.Length),
				P = Pad(p, half),
				Q = Pad(q, half),
				DP = Pad((bd % (bp - 1)).ToByteArray(true, true), half),
				DQ = Pad((bd % (bq - 1)).ToByteArray(true, true), half),
				InverseQ = Pad(iqmp, half),
			});
			return rsa;
		}

		// helpers

		private static byte[] Slice(byte[] data, int offset, int count)
		{
			var result = new byte[count];
			Buffer.BlockCopy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>Strips the leading zeros of an unsigned big-endian number.</summary>
		internal static byte[] Strip(byte[] value)
		{
			// An all-zero or empty input returns an empty array.
			int i = 0;
			while (i < value.Length && value[i] == 0) i++;
			return Slice(value, i, value.Length - i);
		}

		internal static byte[] Pad(byte[] value, int length)
		{
			// A value longer than length first loses its leading zeros. If it is still longer, it
			// is returned unpadded.
			value = value.Length > length ? Strip(value) : value;
			if (value.Length >= length) return value;
			var result = new byte[length];
			Buffer.BlockCopy(value, 0, result, length - value.Length, value.Length);
			return result;
		}

		/// <summary>Writes SSH wire data (RFC 4251): uint32, string and mpint.</summary>
		private sealed class Writer
		{
			private readonly MemoryStream _stream = new MemoryStream();

			public int Length => (int)_stream.Length;

			public void WriteRaw(byte[] data) => _stream.Write(data, 0, data.Length);

			public void WriteUInt32(uint value) => WriteRaw(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });

			public void WriteString(byte[] data)
			{
				WriteUInt32((uint)data.Length);
				WriteRaw(data);
			}

			public void WriteString(string text) => WriteString(Encoding.UTF8.GetBytes(text));

			/// <summary>Writes an unsigned big-endian number as a positive mpint.</summary>
			public void WriteMpint(byte[] unsigned)
			{
				// Zero is written as an empty string. A set top bit gets a leading zero byte so
				// the number stays positive; for example, 0x80 is written as 00 00 00 02 00 80.
				var value = Strip(unsigned);
				if (value.Length > 0 && (value[0] & 0x80) != 0)
				{
					var padded = new byte[value.Length + 1];
					Buffer.BlockCopy(value, 0, padded, 1, value.Length);
					value = padded;
				}
				WriteString(value);
			}

			public byte[] ToArray() => _stream.ToArray();
		}

		private sealed class Reader
		{
			private readonly byte[] _data;
			private int _position;

			public Reader(byte[] data)
			{
				// Null input throws CryptographicException, not EndOfStreamException, so the
				// callers' catch blocks let it pass.
				_data = data ?? throw new CryptographicException("No data.");
			}

			public bool HasData => _position < _data.Length;

			public byte[] ReadRaw(int count)
			{
				// The check subtracts instead of adding, so a huge count cannot overflow. Reading
				// past the end throws EndOfStreamException, which callers turn into
				// CryptographicException or false.
				if (count < 0 || count > _data.Length - _position)
					throw new EndOfStreamException();
				var result = Slice(_data, _position, count);
				_position += count;
				return result;
			}

			public uint ReadUInt32()
			{
				var b = ReadRaw(4);
				return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
			}

			public byte[] ReadString()
			{
				uint length = ReadUInt32();
				// A length above int.MaxValue cannot fit in an array, so it is treated as
				// truncated data.
				if (length > int.MaxValue)
					throw new EndOfStreamException();
				return ReadRaw((int)length);
			}

			public string ReadText() => Encoding.UTF8.GetString(ReadString());

			/// <summary>Reads a positive mpint as an unsigned big-endian number.</summary>
			public byte[] ReadMpint()
			{
				var value = ReadString();
				// Negative mpints are refused, and the result carries no sign byte or leading
				// zeros.
				if (value.Length > 0 && (value[0] & 0x80) != 0)
					throw new CryptographicException("Negative numbers are not valid in SSH keys.");
				return Strip(value);
			}
		}
	}
}
