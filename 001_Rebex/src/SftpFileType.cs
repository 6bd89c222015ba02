/// <summary>
/// The file type byte of version 4 attributes.
/// </summary>
internal enum SftpFileType : byte
{
	Regular = 1,
	Directory = 2,
	Symlink = 3,
	Special = 4,
	Unknown = 5,
}
