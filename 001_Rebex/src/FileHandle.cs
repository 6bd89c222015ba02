using System;

/// <summary>
/// An open file. Reads, writes and seeks share one position.
/// </summary>
internal interface FileHandle : IItemEnumerator
{
	int Read(byte[] buffer, int offset, int count);

	void Write(byte[] buffer, int offset, int count);

	/// <summary>
	/// The origin comes before the offset, unlike Stream.Seek.
	/// </summary>
	long Seek(SeekMode origin, long offset);

	void Flush();
}
