/*
 * Supplies the MD5 compression step for the shared block engine. Each 64-byte block is read as 16
 * little-endian words and mixed through four rounds of 16 steps, each step using one of the Round
 * helpers. The results are then added to the running state. Padding, buffering and output
 * formatting stay in BlockHashBase.
 */
using System.Security.Cryptography;
using Rebex;

internal class Md5Transform : BlockHashBase
{
	protected override void ProcessBlock(byte[] data, int offset)
	{
		// Works on copies, so the state changes only through the final additions. Those additions
		// feed the previous state forward into the next block.
		uint a = stateA;
		uint b = stateB;
		uint c = stateC;
		uint d = stateD;

		// Loads the block into wordBuffer. offset only advances locally, so the caller's value is
		// untouched.
		for (int i = 0; i < wordBuffer.Length; i++)
		{
			wordBuffer[i] = BlockHashBase.ReadUInt32LittleEndian(data, offset);
			offset += 4;
		}

		uint[] x = wordBuffer;

		// Each step updates one word, and the target rotates through a, d, c, b. This round uses
		// shifts 7, 12, 17, 22 and takes message words 0 to 15 in order.
		a = Round1(a, b, c, d, x[0], 7, 3614090360u);
		d = Round1(d, a, b, c, x[1], 12, 3905402710u);
		c = Round1(c, d, a, b, x[2], 17, 606105819u);
		b = Round1(b, c, d, a, x[3], 22, 3250441966u);
		a = Round1(a, b, c, d, x[4], 7, 4118548399u);
		d = Round1(d, a, b, c, x[5], 12, 1200080426u);
		c = Round1(c, d, a, b, x[6], 17, 2821735955u);
		b = Round1(b, c, d, a, x[7], 22, 4249261313u);
		a = Round1(a, b, c, d, x[8], 7, 1770035416u);
		d = Round1(d, a, b, c, x[9], 12, 2336552879u);
		c = Round1(c, d, a, b, x[10], 17, 4294925233u);
		b = Round1(b, c, d, a, x[11], 22, 2304563134u);
		a = Round1(a, b, c, d, x[12], 7, 1804603682u);
		d = Round1(d, a, b, c, x[13], 12, 4254626195u);
		c = Round1(c, d, a, b, x[14], 17, 2792965006u);
		b = Round1(b, c, d, a, x[15], 22, 1236535329u);

		// Round two starts at word 1 and steps by 5 modulo 16 (1, 6, 11, 0, ...), with shifts 5,
		// 9, 14, 20.
		a = Round2(a, b, c, d, x[1], 5, 4129170786u);
		d = Round2(d, a, b, c, x[6], 9, 3225465664u);
		c = Round2(c, d, a, b, x[11], 14, 643717713u);
		b = Round2(b, c, d, a, x[0], 20, 3921069994u);
		a = Round2(a, b, c, d, x[5], 5, 3593408605u);
		d = Round2(d, a, b, c, x[10], 9, 38016083u);
		c = Round2(c, d, a, b, x[15], 14, 3634488961u);
		b = Round2(b, c, d, a, x[4], 20, 3889429448u);
		a = Round2(a, b, c, d, x[9], 5, 568446438u);
		d = Round2(d, a, b, c, x[14], 9, 3275163606u);
		c = Round2(c, d, a, b, x[3], 14, 4107603335u);
		b = Round2(b, c, d, a, x[8], 20, 1163531501u);
		a = Round2(a, b, c, d, x[13], 5, 2850285829u);
		d = Round2(d, a, b, c, x[2], 9, 4243563512u);
		c = Round2(c, d, a, b, x[7], 14, 1735328473u);
		b = Round2(b, c, d, a, x[12], 20, 2368359562u);

		// Round three starts at word 5 and steps by 3 (5, 8, 11, 14, 1, ...), with shifts 4, 11,
		// 16, 23.
		a = Round3(a, b, c, d, x[5], 4, 4294588738u);
		d = Round3(d, a, b, c, x[8], 11, 2272392833u);
		c = Round3(c, d, a, b, x[11], 16, 1839030562u);
		b = Round3(b, c, d, a, x[14], 23, 4259657740u);
		a = Round3(a, b, c, d, x[1], 4, 2763975236u);
		d = Round3(d, a, b, c, x[4], 11, 1272893353u);
		c = Round3(c, d, a, b, x[7], 16, 4139469664u);
		b = Round3(b, c, d, a, x[10], 23, 3200236656u);
		a = Round3(a, b, c, d, x[13], 4, 681279174u);
		d = Round3(d, a, b, c, x[0], 11, 3936430074u);
		c = Round3(c, d, a, b, x[3], 16, 3572445317u);
		b = Round3(b, c, d, a, x[6], 23, 76029189u);
		a = Round3(a, b, c, d, x[9], 4, 3654602809u);
		d = Round3(d, a, b, c, x[12], 11, 3873151461u);
		c = Round3(c, d, a, b, x[15], 16, 530742520u);
		b = Round3(b, c, d, a, x[2], 23, 3299628645u);

		// Round four starts at word 0 and steps by 7 (0, 7, 14, 5, ...), with shifts 6, 10, 15,
		// 21.
		a = Round4(a, b, c, d, x[0], 6, 4096336452u);
		d = Round4(d, a, b, c, x[7], 10, 1126891415u);
		c = Round4(c, d, a, b, x[14], 15, 2878612391u);
		b = Round4(b, c, d, a, x[5], 21, 4237533241u);
		a = Round4(a, b, c, d, x[12], 6, 1700485571u);
		d = Round4(d, a, b, c, x[3], 10, 2399980690u);
		c = Round4(c, d, a, b, x[10], 15, 4293915773u);
		b = Round4(b, c, d, a, x[1], 21, 2240044497u);
		a = Round4(a, b, c, d, x[8], 6, 1873313359u);
		d = Round4(d, a, b, c, x[15], 10, 4264355552u);
		c = Round4(c, d, a, b, x[6], 15, 2734768916u);
		b = Round4(b, c, d, a, x[13], 21, 1309151649u);
		a = Round4(a, b, c, d, x[4], 6, 4149444226u);
		d = Round4(d, a, b, c, x[11], 10, 3174756917u);
		c = Round4(c, d, a, b, x[2], 15, 718787259u);
		b = Round4(b, c, d, a, x[9], 21, 3951481745u);

		// These additions wrap modulo 2^32, as uint arithmetic does outside a checked context.
		stateA += a;
		stateB += b;
		stateC += c;
		stateD += d;
	}

	/// <summary>
	/// Each helper mixes b, c and d, adds the mix, the message word x and the constant t to a,
	/// rotates left by s, and adds b. The helpers differ only in the mix. Here the mix takes c
	/// where b is set and d elsewhere.
	/// </summary>
	private static uint Round1(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		return b + BlockHashBase.RotateLeft(a + ((b & c) | (~b & d)) + x + t, s);
	}

	/// <summary>
	/// Takes b where d is set and c elsewhere.
	/// </summary>
	private static uint Round2(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		return b + BlockHashBase.RotateLeft(a + ((b & d) | (c & ~d)) + x + t, s);
	}

	/// <summary>
	/// Bitwise parity of the three words.
	/// </summary>
	private static uint Round3(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		return b + BlockHashBase.RotateLeft(a + (b ^ c ^ d) + x + t, s);
	}

	/// <summary>
	/// c XOR (b OR NOT d).
	/// </summary>
	private static uint Round4(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		return b + BlockHashBase.RotateLeft(a + (c ^ (b | ~d)) + x + t, s);
	}
}
