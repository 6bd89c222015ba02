/// <summary>
/// The base of the record layer's readers.
/// </summary>
internal abstract class RecordDeserializerBase
{
}
