internal static partial class ArrayCopier
{
	/// <summary>
	/// Writes the value big-endian (network order) into four bytes at the offset.
	/// </summary>
	internal static void WriteInt32(byte[] buffer, int offset, int value)
	{
		buffer[offset] = (byte)(value >> 24);
		buffer[offset + 1] = (byte)(value >> 16);
		buffer[offset + 2] = (byte)(value >> 8);
		buffer[offset + 3] = (byte)value;
	}
}
