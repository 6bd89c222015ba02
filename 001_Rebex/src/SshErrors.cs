/// <summary>
/// Error codes of the SSH client's messages. Codes 1 to 15 are the SSH disconnect reason codes.
/// </summary>
internal enum SshErrors
{
	/// <summary>
	/// Protocol error (disconnect reason 2): a packet of another type than expected.
	/// </summary>
	ProtocolError = 2,
}
