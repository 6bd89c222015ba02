/*
 * Supplies another compression step for the shared engine. Each 64-byte block is read as 16
 * little-endian words and mixed through three rounds of 16 steps, and the results are added into
 * the four-word state. Unlike Md5Transform, the steps add no per-step constant and do not add b
 * after rotating. Rounds two and three each add one fixed constant.
 */
using System.Security.Cryptography;
using Rebex;

internal class Sha1Transform : BlockHashBase
{
	protected override void ProcessBlock(byte[] data, int offset)
	{
		uint a = stateA;
		uint b = stateB;
		uint c = stateC;
		uint d = stateD;

		for (int i = 0; i < wordBuffer.Length; i++)
		{
			wordBuffer[i] = BlockHashBase.ReadUInt32LittleEndian(data, offset);
			offset += 4;
		}

		uint[] x = wordBuffer;

		// Round one takes message words 0 to 15 in order, with shifts cycling 3, 7, 11, 19.
		a = Round1(a, b, c, d, x[0], 3);
		d = Round1(d, a, b, c, x[1], 7);
		c = Round1(c, d, a, b, x[2], 11);
		b = Round1(b, c, d, a, x[3], 19);
		a = Round1(a, b, c, d, x[4], 3);
		d = Round1(d, a, b, c, x[5], 7);
		c = Round1(c, d, a, b, x[6], 11);
		b = Round1(b, c, d, a, x[7], 19);
		a = Round1(a, b, c, d, x[8], 3);
		d = Round1(d, a, b, c, x[9], 7);
		c = Round1(c, d, a, b, x[10], 11);
		b = Round1(b, c, d, a, x[11], 19);
		a = Round1(a, b, c, d, x[12], 3);
		d = Round1(d, a, b, c, x[13], 7);
		c = Round1(c, d, a, b, x[14], 11);
		b = Round1(b, c, d, a, x[15], 19);

		// Round two reads the words column by column from a 4x4 grid (0, 4, 8, 12, 1, 5, ...),
		// with shifts 3, 5, 9, 13.
		a = Round2(a, b, c, d, x[0], 3);
		d = Round2(d, a, b, c, x[4], 5);
		c = Round2(c, d, a, b, x[8], 9);
		b = Round2(b, c, d, a, x[12], 13);
		a = Round2(a, b, c, d, x[1], 3);
		d = Round2(d, a, b, c, x[5], 5);
		c = Round2(c, d, a, b, x[9], 9);
		b = Round2(b, c, d, a, x[13], 13);
		a = Round2(a, b, c, d, x[2], 3);
		d = Round2(d, a, b, c, x[6], 5);
		c = Round2(c, d, a, b, x[10], 9);
		b = Round2(b, c, d, a, x[14], 13);
		a = Round2(a, b, c, d, x[3], 3);
		d = Round2(d, a, b, c, x[7], 5);
		c = Round2(c, d, a, b, x[11], 9);
		b = Round2(b, c, d, a, x[15], 13);

		// Round three uses the order 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, and so on, with shifts 3, 9,
		// 11, 15.
		a = Round3(a, b, c, d, x[0], 3);
		d = Round3(d, a, b, c, x[8], 9);
		c = Round3(c, d, a, b, x[4], 11);
		b = Round3(b, c, d, a, x[12], 15);
		a = Round3(a, b, c, d, x[2], 3);
		d = Round3(d, a, b, c, x[10], 9);
		c = Round3(c, d, a, b, x[6], 11);
		b = Round3(b, c, d, a, x[14], 15);
		a = Round3(a, b, c, d, x[1], 3);
		d = Round3(d, a, b, c, x[9], 9);
		c = Round3(c, d, a, b, x[5], 11);
		b = Round3(b, c, d, a, x[13], 15);
		a = Round3(a, b, c, d, x[3], 3);
		d = Round3(d, a, b, c, x[11], 9);
		c = Round3(c, d, a, b, x[7], 11);
		b = Round3(b, c, d, a, x[15], 15);

		stateA += a;
		stateB += b;
		stateC += c;
		stateD += d;
	}

	/// <summary>
	/// Takes c where b is set and d elsewhere, and adds nothing beyond a and x before rotating.
	/// </summary>
	private static uint Round1(uint a, uint b, uint c, uint d, uint x, int s)
	{
		return BlockHashBase.RotateLeft(a + ((b & c) | (~b & d)) + x, s);
	}

	/// <summary>
	/// Majority function: a result bit is set when at least two of b, c and d have it set.
	/// </summary>
	private static uint Round2(uint a, uint b, uint c, uint d, uint x, int s)
	{
		return BlockHashBase.RotateLeft(a + ((b & c) | (b & d) | (c & d)) + x + 1518500249u, s);
	}

	/// <summary>
	/// Bitwise parity of b, c and d, plus a fixed constant.
	/// </summary>
	private static uint Round3(uint a, uint b, uint c, uint d, uint x, int s)
	{
		return BlockHashBase.RotateLeft(a + (b ^ c ^ d) + x + 1859775393u, s);
	}
}
