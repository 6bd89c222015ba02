using System;

/// <summary>
/// Little-endian conversion between bytes and 32-bit words, as Poly1305 reads its key and blocks
/// and writes its tag (RFC 8439 section 2.5).
/// </summary>
internal static class Poly1305Encoding
{
	/// <summary>
	/// Reads count bytes at the offset into new words.
	/// </summary>
	public static uint[] ToWords(byte[] buffer, int offset, int count)
	{
		uint[] words = new uint[(count + 3) / 4];
		ReadWords(buffer, offset, count, words);
		return words;
	}

	/// <summary>
	/// Reads count bytes at the offset into the words, a short last word taking the low bytes.
	/// </summary>
	public static void ReadWords(byte[] buffer, int offset, int count, uint[] words)
	{
		for (int i = 0; i < count; i++)
		{
			words[i / 4] |= (uint)buffer[offset + i] << (8 * (i % 4));
		}
	}

	/// <summary>
	/// Writes the low count bytes of the words to the buffer at the offset.
	/// </summary>
	public static void WriteWords(uint[] words, byte[] buffer, int offset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			buffer[offset + i] = (byte)(words[i / 4] >> (8 * (i % 4)));
		}
	}

	/// <summary>
	/// Writes the words from the word index on until the output is full.
	/// </summary>
	public static void WriteWords(uint[] words, int index, byte[] output)
	{
		for (int i = 0; i < output.Length; i++)
		{
			output[i] = (byte)(words[index + i / 4] >> (8 * (i % 4)));
		}
	}
}
