/// <summary>
/// Holds serialized record bytes; RecordSerializer fills sequenceNumber with the count of records
/// written in one call.
/// </summary>
internal struct SerializedRecord
{
    [Sensitive]
    private Segment<byte> payload;
    [Sensitive]
    private ulong sequenceNumber;

    public SerializedRecord(Segment<byte> payload, ulong sequenceNumber)
    {
        this.payload = payload;
        this.sequenceNumber = sequenceNumber;
    }

    public Segment<byte> Payload => this.payload;
    public ulong SequenceNumber => this.sequenceNumber;
}
