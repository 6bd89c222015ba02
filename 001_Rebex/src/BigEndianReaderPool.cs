using System;

/// <summary>
/// Hands out <see cref="BigEndianReader"/> instances over a segment of bytes. A reader is
/// disposed when its caller is done with it.
/// </summary>
internal class BigEndianReaderPool : IDisposable
{
    public virtual BigEndianReader GetReader(Segment<byte> data) => new BigEndianReader(data);

    public BigEndianReader Rent(Segment<byte> data) => GetReader(data);

    public virtual void Dispose()
    {
    }
}
