using System;

internal abstract class ProtocolMessage
{
	public abstract int SequenceNumber { get; }

	public abstract int Decode(byte[] buffer, int offset, int count);

	public abstract int Encode(byte[] buffer, int offset, int count);

	public abstract int DecodeSegment(ArraySegment<byte> packet, out byte[] payload);

	public abstract int EncodeInto(byte[] payload, int length, byte[] output);

	/// <summary>
	/// Close and MarkFinished do nothing unless a subclass overrides them.
	/// </summary>
	public virtual void Close()
	{
	}
	public virtual void MarkFinished()
	{
	}

	public abstract int ExtraLength { get; }
}
