/// <summary>
/// Processing state of a <see cref="ChunkCompressor"/> chunk.
/// </summary>
internal enum ChunkState
{
	Draining = 0,
	Buffering = 1,
	Processing = 2,
}
