/// <summary>
/// Reason codes of an SSH channel open failure (RFC 4254, section 5.1).
/// </summary>
internal enum SSH_OPEN_RESULT
{
	SSH_OPEN_ADMINISTRATIVELY_PROHIBITED = 1,
	SSH_OPEN_CONNECT_FAILED = 2,
	SSH_OPEN_UNKNOWN_CHANNEL_TYPE = 3,
	SSH_OPEN_RESOURCE_SHORTAGE = 4,
}
