/// <summary>
/// What the record layer made of the bytes it was given: a whole record, or too few bytes for one.
/// </summary>
internal enum ProtectionKind
{
	NeedMoreData = 0,
	Parsed = 1,

	Fragmented = NeedMoreData,
	Complete = Parsed,
	Plaintext = Parsed,
}
