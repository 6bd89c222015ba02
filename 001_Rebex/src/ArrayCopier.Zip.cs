internal static partial class ArrayCopier
{
	/// <summary>
	/// Writes the value big-endian into four bytes at the offset (the name under which the CRC-32
	/// and packet classes call WriteInt32).
	/// </summary>
	internal static void kzu(byte[] buffer, int offset, int value) => WriteInt32(buffer, offset, value);
}
