using System;
using System.Security.Cryptography;

/// <summary>
/// The AEAD algorithm of a TLS 1.3 cipher suite (RFC 8446 section B.4) under one traffic key:
/// AES-GCM, ChaCha20-Poly1305 or AES-CCM (with a 16-byte tag, or 8 bytes for CCM_8).
/// </summary>
internal sealed class RecordAead : IDisposable
{
	private readonly AesGcm gcm;
	private readonly ChaCha20Poly1305 chaCha;
	private readonly AesCcm ccm;

	public RecordAead(CipherSuite cipherSuite, Segment<byte> key)
	{
		byte[] keyBytes = key.ToArray();
		switch (cipherSuite)
		{
			case CipherSuite.Aes128GcmSha256:
			case CipherSuite.Aes256GcmSha384:
				// The tag size is fixed at 16 bytes for this instance.
				gcm = new AesGcm(keyBytes, 16);
				TagLength = 16;
				break;
			case CipherSuite.Chacha20Poly1305Sha256:
				chaCha = new ChaCha20Poly1305(keyBytes);
				TagLength = 16;
				break;
			case CipherSuite.Aes128CcmSha256:
				// AesCcm takes its tag length from the tag buffer on each call, so TagLength alone
				// separates CCM from CCM_8.
				ccm = new AesCcm(keyBytes);
				TagLength = 16;
				break;
			case CipherSuite.Aes128Ccm8Sha256:
				ccm = new AesCcm(keyBytes);
				TagLength = 8;
				break;
			default:
				// Any other suite fails here, before any AEAD instance is created.
				throw new NotSupportedException(StringFormatter.Invariant("Cipher suite {0} is not supported.", new object[] { cipherSuite }));
		}
	}

	public int TagLength { get; }

	public void Seal(byte[] nonce, Segment<byte> additionalData, Segment<byte> plaintext, Segment<byte> ciphertext, byte[] tag)
	{
		// The tag array must be exactly TagLength bytes long. The ciphertext must be as long as
		// the plaintext.
		if (gcm != null)
			gcm.Encrypt(nonce, Span(plaintext), Span(ciphertext), tag, Span(additionalData));
		else if (chaCha != null)
			chaCha.Encrypt(nonce, Span(plaintext), Span(ciphertext), tag, Span(additionalData));
		else
			ccm.Encrypt(nonce, Span(plaintext), Span(ciphertext), tag, Span(additionalData));
	}

	/// <summary>
	/// Throws AuthenticationTagMismatchException when the tag does not authenticate the ciphertext.
	/// </summary>
	public void Open(byte[] nonce, Segment<byte> additionalData, Segment<byte> ciphertext, Segment<byte> tag, Segment<byte> plaintext)
	{
		// The tag segment must be TagLength bytes long.
		if (gcm != null)
			gcm.Decrypt(nonce, Span(ciphertext), Span(tag), Span(plaintext), Span(additionalData));
		else if (chaCha != null)
			chaCha.Decrypt(nonce, Span(ciphertext), Span(tag), Span(plaintext), Span(additionalData));
		else
			ccm.Decrypt(nonce, Span(ciphertext), Span(tag), Span(plaintext), Span(additionalData));
	}

	public void Dispose()
	{
		gcm?.Dispose();
		chaCha?.Dispose();
		ccm?.Dispose();
	}

	/// <summary>
	/// A default segment with a null array becomes an empty span, so empty additional data or
	/// plaintext can be passed as default.
	/// </summary>
	private static Span<byte> Span(Segment<byte> segment)
		=> segment.Array == null ? Span<byte>.Empty : new Span<byte>(segment.Array, segment.Offset, segment.Count);
}
