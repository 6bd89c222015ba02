/// <summary>The request field of a KeyUpdate message (RFC 8446 section 4.6.3).</summary>
internal enum KeyUpdateRequest : byte
{
	NotRequested = 0,
	Requested = 1,
	UpdateRequested = Requested,
}
