/// <summary>
/// Supplies a fixed descriptor built entirely from hard-coded constants.
/// </summary>
internal static class BuildInfoFactory
{
    /// <summary>
    /// Each call constructs a fresh instance; nothing is cached.
    /// </summary>
    public static Algorithm CreateFileSystemBuildInfo() => new Algorithm(ItemFlags.Compressed2, "FileSystem", 7588, "2020 R5", ".NET Standard 2.1", ExportFormat.Csv);
}
