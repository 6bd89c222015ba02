/// <summary>
/// What the record layer made of the bytes it was given: a whole record (yur), too few bytes for
/// one (yus), or bytes only, no record read (yut).
/// </summary>
internal enum ProtectionKind
{
	Parsed = 1,
	NeedMoreData = 2,
	PayloadOnly = 3,

	yur = Parsed,
	yus = NeedMoreData,
	yut = PayloadOnly,
	Fragmented = NeedMoreData,
	Complete = Parsed,
	Plaintext = Parsed,
}
