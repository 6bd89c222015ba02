/*
 * Builds a per-record nonce from an IV-sized buffer. The 64-bit sequence number is written
 * big-endian into the last 8 bytes, the bytes before it are zeroed, and the whole buffer is XOR-ed
 * with the current IV. When no output buffer is given, a new one the length of the IV is
 * allocated.
 */
using System;

internal static class IvCounterHelper
{
	public static DataBuffer<byte> ComputeCounterIv(DataBuffer<byte> currentIv, DataBuffer<byte> outputBuffer, ulong sequenceNumber)
	{
		if (currentIv.IsNull || currentIv.Count < 8) throw new ArgumentException("currentIv");
		if (outputBuffer.IsNull) outputBuffer = (DataBuffer<byte>)new byte[currentIv.Count];

		var word = outputBuffer.Slice(outputBuffer.Count - 8);
		int scratch;

		// Store sequence number in buffer
		WriteToBuffer(sequenceNumber, word);

		scratch = outputBuffer.Count - word.Count;

		// Zero out beginning bytes
		BufferUtil2.ClearBuffer(outputBuffer.Slice(0, scratch));

		// XOR IV with buffer
		BitUtils.Xor(currentIv, outputBuffer, outputBuffer);

		// For example, a 12-byte IV with sequence number 1 gives the IV unchanged except that its
		// last byte is XOR-ed with 1.
		return outputBuffer;
	}

	private static void WriteToBuffer(ulong number, DataBuffer<byte> buffer)
	{
		buffer[0] = (byte) (number >> 56);
		buffer[1] = (byte) (number >> 48);
		buffer[2] = (byte) (number >> 40);
		buffer[3] = (byte) (number >> 32);
		buffer[4] = (byte) (number >> 24);
		buffer[5] = (byte) (number >> 16);
		buffer[6] = (byte) (number >> 8);
		buffer[7] = (byte) (number);
	}

	/// <summary>
	/// Right-aligns p_value in a new buffer of the template's length, with zero bytes in front. For
	/// example, a 4-byte template and the value {0xAB} give {0, 0, 0, 0xAB}.
	/// </summary>
	private static DataBuffer<byte> PadToLength(DataBuffer<byte> p_template, DataBuffer<byte> p_value)
	{
		var targetLength = p_template.Count;
		var valueLength = p_value.Count;

		if (targetLength == valueLength)
			return p_value;

		var offset = targetLength - valueLength;
		var outBuf = new byte[targetLength];

		p_value.CopyTo(ArrayExtensions2.FromOffset(outBuf, offset));

		var prefix = ArrayExtensions2.Slice(outBuf, 0, offset);
		for (var i = 0; i < prefix.Count; i++)
			prefix[i] = 0;

		return (DataBuffer<byte>)outBuf;
	}
}
