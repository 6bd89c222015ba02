/// <summary>
/// Builds a fixed ProductInfo record for the FileServer component with a success outcome.
/// </summary>
internal static class FileServerInfo
{
	public static ProductInfo Create()
	{
		return new ProductInfo(AttributeFlags.Permissions, "FileServer", 7588, "2020 R5", ".NET Standard 2.1", Outcome.Success);
	}
}
