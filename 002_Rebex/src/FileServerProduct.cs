/// <summary>
/// Returns fixed descriptive data for the FileServer product as an Algorithm instance.
/// </summary>
internal static class FileServerProduct
{
	public static Algorithm GetInfo()
	{
		return new Algorithm(ItemFlags.Archived, "FileServer", 7588, "2020 R5", ".NET Standard 2.1", ExportFormat.Csv);
	}
}
