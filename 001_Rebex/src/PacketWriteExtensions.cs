using System;

internal static class PacketWriteExtensions
{
    public static void WriteHeader(this BigEndianWriter packetStream, Uint24 cipherSuite)
    {
        if (packetStream == null) throw new ArgumentNullException(nameof(packetStream));

        // The three fields are written in this fixed order, which the reader must match.
        packetStream.WriteByte(cipherSuite.HighByte);
        packetStream.WriteByte(cipherSuite.MiddleByte);
        packetStream.WriteByte(cipherSuite.LowByte);
    }

    public static void WriteSegments(this BigEndianWriter packetStream, Segment<byte> bytes)
    {
        if (packetStream == null) throw new ArgumentNullException(nameof(packetStream));

        // Empty segments write nothing.
        if (bytes.IsEmpty) return;

        if (bytes.IsSingleSegment)
        {
            packetStream.WriteBytes(bytes.Array, bytes.Offset, bytes.Count);
            return;
        }

        // Composite segments are written part by part in order, recursing into nested parts.
        foreach (var part in bytes.Segments)
        {
            WriteSegments(packetStream, part);
        }
    }
}
