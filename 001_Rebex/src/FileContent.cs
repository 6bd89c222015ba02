using System;
using System.IO;

/// <summary>
/// The content of a file node: a stream and whether disposing the content closes it.
/// </summary>
internal class FileContent : IDisposable
{
    private readonly Stream stream;

    private FileContent(Stream stream, bool ownsStream)
    {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        OwnsStream = ownsStream;
    }

    public bool OwnsStream { get; private set; }

    public static FileContent FromStream(Stream stream) => new FileContent(stream, true);

    public static FileContent Empty() => new FileContent(new MemoryStream(), true);

    public Stream GetStream() => stream;

    public void Dispose()
    {
        if (OwnsStream) stream.Dispose();
    }
}
