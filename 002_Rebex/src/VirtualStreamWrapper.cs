/*
 * Wraps a stream so that its content can be pushed back into a virtual file system node once the
 * stream is released. AsVirtualStream reuses a stream that is already a ContentStream instead of
 * wrapping it twice. ContentStream passes every read, seek and write straight to the base stream,
 * and SetLength, Write, WriteByte and BeginWrite also mark it dirty. On release, a dirty stream is
 * rewound and handed to the node through CreateFromStream. The base stream is then disposed only
 * when the NodeInfo reports that it owns it.
 */
using System;
using System.Collections.Concurrent;
using Rebex.IO.FileSystem;

internal static class NodeWriter {
  public static System.IO.Stream AsVirtualStream(this System.IO.Stream originalStream, INode vfsNode, NodeInfo hoster) {
    if (originalStream == null) throw new ArgumentNullException(nameof(originalStream));
    if (vfsNode == null) throw new ArgumentNullException(nameof(vfsNode));
    // An existing ContentStream is returned as it is, so the hoster and vfsNode arguments are
    // ignored in that case.
    return originalStream as ContentStream ?? new ContentStream(originalStream, hoster, vfsNode);
  }
}

internal class ContentStream : SeekableStreamBase {
  private readonly System.IO.Stream _baseStream;
  private readonly object _disposeLock;
  private readonly NodeInfo _hoster;
  private readonly INode _vfsNode;
  private bool _alreadyDisposed;
  private bool _currentlyWriting;
  private bool _isDirty;

  public ContentStream(System.IO.Stream originalStream, NodeInfo content, INode node) {
    if (content == null) throw new ArgumentNullException(nameof(content));
    if (node == null) throw new ArgumentNullException(nameof(node));
    if (originalStream == null) throw new ArgumentNullException(nameof(originalStream));
    _baseStream = originalStream;
    _hoster = content;
    _vfsNode = node;
    _disposeLock = new object();
    _alreadyDisposed = false;
    _currentlyWriting = false;
    _isDirty = false;
  }

  /// <summary>
  /// Builds the NodeInfo from the same stream through NodeInfo.FromStream.
  /// </summary>
  public ContentStream(System.IO.Stream hoster, INode vfsNode) : this(hoster, NodeInfo.FromStream(hoster), vfsNode) { }

  public override bool CanRead => _baseStream.CanRead;
  public override bool CanSeek => _baseStream.CanSeek;
  public override bool CanWrite => _baseStream.CanWrite;
  public override long Length => _baseStream.Length;

  public override long Position {
    get => _baseStream.Position;
    set => _baseStream.Position = value;
  }

  public override void Flush() => _baseStream.Flush();
  public override long Seek(long offset, System.IO.SeekOrigin origin) => _baseStream.Seek(offset, origin);

  public override void SetLength(long value) {
    MarkDirty();
    _baseStream.SetLength(value);
  }

  public override int Read(byte[] buffer, int offset, int count) => _baseStream.Read(buffer, offset, count);

  public override void Write(byte[] buffer, int offset, int count) {
    MarkDirty();
    _baseStream.Write(buffer, offset, count);
  }

  public override void WriteByte(byte value) {
    MarkDirty();
    base.WriteByte(value);
  }

  public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
    MarkDirty();
    return base.BeginWrite(buffer, offset, count, callback, state);
  }

  protected override void ReleaseResources() {
    lock (_disposeLock) {
      // The lock guards only the two flags. A second call, whether concurrent or later, returns at
      // once, so the node is written to at most once.
      if (_alreadyDisposed || _currentlyWriting) return;
      _currentlyWriting = true;
    }

    try {
      if (_isDirty) {
        // Rewinds the base stream to offset 0 before the node reads the content from the NodeInfo.
        Position = 0;
        _vfsNode.CreateFromStream(_hoster);
        _isDirty = false;
      }

      if (_hoster.OwnsStream) _baseStream.Dispose();

      base.ReleaseResources();
    }
    finally {
      lock (_disposeLock) {
        _alreadyDisposed = true;
        _currentlyWriting = false;
      }
    }
  }

  private void MarkDirty() => _isDirty = true;
}
