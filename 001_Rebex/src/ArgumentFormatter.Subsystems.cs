using System.IO;

internal static partial class ArgumentFormatter
{
	/// <summary>
	/// True when the path names an existing directory.
	/// </summary>
	internal static bool nof(string path)
	{
		return Directory.Exists(path);
	}
}
