/*
 * Abstract contract for a packet transform; the shown subclasses implement either the decode
 * methods or Encrypt and throw for the other side.
 */
using System;

internal abstract class CipherEngine {
	public abstract int SequenceNumber { get; }

	public abstract int Decode(byte[] buffer, int offset, int count);

	public abstract int DecodeInto(byte[] buffer, int offset, int count);

	public abstract int DecodeSegment(ArraySegment<byte> packet, out byte[] payload);

	public abstract int Encrypt(byte[] payload, int length, byte[] output);

	public abstract int PaddingSize { get; }

	public virtual void ReleaseResources() {
	}

	public virtual void MarkStarted() {
	}
}
