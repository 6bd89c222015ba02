internal static partial class ArrayCopier
{
	/// <summary>True when both arrays hold the same bytes (a null array equals only null).</summary>
	internal static bool AreEqual(byte[] first, byte[] second)
	{
		if (first == null || second == null)
			return first == second;
		return first.Length == second.Length && AreEqual(first, 0, second, 0, first.Length);
	}

	/// <summary>
	/// True when the ranges match; a range outside either array (a negative offset included)
	/// does not match.
	/// </summary>
	internal static bool RangeEquals(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
	{
		if (firstOffset < 0 || secondOffset < 0 || count < 0 || firstOffset > first.Length - count || secondOffset > second.Length - count)
			return false;
		return AreEqual(first, firstOffset, second, secondOffset, count);
	}
}
