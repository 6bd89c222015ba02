/// <summary>
/// An immutable result holding serialized record bytes and the number that WriteRecordCore stores
/// as the epoch's advance during the write.
/// </summary>
internal struct SerializedRecord
{
	[Persisted]
	private DataBuffer<byte> serializedData;

	[Persisted]
	private ulong sequenceNumber;

	public SerializedRecord(DataBuffer<byte> serializedData, ulong sequenceNumber)
	{
		this.serializedData = serializedData;
		this.sequenceNumber = sequenceNumber;
	}

	public DataBuffer<byte> Bytes
	{
		get { return serializedData; }
	}

	public ulong SequenceNumber
	{
		get { return sequenceNumber; }
	}
}
