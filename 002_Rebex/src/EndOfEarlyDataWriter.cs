/// <summary>
/// Writes nothing for the body, matching the empty end-of-early-data message.
/// </summary>
internal class EndOfEarlyDataWriter : MessageSerializerBase<EndOfEarlyDataMessage>
{
    protected override void WriteBody(PacketWriter writer, EndOfEarlyDataMessage message)
    {
    }
}
