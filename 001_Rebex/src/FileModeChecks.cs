/// <summary>
/// Tests POSIX-style mode values by their file-type field, masked with 0xF000. A null mode is never
/// any type.
/// </summary>
internal static class FileModeChecks
{
    /// <summary>
    /// Gets a value indicating whether the attributes specify a regular file.
    /// </summary>
    /// <value>True if the attributes specify a regular file; false otherwise.</value>
    public static bool IsRegularFile(int? mode)
    {
        if (!mode.HasValue) return false;
        // For example, 0x81A4 & 0xF000 = 0x8000, a regular file.
        return (mode.Value & 0xF000) == 0x8000;
    }

    /// <summary>
    /// Gets a value indicating whether the attributes specify a directory.
    /// </summary>
    /// <value>True if the attributes specify a directory; false otherwise.</value>
    public static bool IsDirectory(int? mode)
    {
        if (!mode.HasValue) return false;
        // The whole masked field must match, because a block device (0x6000) also has the 0x4000
        // bit set.
        return (mode.Value & 0xF000) == 0x4000;
    }

    /// <summary>
    /// Gets a value indicating whether the attributes specify a link.
    /// </summary>
    /// <value>True if the attributes specify a link; false otherwise.</value>
    public static bool IsSymbolicLink(int? mode)
    {
        if (!mode.HasValue) return false;
        return (mode.Value & 0xF000) == 0xA000;
    }

    /// <summary>
    /// Gets a value indicating whether the attributes specify a special file.
    /// </summary>
    /// <value>True if the attributes specify a special file; false otherwise.</value>
    public static bool IsDevice(int? mode)
    {
        return IsCharacterDevice(mode) || IsBlockDevice(mode);
    }

    private static bool IsCharacterDevice(int? mode)
    {
        if (!mode.HasValue) return false;
        return (mode.Value & 0xF000) == 0x2000;
    }

    private static bool IsBlockDevice(int? mode)
    {
        if (!mode.HasValue) return false;
        return (mode.Value & 0xF000) == 0x6000;
    }
}
