/// <summary>Alert levels (RFC 8446 section 6).</summary>
internal enum AlertLevel2 : byte
{
	Warning = 1,
	Fatal = 2,
}
