/// <summary>
/// The end-of-early-data body is empty, so parsing reads nothing and builds the message from the
/// header alone.
/// </summary>
internal class EndOfEarlyDataReader : MessageDeserializerBase<EndOfEarlyDataMessage>
{
    public EndOfEarlyDataReader(ExtensionRules rules, IPacketCodec codec) : base(rules, codec)
    {
    }

    protected override EndOfEarlyDataMessage ParseMessage(IBufferedReader reader, MessageHeader header)
    {
        return new EndOfEarlyDataMessage(header);
    }
}
