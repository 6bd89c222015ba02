using System;

/// <summary>
/// Flags word of an SFTP attribute block. Version 3 has one time flag (8, access and modify time);
/// version 4 has three (8, 16, 32) and writes them in that order. Each value also has the name the
/// attribute block itself reads and writes it under.
/// </summary>
[Flags]
internal enum SftpAttributeFlags : uint
{
	Size = 1u,
	Owner = 2u,
	Permissions = 4u,
	Attributes = 4u,
	ModifyTime = 8u,
	CreatedTime = 8u,
	CreateTime = 16u,
	ModifiedTime = 16u,
	AccessTime = 32u,
	AccessedTime = 32u,
	Extra = 64u,
	Nanoseconds = 256u,
}
