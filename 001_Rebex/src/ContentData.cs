using System;
using System.IO;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// The content of a ContentInfo, kept in a <see cref="ChunkedMemoryStream"/> so that large content
/// needs no single array. As an ASN.1 node it is the DER encoding of one value of any type (the
/// content of a ContentInfo, ANY DEFINED BY its content type, RFC 5652 section 3).
/// </summary>
internal class ContentData : IAsn1Node
{
	private readonly ChunkedMemoryStream _stream;

	private Asn1SetContainer _decoded;

	/// <summary>
	/// Empty content, which decoding fills with the encoding of the value it reads.
	/// </summary>
	public ContentData()
	{
		_stream = new ChunkedMemoryStream();
	}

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

	public ContentData Clone() => new ContentData(ToArray());

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		_decoded = new Asn1SetContainer();
		((IAsn1Node)_decoded).Begin(type, constructed, length);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index) => ((IAsn1Node)_decoded).GetChild(type, constructed, index);

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count) => ((IAsn1Node)_decoded).ReadValue(buffer, offset, count);

	/// <summary>
	/// Keeps the value read as its DER encoding.
	/// </summary>
	void IAsn1Node.End()
	{
		byte[] encoded = Asn1Visitor.Write(_decoded);
		_stream.Write(encoded, 0, encoded.Length);
		_decoded = null;
	}

	void IAsn1Node.Accept(Asn1Visitor visitor) => ForEachChunk((bytes, count) => visitor.WriteEncoded(bytes, 0, count));
}
