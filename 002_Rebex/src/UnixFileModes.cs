/// <summary>
/// Classifies a Unix mode value by its file-type bits: each test masks with 0xF000 and compares the
/// result to one type code, so permission bits are ignored; 0x81A4 masks to 0x8000, a regular file.
/// A null mode matches no type, and IsSpecialFile is true only for character or block devices.
/// </summary>
internal static class UnixFileModes
{
	private const int FileTypeMask = 0xF000;
	private const int TypeRegularFile = 0x8000;
	private const int TypeDirectory = 0x4000;
	private const int TypeSymbolicLink = 0xA000;
	private const int TypeCharacterDevice = 0x2000;
	private const int TypeBlockDevice = 0x6000;

	public static bool IsRegularFile(int? mode)
	{
		if (!mode.HasValue)
			return false;

		return (mode.Value & FileTypeMask) == TypeRegularFile;
	}
	public static bool IsDirectory(int? mode)
	{
		if (!mode.HasValue)
			return false;

		return (mode.Value & FileTypeMask) == TypeDirectory;
	}
	public static bool IsSymbolicLink(int? mode)
	{
		if (!mode.HasValue)
			return false;

		return (mode.Value & FileTypeMask) == TypeSymbolicLink;
	}
	public static bool IsSpecialFile(int? mode)
		=> IsCharacterDevice(mode) || IsBlockDevice(mode);

	private static bool IsCharacterDevice(int? mode)
	{
		if (!mode.HasValue)
			return false;

		return (mode.Value & FileTypeMask) == TypeCharacterDevice;
	}

	private static bool IsBlockDevice(int? mode)
	{
		if (!mode.HasValue)
			return false;

		return (mode.Value & FileTypeMask) == TypeBlockDevice;
	}
}
