/// <summary>Finished serializer</summary>
internal class OpaqueExtensionSerializer : MessageSerializer<FinishedMessage>
{
    public OpaqueExtensionSerializer()
    {
    }

    protected override void WriteMessage(BigEndianWriter writer, FinishedMessage message)
    {
        // Verify data is written raw, with no length prefix, because its size is already given by
        // the header length written before it.
        PacketWriteExtensions.WriteSegments(writer, message.VerifyData);
    }
}
