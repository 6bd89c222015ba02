/// <summary>
/// The base of the record layer's writers.
/// </summary>
internal abstract class RecordSerializerBase
{
}
