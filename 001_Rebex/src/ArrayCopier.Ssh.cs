internal static partial class ArrayCopier
{
	/// <summary>
	/// A copy of the array, or null for null.
	/// </summary>
	internal static byte[] Copy(byte[] source)
	{
		return source == null ? null : (byte[])source.Clone();
	}
}
