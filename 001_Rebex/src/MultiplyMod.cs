/// <summary>
/// Multiplies multi-word numbers (little-endian words), as Poly1305 multiplies its accumulator by r.
/// </summary>
internal static class MultiplyMod
{
	/// <summary>
	/// product += a * b; the product has room for a.Length + b.Length words.
	/// </summary>
	public static void MultiplyAdd(uint[] a, uint[] b, uint[] product)
	{
		for (int i = 0; i < a.Length; i++)
		{
			ulong carry = 0;
			for (int j = 0; j < b.Length; j++)
			{
				carry += (ulong)a[i] * b[j] + product[i + j];
				product[i + j] = (uint)carry;
				carry >>= 32;
			}
			for (int k = i + b.Length; carry != 0; k++)
			{
				carry += product[k];
				product[k] = (uint)carry;
				carry >>= 32;
			}
		}
	}
}
