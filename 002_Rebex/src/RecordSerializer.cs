/// <summary>
/// Builds the 5-byte record header used as AEAD additional data: the content type byte, the fixed
/// version 0x0303 and a 16-bit length. Position is reset first, so a writer can be reused.
/// </summary>
internal static class RecordSerializer
{
    private const int HeaderLength = 5;
    private const ushort LegacyRecordVersion = 0x0303;

    public static AeadAdditionalData2 Encode(int length, RecordType2 contentType) =>
        Encode(length, contentType, new PacketWriter(new byte[HeaderLength]));

    public static AeadAdditionalData2 Encode(int length, RecordType2 contentType, PacketWriter writer)
    {
        writer.Position = 0;
        writer.WriteByte((byte)contentType);
        writer.WriteUInt16(LegacyRecordVersion);
        writer.WriteUInt16((ushort)length);
        return new AeadAdditionalData2(writer.ToArray());
    }
}
