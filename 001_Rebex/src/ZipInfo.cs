/// <summary>
/// Builds a fixed ProductInfo record for the Zip component with a success outcome.
/// </summary>
internal static class ZipInfo
{
	public static ProductInfo Create()
	{
		return new ProductInfo(AttributeFlags.Bit17, "Zip", 7588, "2020 R5", ".NET Standard 2.1", Outcome.Success);
	}
}
