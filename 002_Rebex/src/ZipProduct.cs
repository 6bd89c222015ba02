/// <summary>
/// Returns fixed descriptive data for the Zip product as an Algorithm instance.
/// </summary>
internal static class ZipProduct
{
	public static Algorithm GetInfo()
	{
		return new Algorithm(ItemFlags.Indexed, "Zip", 7588, "2020 R5", ".NET Standard 2.1", ExportFormat.Csv);
	}
}
