/// <summary>
/// Server name types of the server_name extension (RFC 6066 section 3); host_name is the only one
/// defined. None marks a name whose type is not set and is never sent.
/// </summary>
internal enum NameType : byte
{
	HostName = 0,
	None = 255,
}
