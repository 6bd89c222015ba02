/// <summary>
/// Parameters of an authenticated block cipher: the block size and the authentication tag size,
/// both in bytes.
/// </summary>
internal class CipherParameters
{
	public CipherParameters(int blockSize, int tagSize)
	{
		BlockSize = blockSize;
		TagSize = tagSize;
	}

	public int BlockSize { get; }

	public int TagSize { get; }
}
