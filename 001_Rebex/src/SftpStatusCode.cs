/// <summary>
/// SFTP status codes. Codes from InvalidHandle upward are not known to version 3 clients.
/// </summary>
internal enum SftpStatusCode : uint
{
	Ok = 0u,
	EndOfFile = 1u,
	NoSuchFile = 2u,
	PermissionDenied = 3u,
	Failure = 4u,
	BadMessage = 5u,
	NoConnection = 6u,
	ConnectionLost = 7u,
	OperationUnsupported = 8u,
	InvalidHandle = 9u,
	NoSuchPath = 10u,
	FileAlreadyExists = 11u,
	WriteProtect = 12u,
	NoMedia = 13u,
}
