/*
 * Builds outgoing packets for the SSH ChaCha20/Poly1305 scheme. After compression and padding, the
 * 4-byte length is encrypted with the second key half. The body is encrypted with the first half,
 * starting at block counter 1. A Poly1305 tag keyed from block 0 of the first half covers both
 * parts.
 */
using System;

internal class AuthenticatedEncryptionTransform : CompressingTransform {
	private readonly byte[] _headerKey;
	private readonly byte[] _mainKey;
	private readonly byte[] _nonce;
	private readonly byte[] _polyKey;

	public AuthenticatedEncryptionTransform(CipherEngine previous, byte[] key, int? compressionLevel) : base(previous, null, compressionLevel) {
		_headerKey = new byte[32];
		_mainKey = new byte[32];
		Array.Copy(key, 32, _headerKey, 0, 32);
		Array.Copy(key, 0, _mainKey, 0, 32);
		_nonce = new byte[12];
		_polyKey = new byte[32];
	}

	public override int Encrypt(byte[] payload, int length, byte[] output) {
		length = CompressPacket(payload, length, output, 0);
		// Padding makes length + padding + 1 a multiple of 8 with at least 4 bytes of padding.
		// Length 10 gives 15 - 10 = 5, for a total of 16. Length 13 gives 2, which is raised to
		// 10, for a total of 24.
		int paddingLength = (length | 7) - length;
		if (paddingLength < 4)
			paddingLength += 8;
		AdvanceSequence();

		BufferUtil.WriteUInt64(_nonce, 4, SequenceNumber);
		BufferUtil.WriteUInt32(output, 0, length + paddingLength + 1);
		using (var headerCipher = new ChaCha20Transform(_headerKey, _nonce, 0))
			headerCipher.TransformFinalBlock(output, 0, 4, output, 0);
		output[4] = (byte)paddingLength;
		TlsCryptoUtils.FillRandom(output, length + 5, paddingLength);
		length += paddingLength + 1;

		using (var mainCipher = new ChaCha20Transform(_mainKey, _nonce, 1))
			mainCipher.TransformFinalBlock(output, 4, length, output, 4);

		Array.Clear(_polyKey, 0, _polyKey.Length);
		using (var keyCipher = new ChaCha20Transform(_mainKey, _nonce, 0))
			keyCipher.TransformFinalBlock(_polyKey, 0, 32, _polyKey, 0);

		byte[] tag;
		using (var poly = new Poly1305(_polyKey)) {
			poly.Update(output, 0, length + 4);
			tag = poly.Finish2();
		}
		tag.CopyTo(output, length + 4);
		// The result counts the encrypted length field, the padding-length byte, the payload, the
		// padding and the 16-byte tag.
		return length + 4 + 16;
	}
}
