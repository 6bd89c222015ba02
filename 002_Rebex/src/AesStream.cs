/*
 * Decrypts an AES-encrypted entry and checks it with an HMAC-SHA1 tag. The header holds a salt and
 * a two-byte password check, the body is ciphertext, and the 10-byte footer holds a truncated tag.
 * The key length comes from the chosen algorithm and sets the salt length, so the header size
 * varies while the footer stays at 10 bytes. CipherStream sets the order of calls: VerifyHeader
 * derives the keys and builds the hash and cipher, DecryptBlocks hashes and decrypts each piece,
 * and VerifyFooter compares the tag once all the data has passed.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Rebex.IO.Compression;
using Rebex.Security.Cryptography;

/// <summary>
/// AES decryptor with HMAC-SHA1 authentication.
/// </summary>
class AesStream : CipherStream {

	/// <summary>
	/// Half the key length: 8, 12 or 16 bytes for 16, 24 or 32-byte keys.
	/// </summary>
	readonly int _saltLength;
	readonly int keyLength;

	IHashAlgorithm hashAlgorithm;
	ICryptoTransform aes;
	byte[] currentPassword;

	/// <summary>
	/// In read mode the header is read and the password is checked inside this constructor, so a
	/// wrong password throws here rather than on the first Read.
	/// </summary>
	internal AesStream(Stream inner, CompressionSettings mode, Rebex.IO.Compression.EncryptionAlgorithm encryption, byte[] password, long length, bool ownsInner)
		: base(inner, mode, length, ownsInner) {

		switch (encryption) {
		case Rebex.IO.Compression.EncryptionAlgorithm.Aes128:
			keyLength = 16;
			break;
		case Rebex.IO.Compression.EncryptionAlgorithm.Aes192:
			keyLength = 24;
			break;
		case Rebex.IO.Compression.EncryptionAlgorithm.Aes256:
			keyLength = 32;
			break;
		default:
			throw ArgumentHelper.vvq("algorithm", encryption, "Invalid encryption algorithm.");
		}

		// This must be set before the length check, because HeaderSize reads it. For example,
		// Aes256 gives a 16-byte salt, an 18-byte header and a 10-byte footer, so any length below
		// 28 is rejected.
		this._saltLength = keyLength / 2;

		if (length < this.HeaderSize + this.FooterSize)
			throw new CryptographicException("Encrypted data is too short.");
		
		// The password is held only until VerifyHeader derives the keys, and VerifyHeader then
		// clears it.
		this.currentPassword = password;

		// initialize the stream
		if (this.CanRead)
			this.ReadDecrypted(null, 0, 0);
	}

	protected override int HeaderSize {
		get { return this._saltLength + 2; }
	}
	protected override int FooterSize {
		get { return 10; }
	}

	/// <summary>
	/// The hash is updated with the ciphertext before it is decrypted, so the tag checked in
	/// VerifyFooter covers the encrypted bytes.
	/// </summary>
	protected override void DecryptBlocks(byte[] input, int offset, int count, byte[] output, int outOffset) {
		var hash = this.hashAlgorithm;

		hash.Update(input, offset, count);

		if (this.aes.TransformBlock(input, offset, count, output, outOffset) != count)
			throw new CryptographicException("Decryption failed.");
	}
	protected override void VerifyHeader(byte[] data, int offset, int length) {
		if (length != this.HeaderSize)
			throw new InvalidOperationException("Header data has invalid length.");

		var salt = new byte[this._saltLength];

		byte[] key, hmacKey, verificationValue;
		{
			Array.Copy(data, 0, salt, 0, this._saltLength);

			// The three GetBytes calls read from one continuous output stream, so their order
			// decides which bytes become the key, the HMAC key and the check value; reordering
			// them changes all three.
			var derive = new Rfc2898DeriveBytes(this.currentPassword, salt, 1000);
			key = derive.GetBytes(this.keyLength);
			hmacKey = derive.GetBytes(this.keyLength);
			verificationValue = derive.GetBytes(2);

			// Only two check bytes are compared here, so about one wrong password in 65536 gets
			// past this point and is left to the tag comparison in VerifyFooter.
			if (data[this._saltLength + 0] != verificationValue[0] || data[this._saltLength + 1] != verificationValue[1])
				throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");
		}

		var hmacHashAlgorithm = new HashProvider(HashingAlgorithmId.SHA1);
		hmacHashAlgorithm.xbn = SignatureMode.Encoded2;
		hmacHashAlgorithm.frr(hmacKey);
		hashAlgorithm = hmacHashAlgorithm.frz();

		aes = new yik(key, 16);
		this.currentPassword = null;
	}

	protected override void VerifyFooter(byte[] data, int offset, int length) {
		if (length != this.FooterSize)
			throw new InvalidOperationException("Footer data has invalid length.");

		// Only the first 10 bytes of the computed tag are compared with the footer.
		var mac = this.hashAlgorithm.Finish2();

		if (mac.Length < 10)
			throw new CryptographicException("Cannot retrieve MAC.");

		for (var i = 0; i < 10; i++) {
			if (mac[i] != data[i])
				throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");
		}
	}

	protected override void ReleaseResources() {
		// VerifyHeader creates aes and hashAlgorithm together, so a null aes means the header was
		// never verified and neither object needs disposing.
		if (this.aes != null) {
			this.aes.Dispose();
			this.hashAlgorithm.Dispose();
		}

		base.ReleaseResources();
	}
}
