/// <summary>
/// What the record layer made of the bytes it was given: a whole record (Parsed), too few bytes
/// for one (NeedMoreData), or bytes only, no record read (PayloadOnly).
/// </summary>
internal enum ProtectionKind
{
	Parsed = 1,
	NeedMoreData = 2,
	PayloadOnly = 3,

	Fragmented = NeedMoreData,
	Complete = Parsed,
	Plaintext = Parsed,
}
