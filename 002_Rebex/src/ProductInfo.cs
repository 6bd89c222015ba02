/// <summary>
/// Builds a new Algorithm from constant values on every call.
/// </summary>
internal static class ProductInfo
{
    public static Algorithm GetProductInfo()
    {
        return new Algorithm(ItemFlags.Flagged, "Networking", 7588, "2020 R5", ".NET Standard 2.1", ExportFormat.Csv);
    }
}
