/// <summary>
/// MD5 block transform operating on the state kept by <see cref="BlockHashBase"/>.
/// </summary>
internal class Md5Transform : BlockHashBase
{
	/// <summary>
	/// Processes one 64-byte block starting at the specified offset.
	/// </summary>
	/// <param name="block">Input data.</param>
	/// <param name="offset">Offset of the block in the input data.</param>
	protected override void ProcessBlock(byte[] block, int offset)
	{
		// Working copies of the four state words. The fields keep their previous values through
		// all four rounds and take in this block's result only at the end.
		uint a = jcy;
		uint b = jcz;
		uint c = jda;
		uint d = jdb;

		// Each pass reads one word from 4 bytes at offset and advances by 4. x[15] is indexed
		// below, so jdc holds at least 16 words and block needs 64 bytes from offset.
		for (int i = 0; i < jdc.Length; i++)
		{
			jdc[i] = BlockHashBase.cvq(block, offset);
			offset += 4;
		}

		// Aliases the same array, so x[i] reads the words just filled into jdc.
		uint[] x = jdc;

		// round 1
		a = FF(a, b, c, d, x[0], 7, 3614090360u);
		// The roles rotate by one position on each step, updating a, d, c and b in turn with
		// shifts 7, 12, 17 and 22 repeating.
		d = FF(d, a, b, c, x[1], 12, 3905402710u);
		c = FF(c, d, a, b, x[2], 17, 606105819u);
		b = FF(b, c, d, a, x[3], 22, 3250441966u);
		a = FF(a, b, c, d, x[4], 7, 4118548399u);
		d = FF(d, a, b, c, x[5], 12, 1200080426u);
		c = FF(c, d, a, b, x[6], 17, 2821735955u);
		b = FF(b, c, d, a, x[7], 22, 4249261313u);
		a = FF(a, b, c, d, x[8], 7, 1770035416u);
		d = FF(d, a, b, c, x[9], 12, 2336552879u);
		c = FF(c, d, a, b, x[10], 17, 4294925233u);
		b = FF(b, c, d, a, x[11], 22, 2304563134u);
		a = FF(a, b, c, d, x[12], 7, 1804603682u);
		d = FF(d, a, b, c, x[13], 12, 4254626195u);
		c = FF(c, d, a, b, x[14], 17, 2792965006u);
		b = FF(b, c, d, a, x[15], 22, 1236535329u);

		// round 2
		a = GG(a, b, c, d, x[1], 5, 4129170786u);
		// Round 2 takes message words starting at 1 and stepping by 5 mod 16: 1, 6, 11, 0, 5 and
		// so on.
		d = GG(d, a, b, c, x[6], 9, 3225465664u);
		c = GG(c, d, a, b, x[11], 14, 643717713u);
		b = GG(b, c, d, a, x[0], 20, 3921069994u);
		a = GG(a, b, c, d, x[5], 5, 3593408605u);
		d = GG(d, a, b, c, x[10], 9, 38016083u);
		c = GG(c, d, a, b, x[15], 14, 3634488961u);
		b = GG(b, c, d, a, x[4], 20, 3889429448u);
		a = GG(a, b, c, d, x[9], 5, 568446438u);
		d = GG(d, a, b, c, x[14], 9, 3275163606u);
		c = GG(c, d, a, b, x[3], 14, 4107603335u);
		b = GG(b, c, d, a, x[8], 20, 1163531501u);
		a = GG(a, b, c, d, x[13], 5, 2850285829u);
		d = GG(d, a, b, c, x[2], 9, 4243563512u);
		c = GG(c, d, a, b, x[7], 14, 1735328473u);
		b = GG(b, c, d, a, x[12], 20, 2368359562u);

		// round 3
		a = HH(a, b, c, d, x[5], 4, 4294588738u);
		// Round 3 starts at word 5 and steps by 3 mod 16: 5, 8, 11, 14, 1 and so on.
		d = HH(d, a, b, c, x[8], 11, 2272392833u);
		c = HH(c, d, a, b, x[11], 16, 1839030562u);
		b = HH(b, c, d, a, x[14], 23, 4259657740u);
		a = HH(a, b, c, d, x[1], 4, 2763975236u);
		d = HH(d, a, b, c, x[4], 11, 1272893353u);
		c = HH(c, d, a, b, x[7], 16, 4139469664u);
		b = HH(b, c, d, a, x[10], 23, 3200236656u);
		a = HH(a, b, c, d, x[13], 4, 681279174u);
		d = HH(d, a, b, c, x[0], 11, 3936430074u);
		c = HH(c, d, a, b, x[3], 16, 3572445317u);
		b = HH(b, c, d, a, x[6], 23, 76029189u);
		a = HH(a, b, c, d, x[9], 4, 3654602809u);
		d = HH(d, a, b, c, x[12], 11, 3873151461u);
		c = HH(c, d, a, b, x[15], 16, 530742520u);
		b = HH(b, c, d, a, x[2], 23, 3299628645u);

		// round 4
		a = II(a, b, c, d, x[0], 6, 4096336452u);
		// Round 4 starts at word 0 and steps by 7 mod 16: 0, 7, 14, 5, 12 and so on.
		d = II(d, a, b, c, x[7], 10, 1126891415u);
		c = II(c, d, a, b, x[14], 15, 2878612391u);
		b = II(b, c, d, a, x[5], 21, 4237533241u);
		a = II(a, b, c, d, x[12], 6, 1700485571u);
		d = II(d, a, b, c, x[3], 10, 2399980690u);
		c = II(c, d, a, b, x[10], 15, 4293915773u);
		b = II(b, c, d, a, x[1], 21, 2240044497u);
		a = II(a, b, c, d, x[8], 6, 1873313359u);
		d = II(d, a, b, c, x[15], 10, 4264355552u);
		c = II(c, d, a, b, x[6], 15, 2734768916u);
		b = II(b, c, d, a, x[13], 21, 1309151649u);
		a = II(a, b, c, d, x[4], 6, 4149444226u);
		d = II(d, a, b, c, x[11], 10, 3174756917u);
		c = II(c, d, a, b, x[2], 15, 718787259u);
		b = II(b, c, d, a, x[9], 21, 3951481745u);

		// Adds the round results into the stored state, wrapping modulo 2^32 in the default
		// unchecked context, so the next block continues from the updated state.
		jcy += a;
		jcz += b;
		jda += c;
		jdb += d;
	}

	private static uint FF(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		// For each bit, the selector takes c where b is 1 and d where b is 0. The wrapped sum goes
		// to cvr with s, and the result is added to b.
		return b + BlockHashBase.cvr(a + ((b & c) | (~b & d)) + x + t, s);
	}

	private static uint GG(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		// For each bit, the selector takes b where d is 1 and c where d is 0.
		return b + BlockHashBase.cvr(a + ((b & d) | (c & ~d)) + x + t, s);
	}

	private static uint HH(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		// The selector is the bitwise parity of b, c and d.
		return b + BlockHashBase.cvr(a + (b ^ c ^ d) + x + t, s);
	}

	private static uint II(uint a, uint b, uint c, uint d, uint x, int s, uint t)
	{
		// The selector is c XOR (b OR NOT d).
		return b + BlockHashBase.cvr(a + (c ^ (b | ~d)) + x + t, s);
	}
}
