/// <summary>
/// Returns a new ProductInfo built from fixed constant arguments on every call; nothing is cached.
/// </summary>
internal static class ProductInfoFactory
{
    public static ProductInfo Create() =>
        new ProductInfo(
            AttributeFlags.Bit19,
            "FileSystem",
            7588,
            "2020 R5",
            ".NET Standard 2.1",
            Outcome.Success);
}
