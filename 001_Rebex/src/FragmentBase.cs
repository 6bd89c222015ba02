/*
 * Models TLS handshake messages for reading and writing. FragmentBase writes the four-byte
 * handshake header (type byte plus a 24-bit big-endian body length). CreateFragment picks a
 * message class from the first byte of received data, or returns null for types it does not
 * handle. Shared static helpers convert two-byte signature algorithm codes between wire form and
 * the library's hash and key enums, and check them against a peer's allowed-signature list.
 * SizedFragmentBase holds a raw extension block and scans it for one extension by type.
 * HelloRequestFragment has no body, so its encoding is the header alone.
 */
using System;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;

/// <summary>
/// Base class for TLS handshake messages.
/// </summary>
internal abstract class FragmentBase : Fragment {

	/// <summary>
	/// Handshake type written as the header's first byte; set once by the constructor.
	/// </summary>
	FragmentKind kind;

	/// <inheritdoc />
	public override void WriteTo(byte[] buffer, int offset) {
		// Length counts the whole message including the 4-byte header, so only the body size is
		// stored. For example, Length 4 gives a body length of 0, written as 00 00 00. Only the
		// low 24 bits of the value are kept.
		int length = Length - 4;
		buffer[offset] = (byte)kind;
		buffer[offset + 1] = (byte)((length >> 16) & 0xFF);
		buffer[offset + 2] = (byte)((length >> 8) & 0xFF);
		buffer[offset + 3] = (byte)((length >> 0) & 0xFF);
	}

	/// <summary>
	/// Gets the type of the handshake message.
	/// </summary>
	public FragmentKind Kind => kind;

	/// <summary>
	/// Initializes a new instance of a handshake message of the specified type.
	/// </summary>
	/// <param name="kind">The type of the message.</param>
	public FragmentBase(FragmentKind kind) : base(TlsContentType.Handshake) {
		this.kind = kind;
	}

	/// <summary>
	/// Parses a hadshake message from the specified buffer.
	/// </summary>
	public static FragmentBase CreateFragment(byte[] data, int offset, int length, TlsProtocol protocol, TlsCipher cipher) {
		// The first byte is the handshake type, and the full buffer, header included, goes to the
		// chosen constructor. Only some types also receive the negotiated protocol, and server key
		// exchange also gets the cipher. Unknown types yield null, so callers must handle that
		// case.
		switch (data[offset]) {
		case 0: return new HelloRequestFragment(data, offset, length);
		case 1: return new ClientHelloFragment(data, offset, length);
		case 2: return new ServerHelloFragment(data, offset, length);
		case 11: return new CertificateFragment(data, offset, length);
		case 12: return new ServerKeyExchangeFragment(data, offset, length, protocol, cipher);
		case 13: return new CertificateRequestFragment(data, offset, length, protocol);
		case 14: return new ServerHelloDoneFragment(data, offset, length);
		case 15: return new CertificateVerifyFragment(data, offset, length, protocol);
		case 16: return new ClientKeyExchangeFragment(data, offset, length);
		case 20: return new FinishedFragment(data, offset, length);
		default: return null;
		}
	}

	protected static void ParseSignatureParameters(
		byte[] data,
		ref int offset,
		out SignatureHashAlgorithm? hashAlgorithm,
		out KeyAlgorithm? keyAlgorithm,
		out SignatureParameters parameters) {
		// Both bytes are read big-endian as one scheme code, because the RSA-PSS schemes are
		// identified by the full 16-bit value. Any other value falls to the default branch, which
		// reads the two bytes as separate hash and key codes.
		var type = (SignatureScheme)(ushort)((data[offset] << 8) | data[offset + 1]);

		switch (type) {
		case SignatureScheme.RsaPssSha256:
		case SignatureScheme.RsaPssSha384:
		case SignatureScheme.RsaPssSha512:
			var hash = type switch {
				SignatureScheme.RsaPssSha256 => HashingAlgorithmId.SHA256,
				SignatureScheme.RsaPssSha384 => HashingAlgorithmId.SHA384,
				SignatureScheme.RsaPssSha512 => HashingAlgorithmId.SHA512,
				_ => throw new TlsException(AlertDescription.InternalError, "Unsupported algorithm.")
			};

			// For PSS the hash is carried in parameters and hashAlgorithm is null, so callers must
			// look at parameters when hashAlgorithm has no value.
			parameters = new SignatureParameters() {
				HashAlgorithm = hash,
				PaddingScheme = SignaturePaddingScheme.Pss,
			};
			hashAlgorithm = null;
			keyAlgorithm = KeyAlgorithm.RSA;
			offset = offset + 2;
			break;

		default:
			// Legacy pair: the first byte is the hash and the second is the key. MD5 and unknown
			// codes throw before offset moves, so offset advances by 2 only when both bytes are
			// accepted.
			var algSG = (WireHashAlgorithm)data[offset];

			switch (algSG) {
			case WireHashAlgorithm.Md5: throw new TlsException(AlertDescription.InternalError, "Unexpected algorithm.");
			case WireHashAlgorithm.Sha1: hashAlgorithm = SignatureHashAlgorithm.SHA1; break;
			case WireHashAlgorithm.Sha256: hashAlgorithm = SignatureHashAlgorithm.SHA256; break;
			case WireHashAlgorithm.Sha384: hashAlgorithm = SignatureHashAlgorithm.SHA384; break;
			case WireHashAlgorithm.Sha512: hashAlgorithm = SignatureHashAlgorithm.SHA512; break;
			default: throw new TlsException(AlertDescription.InternalError, "Unsupported algorithm.");
			}

			switch ((WireKeyAlgorithm)data[offset + 1]) {
			case WireKeyAlgorithm.Rsa: keyAlgorithm = KeyAlgorithm.RSA; break;
			case WireKeyAlgorithm.Dsa: keyAlgorithm = KeyAlgorithm.DSA; break;
			case WireKeyAlgorithm.Ecdsa: keyAlgorithm = KeyAlgorithm.ECDsa; break;
			default: throw new TlsException(AlertDescription.InternalError, "Unsupported algorithm.");
			}
			offset = offset + 2;
			parameters = null;
			break;
		}
	}

	/// <summary>
	/// Writes the legacy pair in the order ParseSignatureParameters reads it: hash byte, then key
	/// byte, then offset advanced by 2. MD5 and MD4 are refused, and no PSS code is written here.
	/// </summary>
	protected static void WriteSignatureAlgorithm(SignatureHashAlgorithm hashAlgorithm, KeyAlgorithm keyAlgorithm, byte[] buffer, ref int offset) {
		WireHashAlgorithm algSG;

		switch (hashAlgorithm) {
		case SignatureHashAlgorithm.MD5:
		case SignatureHashAlgorithm.MD4:
			throw new TlsException(AlertDescription.InternalError, "Unexpected algorithm.");

		case SignatureHashAlgorithm.SHA1: algSG = WireHashAlgorithm.Sha1; break;
		case SignatureHashAlgorithm.SHA256: algSG = WireHashAlgorithm.Sha256; break;
		case SignatureHashAlgorithm.SHA384: algSG = WireHashAlgorithm.Sha384; break;
		case SignatureHashAlgorithm.SHA512: algSG = WireHashAlgorithm.Sha512; break;
		default: throw new TlsException(AlertDescription.InternalError, "Unexpected algorithm.");
		}
		buffer[offset] = (byte)algSG;

		WireKeyAlgorithm algKG;
		switch (keyAlgorithm) {
		case KeyAlgorithm.RSA: algKG = WireKeyAlgorithm.Rsa; break;
		case KeyAlgorithm.DSA: algKG = WireKeyAlgorithm.Dsa; break;
		case KeyAlgorithm.ECDsa: algKG = WireKeyAlgorithm.Ecdsa; break;
		default: throw new TlsException(AlertDescription.InternalError, "Unexpected algorithm.");
		}
		buffer[offset + 1] = (byte)algKG;
		offset = offset + 2;
	}

	/// <summary>
	/// Checks whether the specified signature negotiation is allowed
	/// and selects the optimal algorithm (if applicable).
	/// </summary>
	/// <param name="allowedSignatures">The allowed signature protocol.</param>
	/// <param name="negotiationAlgorithm">The algorithm used for signature negotiation.</param>
	/// <param name="configAlgorithm">The algorithm requested by the client.</param>
	/// <returns>The requested hashing algorithm.</returns>
	internal static SignatureHashAlgorithm SelectSignatureHashAlgorithm(
		Segment<byte> allowedSignatures,
		KeyAlgorithm negotiationAlgorithm,
		SignatureHashAlgorithm configAlgorithm) {
		// Tries the configured hash first, unless it is Unsupported, and then SHA256, SHA384,
		// SHA512 and SHA1 in turn. For example, with config SHA1 and a peer list holding only
		// SHA384 with RSA, the result is SHA384. Because an empty list allows everything, a usable
		// config value is then returned unchanged, and Unsupported config gives SHA256.
		var algH = configAlgorithm;

		if (algH != SignatureHashAlgorithm.Unsupported && IsSignatureAlgorithmSupported(allowedSignatures, negotiationAlgorithm, algH))
			return algH;

		if (IsSignatureAlgorithmSupported(allowedSignatures, negotiationAlgorithm, SignatureHashAlgorithm.SHA256))
			return SignatureHashAlgorithm.SHA256;

		if (IsSignatureAlgorithmSupported(allowedSignatures, negotiationAlgorithm, SignatureHashAlgorithm.SHA384))
			return SignatureHashAlgorithm.SHA384;

		if (IsSignatureAlgorithmSupported(allowedSignatures, negotiationAlgorithm, SignatureHashAlgorithm.SHA512))
			return SignatureHashAlgorithm.SHA512;

		if (IsSignatureAlgorithmSupported(allowedSignatures, negotiationAlgorithm, SignatureHashAlgorithm.SHA1))
			return SignatureHashAlgorithm.SHA1;

		return SignatureHashAlgorithm.Unsupported;
	}

	/// <summary>
	/// Checks whether the specified signature negotiation is allowed.
	/// </summary>
	internal static bool IsSignatureAlgorithmSupported(Segment<byte> allowedSignatures, KeyAlgorithm keyAlgorithm, SignatureHashAlgorithm hashAlgorithm) {
		return IsSignatureAlgorithmSupportedWithPadding(allowedSignatures, keyAlgorithm, hashAlgorithm, SignaturePaddingScheme.Default);
	}

	/// <summary>
	/// Checks whether the specified signature negotiation is allowed.
	/// When the negotiation, certain signature padding scheme and absent signature extension is accepted.
	/// </summary>
	internal static bool IsSignatureAlgorithmSupportedWithPadding(Segment<byte> allowedSignatures, KeyAlgorithm keyAlgorithm, SignatureHashAlgorithm hashAlgorithm, SignaturePaddingScheme paddingScheme) {
		// An empty segment means the peer sent no list, and every combination is treated as
		// allowed.
		if (allowedSignatures.IsEmpty)
			return true;

		if (paddingScheme == SignaturePaddingScheme.Pss) {
			if (keyAlgorithm != KeyAlgorithm.RSA)
				return false;

			var sigType = hashAlgorithm switch {
				SignatureHashAlgorithm.SHA256 => SignatureScheme.RsaPssSha256,
				SignatureHashAlgorithm.SHA384 => SignatureScheme.RsaPssSha384,
				SignatureHashAlgorithm.SHA512 => SignatureScheme.RsaPssSha512,
				_ => (SignatureScheme?)null
			};

			if (sigType == null)
				return false;

			// Starts at index 2 to skip the list's two-byte length prefix, then steps one two-byte
			// entry at a time. Each entry is compared as a big-endian 16-bit code. Reading index i
			// + 1 depends on an even count, which GetSingleExtensionData checks.
			for (int i = 2; i < allowedSignatures.Count; i += 2) {
				if ((ushort)((allowedSignatures[i] << 8) + allowedSignatures[i + 1]) == (ushort)sigType)
					return true;
			}
		}
		else {
			// Both the hash byte and the key byte of an entry must match; unknown codes never
			// match.
			for (int i = 2; i < allowedSignatures.Count; i += 2) {
				if (((WireHashAlgorithm)allowedSignatures[i]) switch {
					WireHashAlgorithm.Sha1 => hashAlgorithm == SignatureHashAlgorithm.SHA1,
					WireHashAlgorithm.Sha256 => hashAlgorithm == SignatureHashAlgorithm.SHA256,
					WireHashAlgorithm.Sha384 => hashAlgorithm == SignatureHashAlgorithm.SHA384,
					WireHashAlgorithm.Sha512 => hashAlgorithm == SignatureHashAlgorithm.SHA512,
					_ => false,
				}
				&& ((WireKeyAlgorithm)allowedSignatures[i + 1]) switch {
					WireKeyAlgorithm.Rsa => keyAlgorithm == KeyAlgorithm.RSA,
					WireKeyAlgorithm.Dsa => keyAlgorithm == KeyAlgorithm.DSA,
					WireKeyAlgorithm.Ecdsa => keyAlgorithm == KeyAlgorithm.ECDsa,
					_ => false,
				}) {
					return true;
				}
			}
		}

		return false;
	}
}

/// <summary>
/// Handshake message carrying a payload with extensions.
/// </summary>
internal abstract class SizedFragmentBase : FragmentBase {

	/// <summary>
	/// Extension block made of entries, each a 2-byte type, a 2-byte length and then that many data
	/// bytes.
	/// </summary>
	protected byte[] payload;

	/// <summary>
	/// Creates a new handshake message of the specified type.
	/// </summary>
	public SizedFragmentBase(FragmentKind kind)
			: base(kind) {
	}

	public byte[] Kind { get => payload; }

	/// <summary>
	/// Returns the SignatureAlgorithms extension body after checking that its size is even and that
	/// its 2-byte prefix equals the bytes after it. For example, a 6-byte body starting 00 04
	/// passes, since 4 + 2 = 6. An empty result, meaning the extension is absent, is returned
	/// without the check.
	/// </summary>
	public Segment<byte> GetSingleExtensionData() {
		var rv = FindExtensionData(ExtensionType2.SignatureAlgorithms, false);

		if (rv.IsEmpty)
			return rv;

		if ((rv.Count & 1) == 0 && ((rv[0] << 8) + rv[1]) + 2 == rv.Count)
			return rv;

		throw new TlsException(AlertDescription.DecodeError, "Invalid extension data.");
	}

	/// <summary>
	/// Walks the entries in order and returns the first one whose type matches. The result is empty
	/// when payload is null or nothing matches.
	/// </summary>
	public Segment<byte> FindExtensionData(ExtensionType2 extensionType, bool includeType = false) {
		if (payload == null)
			return Segment<byte>.Empty;

		var bf = new BigEndianWriter(payload);
		// Stopping at Length - 1 ensures at least two bytes remain, enough for the next type
		// field.
		int max = bf.Length - 1;

		while (bf.Position < max) {
			ushort type = bf.ReadUInt16();
			Segment<byte> key = Segment<byte>.Empty;
			if (includeType) {
				// Captures the two bytes after the type, which are the length field, then rewinds
				// so the length is read normally below. These bytes are placed after the data in
				// the returned segment.
				key = bf.ReadBytes(2).AsSegment();
				bf.Position -= 2;
			}
			int length = bf.ReadUInt16();

			if (type == (int)extensionType) {
				var data = bf.ReadBytes(length);

				if (includeType) {
					return data.AsSegment().Concat(key);
				} else {
					return (Segment<byte>)data;
				}
			}

			// A non-matching entry is skipped by its declared length.
			bf.Skip(length);
		}

		return Segment<byte>.Empty;
	}
}

/// <summary>
/// Handshake message meaning server hello request.
/// </summary>
internal class HelloRequestFragment : FragmentBase {

	/// <inheritdoc />
	public override int Length { get => 4; }

	/// <inheritdoc />
	public override void WriteTo(byte[] buffer, int offset) {
		// Only the header is written; Length is 4, so the stored body length is 0.
		base.WriteTo(buffer, offset);
	}

	/// <summary>
	/// Process parsed hello request message.
	/// </summary>
	public HelloRequestFragment(byte[] data, int offset, int length)
			: base(FragmentKind.HelloRequest) {
	}

	/// <summary>
	/// Initialize new created hello request message, which is later send to peer.
	/// </summary>
	public HelloRequestFragment()
			: base(FragmentKind.HelloRequest) {
	}
}
