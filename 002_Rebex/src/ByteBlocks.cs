/// <summary>
/// Read-only pair of byte arrays with a length; Empty is the default, both arrays null, length
/// zero.
/// </summary>
internal readonly struct ByteBlocks
{
	public readonly byte[] Second;
	public readonly byte[] First;
	public readonly int Length;

	public ByteBlocks(byte[] first, byte[] second, int length)
	{
		First = first;
		Second = second;
		Length = length;
	}

	public static readonly ByteBlocks Empty = default(ByteBlocks);
}
