using System.IO;

/// <summary>An in-memory stream whose content can be read back as a whole or by position.</summary>
internal interface IBufferStream
{
    long Capacity { get; }

    byte[] ToArray();

    void WriteTo(Stream stream);

    byte GetByte(long index);
}
