/*
 * Base for streams that process one encrypted entry laid out as header, data and footer, with the
 * total byte count known in advance. Subclasses supply the header and footer sizes and the verify
 * and block steps; this class runs them in order through the Header, Data, Footer and Done states.
 * Reading takes the header and footer whole through ReadFully and the data in pieces of up to 512
 * bytes. Writing accepts the same layout in pieces of any size and buffers the header and footer
 * until they are full. Read accepts only mode usw and Write only usx.
 */
using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Incremental decryptor of encrypted entry data.
/// </summary>
abstract class CipherStream : LeaveOpenStream {
	enum StreamState { Header, Data, Footer, Done }

	readonly CompressionSettings mode;

	protected abstract int HeaderSize { get; }
	protected abstract int FooterSize { get; }

	readonly byte[] _directBuffer;
	/// <summary>
	/// This starts as the whole entry length. Once the header is processed, the header and footer
	/// sizes are subtracted, so from then on it counts only the data bytes still to pass.
	/// </summary>
	long bytesRemaining;

	byte[] headerBuffer;
	byte[] footerBuffer;
	/// <summary>
	/// The header and footer count as complete when their position equals their buffer length.
	/// </summary>
	int headerPosition;
	int footerPosition;

	StreamState state;

	protected CipherStream(Stream inner, CompressionSettings mode, long length, bool ownsInner)
		: base(inner, ownsInner) {

		if (inner == null)
			throw new ArgumentNullException("inner", "Stream cannot be null.");

		// Only values from usw to usx are accepted.
		if (mode < CompressionSettings.usw || mode > CompressionSettings.usx)
			throw ArgumentHelper.vvq("mode", mode, "Specified mode is invalid.");
		this.mode = mode;

		// This staging buffer caps each data step at 512 bytes.
		this._directBuffer = new byte[512];
		this.bytesRemaining = length;
	}

	protected void ReadFully(byte[] buffer, int offset, int length) {
		// Throws when the inner stream ends before length bytes arrive, so a truncated entry fails
		// here instead of producing a short header or footer.
		if (BinaryCodec.dqd(this.cfe, buffer, offset, length) < length)
			throw new CryptographicException("Not enough data within the encrypted stream.");
	}

	protected abstract void DecryptBlocks(byte[] input, int offset, int length, byte[] output, int outOffset);

	void ProcessHeader() {
		this.VerifyHeader(this.headerBuffer, 0, this.headerBuffer.Length);
		this.state = StreamState.Data;
	}
	void ProcessFooter() {
		this.VerifyFooter(this.footerBuffer, 0, this.footerBuffer.Length);
		this.state = StreamState.Done;
	}

	protected abstract void VerifyHeader(byte[] data, int offset, int length);
	protected abstract void VerifyFooter(byte[] data, int offset, int length);

	void AllocateAndReadHeaderBuffer2() {
		this.headerBuffer = new byte[this.HeaderSize];
		this.ReadFully(this.headerBuffer, 0, this.headerBuffer.Length);
		// The buffer is marked full so the header state matches what the write path reaches.
		this.headerPosition = this.headerBuffer.Length;
	}
	void AllocateAndReadFooterBuffer2() {
		this.footerBuffer = new byte[this.FooterSize];
		this.ReadFully(this.footerBuffer, 0, footerBuffer.Length);
		this.footerPosition = this.footerBuffer.Length;
	}

	/// <summary>
	/// Copies as much of the caller's data as the header still needs and returns that count, so the
	/// caller can treat the remainder as data.
	/// </summary>
	int FillHeaderBuffer(byte[] buffer, int offset, int length) {
		if (this.headerBuffer == null)
			this.headerBuffer = new byte[this.HeaderSize];

		var bytesAvailable = Math.Min(this.headerBuffer.Length - this.headerPosition, length);

		Array.Copy(buffer, offset, this.headerBuffer, this.headerPosition, bytesAvailable);
		this.headerPosition += bytesAvailable;

		return bytesAvailable;
	}
	int FillFooterBuffer(byte[] buffer, int offset, int length) {
		if (this.footerBuffer == null)
			this.footerBuffer = new byte[this.FooterSize];

		var bytesAvailable = Math.Min(this.footerBuffer.Length - this.footerPosition, length);

		Array.Copy(buffer, offset, this.footerBuffer, this.footerPosition, bytesAvailable);
		this.footerPosition += bytesAvailable;

		return bytesAvailable;
	}

	/// <summary>
	/// Calls ReadDecrypted repeatedly until count bytes are delivered or the footer has been
	/// verified; a count of 0 returns 0 without reading.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count) {
		this.gkh();

		if (this.mode != CompressionSettings.usw)
			throw new NotSupportedException("The stream is not opened for reading.");

		if (buffer == null)
			throw new ArgumentNullException("buffer", "Output buffer cannot be null.");
		if (offset < 0 || offset > buffer.Length)
			throw ArgumentHelper.vvq("offset", offset, "Offset is outside the bounds of an array.");
		if (count < 0 || offset + count > buffer.Length)
			throw new ArgumentException("Count is outside the bounds of an array.", "count");

		var totalBytesRead = 0;
		while (count > 0 && this.state != StreamState.Done) {
			var bytesReadFromStream = this.ReadDecrypted(buffer, offset, count);
			count -= bytesReadFromStream;
			offset += bytesReadFromStream;
			totalBytesRead += bytesReadFromStream;
		}

		return totalBytesRead;
	}
	/// <summary>
	/// Performs one step of the state machine and returns the number of decrypted bytes written to
	/// outputBuffer, which is 0 after the header step. The call that uses up the data also reads
	/// and verifies the footer, so it throws instead of returning the last bytes if that check
	/// fails. For example, a 40-byte entry with a 10-byte header and a 10-byte footer leaves 20
	/// data bytes, and a Read of 512 returns those 20 after the footer check.
	/// </summary>
	protected int ReadDecrypted(byte[] outputBuffer, int outputOffset, int outputCount) {

		int read = 0;
		switch (this.state) {
		case StreamState.Header:
			this.AllocateAndReadHeaderBuffer2();
			this.ProcessHeader();
			// With no data bytes, this step goes straight on to the footer.
			this.bytesRemaining -= this.HeaderSize + this.FooterSize;
			if (this.bytesRemaining != 0)
				return read;
			this.state = StreamState.Footer;
			break;

		case StreamState.Data:
			// Capped by the 512-byte staging buffer and by bytesRemaining, so a read never reaches
			// into the footer.
			read = (int)Math.Min(Math.Min(outputCount, this._directBuffer.Length), this.bytesRemaining);
			read = base.Read(this._directBuffer, 0, read);
			// A zero read means the inner stream ended even though bytesRemaining says data is
			// still left.
			if (read <= 0)
				throw new CryptographicException("Not enough data within the encrypted stream.");

			this.DecryptBlocks(this._directBuffer, 0, read, outputBuffer, outputOffset);

			this.bytesRemaining -= read;
			if (this.bytesRemaining != 0)
				return read;
			this.state = StreamState.Footer;
			break;

		case StreamState.Footer:
			break;

		default:
			// Done: nothing more to return.
			return read;
		}

		this.AllocateAndReadFooterBuffer2();
		this.ProcessFooter();
		return read;
	}

	/// <summary>
	/// Accepts the entry in pieces of any size. Each loop pass consumes what the current state can
	/// take, so one call may complete the header, pass data and fill the footer.
	/// </summary>
	public override void Write(byte[] buffer, int offset, int count) {
		this.gkh();

		if (this.mode != CompressionSettings.usx)
			throw new NotSupportedException("The stream is not opened for writing.");

		if (buffer == null)
			throw new ArgumentNullException("buffer", "Input buffer cannot be null.");
		if (offset < 0 || offset > buffer.Length)
			throw ArgumentHelper.vvq("offset", offset, "Offset is outside the bounds of an array.");
		if (count < 0 || offset + count > buffer.Length)
			throw new ArgumentException("Count is outside the bounds of an array.", "count");

		if (count == 0)
			return;

		while (count > 0) {
			int written;
			switch (this.state) {
			case StreamState.Header:
				written = this.FillHeaderBuffer(buffer, offset, count);
				count -= written;
				offset += written;

				if (this.headerPosition == this.headerBuffer.Length) {
					this.ProcessHeader();
					this.bytesRemaining -= this.HeaderSize + this.FooterSize;
				}

				if (this.bytesRemaining == 0)
					this.state = StreamState.Footer;
				break;

			case StreamState.Data:
				// Capped by the staging buffer and by the data left, so footer bytes arriving in
				// the same call are not treated as data.
				written = (int)Math.Min(Math.Min(count, this._directBuffer.Length), this.bytesRemaining);
				this.DecryptBlocks(buffer, offset, written, this._directBuffer, 0);
				base.Write(this._directBuffer, 0, written);

				count -= written;
				this.bytesRemaining -= written;
				offset += written;

				if (this.bytesRemaining == 0)
					this.state = StreamState.Footer;
				break;

			case StreamState.Footer:
				written = this.FillFooterBuffer(buffer, offset, count);
				count -= written;

				if (this.footerPosition == this.footerBuffer.Length)
					this.ProcessFooter();
				break;

			// Any bytes that arrive after the footer are rejected.
			case StreamState.Done:
				throw new InvalidOperationException("Unable to accept more data because the encrypted data has already ended.");
			}
		}
	}

	public override void Flush() {
		this.gkh();
		// In read mode there is nothing to flush.
		if (this.mode == CompressionSettings.usx)
			base.Flush();
	}

	public override bool CanRead {
		get { return base.CanRead && this.mode == CompressionSettings.usw; }
	}
	public override bool CanSeek {
		get {
			this.gkh();
			return false;
		}
	}
	public override bool CanWrite {
		get { return base.CanWrite && this.mode == CompressionSettings.usx; }
	}
	/// <summary>
	/// The stream is forward-only, so Length, Position, Seek and SetLength are all unsupported.
	/// </summary>
	public override long Length {
		get { throw new NotSupportedException(); }
	}
	public override long Position {
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}
	public override long Seek(long offset, SeekOrigin origin) {
		throw new NotSupportedException();
	}
	public override void SetLength(long value) {
		throw new NotSupportedException();
	}
}
