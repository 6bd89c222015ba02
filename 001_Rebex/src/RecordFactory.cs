/// <summary>
/// Writes the header of a protected TLS 1.3 record, the additional data of its AEAD protection
/// (RFC 8446 section 5.2): opaque_type, legacy_record_version 0x0303 and the
/// length of the ciphertext with its tag.
/// </summary>
internal static class RecordFactory
{
	public static Segment<byte> WriteRecord(int length, ContentType contentType, BigEndianWriter writer)
	{
		int start = writer.Position;
		writer.WriteByte((byte)contentType);
		writer.WriteUInt16((ushort)ProtocolVersion.Tls12);
		writer.WriteUInt16((ushort)length);
		return new Segment<byte>(writer.GetBuffer(), start, writer.Position - start);
	}
}
