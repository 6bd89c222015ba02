using System;
using System.IO;

/// <summary>
/// The content of a ContentInfo, kept in a <see cref="ChunkedMemoryStream"/> so that large content
/// needs no single array.
/// </summary>
internal class ContentData
{
	private readonly ChunkedMemoryStream _stream;

	public ContentData(byte[] content)
	{
		_stream = new ChunkedMemoryStream();
		_stream.Write(content, 0, content.Length);
	}

	/// <summary>
	/// Takes the stream as it is, not a copy.
	/// </summary>
	public ContentData(ChunkedMemoryStream stream)
	{
		if (stream == null)
			throw new ArgumentNullException("stream");

		_stream = stream;
	}

	public byte[] ToArray() => _stream.ToArray();

	public void WriteTo(Stream stream) => _stream.WriteTo(stream);

	public IIndexedCollection<byte> GetSequence() => _stream;

	public void ForEachChunk(Action<byte[], int> callback) => _stream.ForEachChunk(callback);

	/// <summary>
	/// A read-only stream over the whole content.
	/// </summary>
	public Stream GetStream() => _stream.CreateWindowView(0, _stream.Length);
}
