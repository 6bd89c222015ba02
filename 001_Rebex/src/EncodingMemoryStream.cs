using System.IO;
using System.Text;

/// <summary>
/// Implements <see cref="MemoryStream"/> with exposed <see cref="Encoding"/>.
/// </summary>
internal class EncodingMemoryStream : MemoryStream
{
    /// <summary>
    /// The encoding travels with the stream data but is not applied by any of the stream's own
    /// reads or writes.
    /// </summary>
    private System.Text.Encoding encoding;

    public EncodingMemoryStream(System.Text.Encoding encoding) => this.encoding = encoding;

    public System.Text.Encoding Encoding
    {
        get => encoding;
        set => encoding = value;
    }
}
