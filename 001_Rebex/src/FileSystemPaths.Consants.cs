internal static partial class PathNormalizer
{
	/// <summary>
	/// Holds both slash directions as ArgumentValidator defines them.
	/// </summary>
	public static readonly char[] Separators =
	{
		ArgumentValidator.BackDirectorySeparatorChar,
		ArgumentValidator.ForwardDirectorySeparatorChar
	};
	/// <summary>
	/// Cached once from ArgumentValidator when the class initializes.
	/// </summary>
	public static readonly char[] InvalidFileNameChars = ArgumentValidator.GetInvalidFileNameChars();
	public static readonly char[] InvalidPathChars = ArgumentValidator.GetInvalidPathChars();
}
