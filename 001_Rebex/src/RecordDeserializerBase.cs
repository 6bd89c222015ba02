/// <summary>
/// The base of the record layer's readers.
/// </summary>
internal abstract class RecordDeserializerBase
{
	public abstract AsyncResult<DeserializeRecordResult> Deserialize(Segment<byte> rawData, Optional<FragmentInfo> fragmentInfo, Optional<RecordCipherContext> readRecordCipher, RecordCounter readRecordCounter);
}
