/*
 * Builds outgoing SSH packets for a cipher with a separate MAC. The payload is compressed and
 * framed with a length, a padding-length byte and random padding. The MAC is taken over the
 * plaintext, and then the packet is encrypted in place while the MAC stays after it unencrypted.
 * In CBC mode, each call first writes an ignore packet ahead of the real one in the same output.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;

internal class EncryptingTransform : CompressingTransform {
	private readonly ICryptoTransform _cipher;
	private readonly int _blockSize;
	private readonly int _macSize;
	private readonly byte[] _ignorePacket;

	public EncryptingTransform(CipherEngine previous, IHashAlgorithm mac, ICryptoTransform cipher, CipherMode mode, int? compressionLevel) : base(previous, mac, compressionLevel) {
		if (mode == CipherMode.CBC) {
			// Payload byte 2 is the SSH_MSG_IGNORE message number, and the four zero bytes after
			// it encode an empty string.
			_ignorePacket = new byte[5];
			_ignorePacket[0] = 2;
		}
		_cipher = cipher;
		_macSize = mac.HashSize / 8;
		// A block size of at least 8 keeps framing to SSH's minimum alignment even when the cipher
		// reports a smaller block.
		_blockSize = Math.Max(_cipher.InputBlockSize, 8);
	}

	public override int Encrypt(byte[] payload, int length, byte[] output) {
		int offset = 0;
		if (_ignorePacket != null)
			offset = EncryptPacket(_ignorePacket, 5, output, offset);
		return EncryptPacket(payload, length, output, offset);
	}

	private int EncryptPacket(byte[] payload, int length, byte[] output, int outputOffset) {
		length = CompressPacket(payload, length, output, outputOffset);
		int packetSize = FramePacket(output, outputOffset, length);
		// The MAC covers the unencrypted packet, so it must be computed before the in-place
		// TransformBlock below.
		ReceivePacket(output, outputOffset, packetSize).CopyTo(output, outputOffset + packetSize);
		_cipher.TransformBlock(output, outputOffset, packetSize, output, outputOffset);
		return outputOffset + packetSize + _macSize;
	}

	private int FramePacket(byte[] buffer, int offset, int payloadLength) {
		// This rounds payload + 5 up to a block multiple. With payload 10 and block size 16,
		// packetSize is 16 and padding is 1. Since that is under 4, packetSize becomes 32, padding
		// becomes 17 and packet_length becomes 28.
		int packetSize = ((payloadLength + 5 - 1) / _blockSize + 1) * _blockSize;
		int paddingLength = packetSize - payloadLength - 5;
		if (paddingLength < 4) {
			packetSize += _blockSize;
			paddingLength += _blockSize;
		}

		int packetLength = payloadLength + paddingLength + 1;
		// packet_length must fit in 16777215. Anything longer is refused before any bytes are
		// written.
		if (packetLength > 16777215)
			throw new SshException(SshErrorCode.PacketTooLong, StringFormatter.Format(ErrorMessages.PacketTooLongSendError, new object[] { packetLength }));

		BufferUtil.WriteUInt32(buffer, offset, packetLength);
		buffer[offset + 4] = (byte)paddingLength;
		TlsCryptoUtils.FillRandom(buffer, offset + payloadLength + 5, paddingLength);
		return packetSize;
	}

	public override void ReleaseResources() {
		_cipher.Dispose();
		base.ReleaseResources();
	}
}
