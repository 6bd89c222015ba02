using System;
using System.IO;
using System.Text;

/// <summary>
/// Memory stream that carries a text encoding.
/// </summary>
internal class EncodingMemoryStream : MemoryStream
{
	/// <summary>
	/// The encoding is only stored here; the stream itself never uses it.
	/// </summary>
	private Encoding encoding;

	/// <summary>Creates a new instance of `EncodingMemoryStream`.</summary>
	public EncodingMemoryStream(Encoding encoding) { this.encoding = encoding; }

	/// <summary>Gets or sets the text encoding.</summary>
	public Encoding TextEncoding { get { return encoding; } set { encoding = value; } }
}
