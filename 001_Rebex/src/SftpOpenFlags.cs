using System;

/// <summary>
/// SFTP open flags; 127 = 1 | 2 | 4 | 8 | 16 | 32 | 64, every flag the server accepts.
/// </summary>
[Flags]
internal enum SftpOpenFlags : uint
{
	Read = 1u,
	Write = 2u,
	Append = 4u,
	Create = 8u,
	Truncate = 16u,
	Exclusive = 32u,
	NoSeek = 64u,
}
