/*
 * Base for incoming transforms that copy the payload from offset 5 of a packet into a reusable
 * buffer, inflating it when decompression is active. The returned payload array is that shared
 * buffer, so only the returned count of bytes is meaningful. Those bytes hold only until the next
 * call.
 */
using System;
using Rebex.Net;

internal abstract class DecompressingTransform : StreamTransformBase {
	private readonly DeflateCodec _decompressor;
	private bool _decompressionActive;
	private byte[] _buffer = new byte[0];
	private bool _headerSkipped;

	public DecompressingTransform(CipherEngine previous, IHashAlgorithm mac, bool useCompression) : base(previous, mac) {
		if (useCompression) {
			_decompressor = new DeflateCodec();
			var previousTransform = previous as DecompressingTransform;
			if (previousTransform != null)
				_decompressionActive = previousTransform._decompressionActive;
		}
	}

	public override void MarkStarted() {
		if (_decompressor != null)
			_decompressionActive = true;
	}

	protected int DecompressPacket(ArraySegment<byte> packet, out byte[] payload, int length) {
		if (!_decompressionActive) {
			if (_buffer.Length < length)
				_buffer = new byte[(length + 8191) & -4096];
			Array.Copy(packet.Array, packet.Offset + 5, _buffer, 0, length);
			payload = _buffer;
			return length;
		}

		try {
			if (!_headerSkipped) {
				// The first compressed packet begins with the two-byte zlib header, which is
				// skipped and subtracted from the length.
				_decompressor.SetInput(packet.Array, packet.Offset + 7, length - 2, ReadFlags.PartialFlush);
				_headerSkipped = true;
			} else {
				_decompressor.SetInput(packet.Array, packet.Offset + 5, length, ReadFlags.PartialFlush);
			}

			int total = 0;
			while (true) {
				total += _decompressor.Process(_buffer, total, _buffer.Length - total);
				if (_decompressor.Status == CompressionLevel.NeedsInput) {
					payload = _buffer;
					return total;
				}

				// A full buffer may leave output pending, so it grows and the loop runs again. The
				// buffer starts empty, so (0 + 8191) & -4096 gives a first size of 4096.
				if (total == _buffer.Length) {
					var previousBuffer = _buffer;
					_buffer = new byte[(total + 8191) & -4096];
					Array.Copy(previousBuffer, 0, _buffer, 0, total);
				}
			}
		} catch (Exception ex) {
			throw new SshException(SshErrorCode.DecompressionFailed, ErrorMessages.DecompressionFailedError, ex);
		}
	}

	public override int Encrypt(byte[] payload, int length, byte[] output) => throw new NotSupportedException();
}
