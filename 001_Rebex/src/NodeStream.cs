/*
 * Wraps a stream for a virtual file system node and passes reads, seeks, flushes and position
 * changes straight to it. Write, WriteByte, BeginWrite and SetLength also set a modified flag.
 * When resources are released, a modified stream is rewound and its FileContent is stored in the
 * node through SetContent. The wrapped stream is then disposed only if that content owns it. A
 * lock guards the disposal flags, so the release body runs at most once.
 */
using Rebex.IO.FileSystem;
using System;
using System.IO;


internal class NodeStream : OutputStreamBase
{
    private readonly object syncRoot;
    
    private Stream originalStream;

    private bool disposeDisabled;

    private bool disposed;

    private readonly FileContent nodeData;

    private readonly VfsNode node;

    private bool isModified;

    public NodeStream(Stream originalStream, FileContent content, VfsNode node)
    {
        if (content is null)
            throw new ArgumentNullException(nameof(content));

        if (node is null)
            throw new ArgumentNullException(nameof(node));

        this.originalStream = originalStream ?? throw new ArgumentNullException(nameof(originalStream));
        this.node = node;
        this.nodeData = content;
        syncRoot = new object();
    }

    /// <summary>
    /// Builds the content from the wrapped stream itself, so both refer to the same data.
    /// </summary>
    public NodeStream(Stream originalStream, VfsNode node)
        : this(originalStream, FileContent.FromStream(originalStream), node)
    {
    }

    public override bool CanRead => originalStream.CanRead;

    public override bool CanSeek => originalStream.CanSeek;

    public override bool CanWrite => originalStream.CanWrite;

    public override long Length => originalStream.Length;

    public override long Position { get => originalStream.Position; set => originalStream.Position = value; }

    public override void Flush() => originalStream.Flush();

    public override long Seek(long offset, SeekOrigin origin) => originalStream.Seek(offset, origin);

    
    public override void SetLength(long value)
    {
        MarkAsModified();
        originalStream.SetLength(value);
    }

    public override int Read(byte[] buffer, int offset, int count) => originalStream.Read(buffer, offset, count);

    public override void Write(byte[] buffer, int offset, int count)
    {
        MarkAsModified();
        originalStream.Write(buffer, offset, count);
    }

    public override void WriteByte(byte value)
    {
        MarkAsModified();
        base.WriteByte(value);
    }

    public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
    {
        MarkAsModified();
        return base.BeginWrite(buffer, offset, count, callback, state);
    }


    protected override void ReleaseResources()
    {
        lock (syncRoot)
        {
            // A release already running (disposed) or already finished (disposeDisabled) returns
            // at once, so SetContent and the disposal are never repeated.
            if (disposed || disposeDisabled)
                return;

            disposed = true;
        }


        try
        {
            if (isModified)
            {
                // Rewinds the wrapped stream to its start before the node receives the content.
                Position = 0;
                node.SetContent(nodeData);
                isModified = false;
            }
            
            // If the content does not own the stream, it is left open for whoever does.
            if(nodeData.OwnsStream)
                originalStream.Dispose();

            base.ReleaseResources();

        }
        finally
        {
            // Runs even if saving or disposal threw, so a failed release is never retried.
            lock (syncRoot)
            {
                disposeDisabled = true;
                disposed = false;
            }
        }
    }

    private void MarkAsModified()
    {
        isModified = true;
    }
}
