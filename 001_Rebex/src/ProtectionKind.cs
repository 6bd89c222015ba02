/// <summary>
/// What the record reader made of its input: a whole record, or a record still missing bytes.
/// </summary>
internal enum ProtectionKind
{
	NeedMoreData = 0,
	Parsed = 1,
}
