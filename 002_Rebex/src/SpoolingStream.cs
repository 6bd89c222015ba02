/*
 * Stream that keeps its content in a PooledBufferMemoryStream while small. It moves the content
 * into a ChunkedMemoryStream once a write or SetLength would reach 65536 bytes, and moves it back
 * when the length drops to 32768 or less. m_stream receives every forwarded Stream call, and
 * m_content is the same object seen as IBinaryContent; the switch methods update both together. A
 * switch copies the whole content and keeps the position, so callers see one continuous stream.
 */
using System;
using System.IO;

class SpoolingStream : Stream, IBinaryContent
{
    #region の生成と破棄

    public SpoolingStream()
    {
        m_content = m_pooledStream = new PooledBufferMemoryStream();
        m_stream = m_pooledStream;
        m_rawStream = null;
        m_streamMode = StorageKind.Memory;

        m_isDisposed = false;
    }

    #endregion

    #region プロパティ

    public override bool CanRead => m_stream.CanRead;

    public override bool CanSeek => m_stream.CanSeek;

    public override bool CanWrite => m_stream.CanWrite;

    public override long Length => m_stream.Length;

    public override long Position
    {
        get => m_stream.Position;
        set => m_stream.Position = value;
    }

    public virtual long Capacity => m_content.Capacity;

    public StorageKind Storage => m_streamMode;

    public Stream ActiveStream => m_stream;

    #endregion

    #region メソッド

    public override void Flush() => m_stream.Flush();

    public override long Seek(long offset, SeekOrigin origin) =>
        m_stream.Seek(offset, origin);

    /// <summary>
    /// 長さを設定します．
    /// </summary>
    public override void SetLength(long value)
    {
        // The switch happens before the length is applied, so the new length lands on the stream
        // that will hold the content.
        AdaptBufferToLength(value);

        m_stream.SetLength(value);
    }

    /// <summary>
    /// ストリームからデータを読み込みます．
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) =>
           m_stream.Read(buffer, offset, count);

    /// <summary>
    /// Example: Length 60000, Position 60000 and count 8000 give 68000, which reaches 65536, so the
    /// content moves to the chunked stream before the bytes are written.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // 現在の Position を基準に更新される Length がどの値になるのかを先に調べて
        // 必要ならバッファの調整を行います。
        AdaptBufferToLength(Math.Max(Length, Position + count));

        // バッファの調整が発生した場合、内部で Position が元に戻される前提です。

        m_stream.Write(buffer, offset, count);
    }

    /// <summary>
    /// ストリームのバイナリコンテキストを取り出します．
    /// </summary>
    public virtual byte[] ToArray() => m_content.ToArray();

    public void WriteTo(Stream stream) => m_content.WriteTo(stream);

    /// <summary>
    /// ストリームの要素を取り出します．
    /// </summary>
    /// <param name="index">取り出す位置．</param>
    public virtual byte ReadByteAt(long index) => m_content.ReadByteAt(index);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The pooled stream becomes the active stream again even after a spill, so CanRead,
            // CanSeek and CanWrite report false once the stream is disposed.
            m_pooledStream.Dispose();

            m_stream = m_pooledStream;
            m_streamMode = StorageKind.Memory;

            if (m_rawStream != null)
                m_rawStream.Dispose();

            m_isDisposed = true;
        }

        base.Dispose(disposing);
    }

    #endregion

    #region バッファの操作

    private bool IsUseRawStream() => m_streamMode == StorageKind.TempFile;

    private bool IsUsePooledStream() => m_streamMode == StorageKind.Memory;

    /// <summary>
    /// Lengths between 32768 and 65536 keep whichever stream is active, so small changes around one
    /// limit do not switch back and forth. After disposal no switch happens, but a longer length is
    /// still applied.
    /// </summary>
    private void AdaptBufferToLength(long length)
    {
        if (!m_isDisposed)
        {
            // 大きくなるならバッファストリームから生ストリームへ切り替える

            if (IsUsePooledStream() && length >= 65536)
                SwitchToRawStream();

            // 十分に小さくなるなら生ストリームからバッファストリームへ戻す

            if (IsUseRawStream() && length <= 32768)
                SwitchToPooledStream(length);
        }

        if (m_stream.Length < length)
            m_stream.SetLength(length);
    }

    private void SwitchToPooledStream(long length)
    {
        // Truncating the chunked stream first limits the copy to the new length.
        m_rawStream.SetLength(length);

        CopyActiveStreamTo(m_pooledStream);

        m_stream = m_pooledStream;
        m_content = m_pooledStream;

        m_rawStream.Dispose();
        m_rawStream = null;

        m_streamMode = StorageKind.Memory;
    }

    private void SwitchToRawStream()
    {
        m_rawStream = new ChunkedMemoryStream();

        CopyActiveStreamTo(m_rawStream);

        m_stream = m_rawStream;
        m_content = m_rawStream;
        m_streamMode = StorageKind.TempFile;

        // This releases the pooled array and empties the pooled stream, so the stream starts from
        // nothing if content is later copied back.
        m_pooledStream.Rewind();
    }

    /// <summary>
    /// 使用中のストリームの内容を複写し，位置を引き継ぎます．
    /// </summary>
    private void CopyActiveStreamTo(Stream target)
    {
        var position = m_stream.Position;

        m_stream.Position = 0;
        m_stream.CopyTo(target);

        // The source position carries over, so the caller's next Read or Write continues where it
        // left off.
        target.Position = position;
    }

    #endregion

    #region サブタイプ

    public enum StorageKind
    {
        None = 0,
        Memory = 1,
        TempFile = 2
    }

    #endregion

    #region フィールド

    private Stream m_stream;
    private IBinaryContent m_content;
    private ChunkedMemoryStream m_rawStream;
    private readonly PooledBufferMemoryStream m_pooledStream;
    private StorageKind m_streamMode;
    private bool m_isDisposed;

    #endregion
}
