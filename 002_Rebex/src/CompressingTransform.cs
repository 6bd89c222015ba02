/*
 * Base for outgoing transforms that place a payload at offset 5 of the output, leaving room for
 * the 4-byte packet length and the padding-length byte. It can zlib-compress the payload first. A
 * compressor is built only when a level is given. It runs only after MarkStarted, or when the
 * previous transform in the chain already had compression running. The decode methods are
 * unsupported.
 */
using System;
using Rebex.Net;

internal abstract class CompressingTransform : StreamTransformBase {
	private readonly InputChunk _compressor;
	private bool _compressionActive;
	private bool _headerWritten;

	public CompressingTransform(CipherEngine previous, IHashAlgorithm mac, int? compressionLevel) : base(previous, mac) {
		if (compressionLevel.HasValue) {
			_compressor = new InputChunk(compressionLevel.Value);
			// Carrying the active flag over keeps compression running when this transform replaces
			// one that had already started it.
			var previousTransform = previous as CompressingTransform;
			if (previousTransform != null)
				_compressionActive = previousTransform._compressionActive;
		}
	}

	public override int PaddingSize => 0;

	public override void MarkStarted() {
		if (_compressor != null)
			_compressionActive = true;
	}

	public override int Decode(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override int DecodeInto(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload) => throw new NotSupportedException();

	protected int CompressPacket(byte[] payload, int length, byte[] output, int outputOffset) {
		if (!_compressionActive) {
			Array.Copy(payload, 0, output, outputOffset + 5, length);
			return length;
		}

		try {
			_compressor.SetInput(payload, 0, length, ReadFlags.SyncFlush);
			if (!_headerWritten) {
				// 0x78 0x9C is the two-byte zlib stream header. It is written once, before the
				// first compressed data, and the returned length includes it.
				output[outputOffset + 5] = 0x78;
				output[outputOffset + 6] = 0x9C;
				length = _compressor.Process(output, outputOffset + 7, output.Length - 7 - outputOffset);
				length += 2;
				_headerWritten = true;
			} else {
				length = _compressor.Process(output, outputOffset + 5, output.Length - 5 - outputOffset);
			}

			// Any status other than NeedsInput means the sync-flushed output did not fit in the
			// space left in output.
			if (_compressor.Status != CompressionLevel.NeedsInput)
				throw new SshException(SshErrorCode.CompressionFailed, ErrorMessages.CompressionFailedError, new InvalidOperationException("Compressed block size too long."));
		} catch (Exception ex) {
			// Every failure, including the size check above, is rethrown as an SshException with
			// CompressionFailed.
			throw new SshException(SshErrorCode.CompressionFailed, ErrorMessages.CompressionFailedError, ex);
		}

		return length;
	}
}
