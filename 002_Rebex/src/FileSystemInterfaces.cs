/*
 * Contracts for low-level file access and binary decoding. ISessionClient performs path operations
 * and hands out an IStreamChannel from OpenHandle or an IStateReader from EnumerateEntries. Both
 * derive from IFlowControl, so either is released through ReleaseResources. IBufferedReader reads
 * primitive values from a buffer at a settable Position. IChannelQueue pairs synchronous and
 * asynchronous adds with a cancellable TakeAsync.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal interface IFlowControl
{
    void ReleaseResources(bool disposing);
    void ApplyInfo(FileEntry2 entry);
}

internal interface IStreamChannel : IFlowControl
{
    int Read2(byte[] buffer, int offset, int count);
    void Write3(byte[] buffer, int offset, int count);
    long Seek2(SeekMode mode, long offset);
    void Flush();
}

internal interface IStateReader : IFlowControl
{
    FileEntry2 GetNextItem();
}

internal interface ISessionClient
{
    IStateReader EnumerateEntries(string path, string mask);
    /// <summary>
    /// The open is described by an AccessMode value and by OpenFlags, where ReadWrite is 3 = Read |
    /// Write.
    /// </summary>
    IStreamChannel OpenHandle(string path, AccessMode mode, OpenFlags flags);
    void CreateDirectory(string path);
    void RemoveFile(string path);
    void RemoveDirectory(string path);
    FileEntry2 GetItemInfo(string path);
    void SetItemInfo(string path, FileEntry2 entry);
    void CopyItem(string sourcePath, string targetPath);
    void MoveItem(string sourcePath, string targetPath);
    PathFormat GetVolumeInfo();
}

/// <summary>
/// Length and Position are int, so one reader addresses at most int.MaxValue bytes. Because
/// Position has a setter, a caller can move back and read the same bytes again.
/// </summary>
internal interface IBufferedReader : IDisposable
{
    int Length
    {
        get;
    }
    int Position
    {
        get;
        set;
    }
    void Skip(int count);
    byte ReadByte();
    void ReadBytes(byte[] buffer, int offset, int count);
    byte[] ReadBytes(int count);
    DataBuffer<byte> ReadBuffer(int count);
    byte[] ReadRemaining();
    bool ReadBoolean();
    long ReadInt64();
    ulong ReadUInt64();
    int ReadInt32();
    uint ReadUInt32();
    short ReadInt16();
    ushort ReadUInt16();
    byte[] ReadByteString();
    string ReadString();
    string ReadAsciiString();
    string[] ReadStringList();
    byte[] ReadBinary();
    string ReadUtf8String();
    DataBuffer<byte> ReadBufferBlob();
    DataBuffer<byte> ReadRemainingBuffer();
    DataBuffer<byte> ReadBufferInto(DataBuffer<byte> target);
}

internal interface IBinaryContent
{
    byte[] ToArray();
    void WriteTo(Stream stream);
    byte ReadByteAt(long position);
    long Capacity
    {
        get;
    }
}

internal interface IPacketHandler
{
    void WriteTo(PacketWriter writer);
}

internal interface IStreamReader
{
    CompressionLevel State
    {
        get;
    }
    void WriteData(byte[] buffer, int offset, int count, ReadFlags flags);
    int ReadData(byte[] buffer, int offset, int count);
    int ReadNext();
}

internal interface IBufferedStream : IStreamReader
{
    bool IsBuffered
    {
        get;
    }
}

internal interface IChannelQueue<T> : IDisposable
{
    void Add(T item);
    Task AddAsync(T item);
    /// <summary>
    /// TakeAsync takes a CancellationToken, so a consumer awaiting an item can be released by
    /// cancelling the token.
    /// </summary>
    Task<T> TakeAsync(CancellationToken cancellationToken);
    T[] ToArray();
}
