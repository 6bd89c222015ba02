/// <summary>
/// Adds multi-word numbers (little-endian words) in place, as Poly1305 adds its blocks and s.
/// </summary>
internal static class AccumulatorAdder
{
	/// <summary>
	/// accumulator += value; a carry out of the accumulator's last word is dropped.
	/// </summary>
	public static void Add(uint[] accumulator, uint[] value)
	{
		ulong carry = 0;
		for (int i = 0; i < accumulator.Length; i++)
		{
			carry += (ulong)accumulator[i] + (i < value.Length ? value[i] : 0u);
			accumulator[i] = (uint)carry;
			carry >>= 32;
		}
	}
}
