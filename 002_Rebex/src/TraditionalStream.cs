/*
 * Decrypts an entry in the traditional zip scheme: a 12-byte encrypted header followed by the
 * data, with no footer. The header goes through the same cipher before any data. Its last
 * decrypted byte must match the high byte of the entry's CRC-32, which serves as the password
 * check. In read mode the constructor reads and checks the header at once, so a wrong password
 * fails when the stream is created.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Rebex.IO.Compression;
using Rebex.Security.Cryptography;

/// <summary>
/// Traditional zip decryptor.
/// </summary>
class TraditionalStream : CipherStream {

	ICryptoTransform cipher;
	uint _crc32;

	internal TraditionalStream(Stream inner, CompressionSettings mode, byte[] password, long length, uint crc32, bool ownsInner)
		: base(inner, mode, length, ownsInner) {

		// HeaderSize is fixed at 12, so anything shorter than 12 bytes cannot hold a header.
		if (length < this.HeaderSize + this.FooterSize)
			throw new CryptographicException("Encrypted data is too short.");

		this.cipher = new ZipCryptoDecryptor(password);
		this._crc32 = crc32;

		// initialize the stream
		if (this.CanRead)
			this.ReadDecrypted(null, 0, 0);
	}

	protected override int HeaderSize {
		get { return 12; }
	}
	protected override int FooterSize {
		get { return 0; }
	}

	protected override void DecryptBlocks(byte[] input, int offset, int count, byte[] output, int outOffset) {
		if (this.cipher.TransformBlock(input, offset, count, output, outOffset) != count)
			throw new CryptographicException("Decryption failed.");
	}

	protected override void VerifyHeader(byte[] data, int offset, int length) {
		if (length != this.HeaderSize)
			throw new InvalidOperationException("Header data has invalid length.");

		// The header is decrypted in place, so its bytes pass through the cipher ahead of the data
		// bytes.
		this.DecryptBlocks(data, 0, length, data, 0);

		// For example, a CRC of 0x1A2B3C4D requires 0x1A as the last decrypted header byte. A
		// single check byte lets about one wrong password in 256 through.
		if (((byte)(this._crc32 >> 24)) != data[11]) {
			throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");
		}
	}

	/// <summary>
	/// There is no footer, so only a length of 0 is accepted.
	/// </summary>
	protected override void VerifyFooter(byte[] data, int offset, int length) {
		if (length != FooterSize)
			throw new InvalidOperationException("Footer data has invalid length.");
	}

	protected override void ReleaseResources() {
		if (this.cipher != null)
			this.cipher.Dispose();

		base.ReleaseResources();
	}
}
