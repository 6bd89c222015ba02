using System;

/// <summary>
/// Packet framing before the first key exchange: no cipher, no MAC, no compression.
/// </summary>
internal class PlainPacketCodec : ProtocolMessage
{
	// Sequence number of the last packet sent or received; the first packet gets 0.
	private int sequenceNumber = -1;

	public override int SequenceNumber => sequenceNumber;

	public override int ExtraLength => 8;

	// Nothing to decrypt; the bytes are already plain.
	public override int Decode(byte[] buffer, int offset, int count) => count;

	// Returns the length of the whole packet including its length field.
	public override int Encode(byte[] buffer, int offset, int count)
		=> (int)(((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3]) + 4;

	public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload)
	{
		sequenceNumber++;
		return CipherTransform.ExtractPayload(packet.Array, packet.Offset, packet.Count, out payload);
	}

	public override int EncodeInto(byte[] payload, int length, byte[] output)
	{
		sequenceNumber++;
		return CipherTransform.Frame(payload, length, output, 8, false);
	}
}
