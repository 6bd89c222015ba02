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

    /// <summary>
    /// The content of the given node. Its stream stores what is written through it in the node when
    /// it is closed, and closes the given stream only when the content owns it.
    /// </summary>
    public static FileContent FromStream(Stream stream, VfsNode node, bool ownsStream)
    {
        var data = new FileContent(stream, ownsStream) { Node = node };
        return new FileContent(new NodeStream(stream, data, node), ownsStream) { Node = node };
    }

    public static FileContent Empty() => new FileContent(new MemoryStream(), true);

    public Stream GetStream() => stream;

    /// <summary>
    /// The node the content belongs to, or null.
    /// </summary>
    public VfsNode Node { get; set; }

    /// <summary>
    /// Whether the content refuses writes.
    /// </summary>
    public bool IsReadOnly => !stream.CanWrite;

    /// <summary>
    /// Ends the use of the content by a handle; with <paramref name="flush"/> its buffered data is
    /// flushed to the stream first.
    /// </summary>
    public void Complete(bool flush)
    {
        if (flush) stream.Flush();
    }

    /// <summary>
    /// The same content for reading only: its stream refuses writes.
    /// </summary>
    public FileContent AsReadOnly() => new FileContent(new ReadOnlyContentStream(stream), OwnsStream);

    public void Dispose()
    {
        if (OwnsStream) stream.Dispose();
    }

    private class ReadOnlyContentStream : Stream
    {
        private readonly Stream inner;

        public ReadOnlyContentStream(Stream inner) => this.inner = inner;

        public override bool CanRead => inner.CanRead;

        public override bool CanSeek => inner.CanSeek;

        public override bool CanWrite => false;

        public override long Length => inner.Length;

        public override long Position { get => inner.Position; set => inner.Position = value; }

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
