using System.IO;

internal static partial class ArgumentFormatter
{
	/// <summary>
	/// True when the path names an existing directory.
	/// </summary>
	internal static bool DirectoryExists(string path)
	{
		return Directory.Exists(path);
	}

	/// <summary>
	/// Creates (or overwrites) the file and opens it for writing.
	/// </summary>
	internal static Stream Create(string path)
	{
		return File.Create(path);
	}
}
