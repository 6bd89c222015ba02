/*
 * Holds working state for one node: attributes, timestamps, an optional metadata store, an
 * optional content stream and child sessions, all seeded from the INode at construction so they
 * can be edited without touching the node. Stream, Meta and Children are created on first read.
 * SplitOff starts a session for another node that shares this one's values and takes over its
 * stream. Dispose releases the stream held at that moment. Every property except HasStream then
 * throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;

class ItemSession : IDisposable
{
    bool disposed;
    NodeAttributeStore meta;
    Stream stream;
    readonly INode item;
    bool isTransient;
    NodeAttributes setting;
    FileTimes option;
    readonly string path;
    List<ItemSession> children;

    /// <summary>
    /// Timestamps and attributes are copied at construction, so later changes on the node are not
    /// seen here; the path string is computed once.
    /// </summary>
    public ItemSession(INode item, bool isTransient = true)
    {
        this.item = item;
        this.isTransient = isTransient;
        this.option = item.Timestamps;
        this.setting = item.Attributes;
        this.path = ToPathString(this.item.FullPath);
        this.children = null;
    }

    public NodeAttributes Setting
    {
        get
        {
            this.ThrowIfDisposed();
            return this.setting;
        }
        set
        {
            this.ThrowIfDisposed();
            this.setting = value;
        }
    }

    public bool IsTransient
    {
        get
        {
            this.ThrowIfDisposed();
            return this.isTransient;
        }
        set
        {
            this.ThrowIfDisposed();
            this.isTransient = value;
        }
    }

    public INode Item
    {
        get
        {
            this.ThrowIfDisposed();
            return this.item;
        }
    }

    public string Path
    {
        get
        {
            this.ThrowIfDisposed();
            return this.path;
        }
    }

    public Stream Stream
    {
        get
        {
            this.ThrowIfDisposed();
            // The first read creates an empty SpoolingStream, so this getter never returns null;
            // use HasStream to test without creating one.
            return this.stream ?? (this.stream = new SpoolingStream());
        }
        set
        {
            this.ThrowIfDisposed();
            // Assigning the current stream again is a no-op, and assigning a different one does
            // not dispose the previous stream.
            if (ReferenceEquals(value, this.stream)) return;
            this.stream = value;
        }
    }

    public bool HasStream
    {
        // Reads the field directly, without the disposed check and without triggering lazy
        // creation.
        get => this.stream != null;
    }

    public bool IsFlagged() => this.Item.IsMountPoint;

    public bool HasChildren
    {
        get
        {
            this.ThrowIfDisposed();
            // Tests the field first so that asking HasChildren does not allocate an empty list.
            if (this.children == null) return false;
            return this.Children.Count > 0;
        }
    }

    public FileTimes Option
    {
        get
        {
            this.ThrowIfDisposed();
            return this.option;
        }
        set
        {
            this.ThrowIfDisposed();
            this.option = value;
        }
    }

    public NodeAttributeStore Meta
    {
        get
        {
            this.ThrowIfDisposed();
            return this.meta ?? (this.meta = new NodeAttributeStore());
        }
    }

    public List<ItemSession> Children
    {
        get
        {
            this.ThrowIfDisposed();
            return this.children ?? (this.children = new List<ItemSession>());
        }
    }

    /// <summary>
    /// The new session gets the same Meta store object. It also takes the stream, and this
    /// session's reference is cleared, so its Dispose will not close it and its next Stream read
    /// creates a fresh one. Children are not carried over.
    /// </summary>
    public ItemSession SplitOff(INode item, bool isTransient = true)
    {
        var session = new ItemSession(item, isTransient);
        session.setting = this.setting;
        session.option = this.option;
        session.meta = this.meta;
        session.stream = this.stream;
        this.stream = null;
        return session;
    }

    public void Dispose()
    {
        // A repeated Dispose returns here, so the stream is disposed at most once through this
        // method.
        if (this.disposed) return;
        this.Dispose(true);
        this.disposed = true;
    }

    /// <summary>
    /// Copies the source from its current position into a new spooling buffer, rewinds the buffer
    /// to 0 and installs it through the Stream setter.
    /// </summary>
    public void BufferStream(Stream source)
    {
        var buffer = new SpoolingStream();
        source.CopyTo(buffer);
        buffer.CopyTo(buffer);
        buffer.Position = 0L;
        this.Stream = buffer;
    }

    /// <summary>
    /// The path's vcb text with a trailing slash removed by PathUtil.TrimTrailingSlash.
    /// </summary>
    public static string ToPathString(INodePath path) => PathUtil.TrimTrailingSlash(path.vcb);

    protected virtual void Dispose(bool disposing)
    {
        // Only the stream is released; the Meta store and child sessions are left as they are.
        if (!disposing) return;
        if (this.stream != null) this.stream.Dispose();
    }

    void ThrowIfDisposed()
    {
        if (this.disposed) throw new ObjectDisposedException(this.GetType().FullName);
    }
}
