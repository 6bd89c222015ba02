/// <summary>EndOfEarlyData serializer, the message has no body</summary>
internal class HeaderOnlySerializer : MessageSerializer<EndOfEarlyDataMessage>
{
    public HeaderOnlySerializer()
    {
    }

    /// <summary>
    /// The body is empty, so only the 4-byte header is written.
    /// </summary>
    protected override void WriteMessage(BigEndianWriter writer, EndOfEarlyDataMessage message)
    {
    }
}
