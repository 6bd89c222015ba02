using System.Text;

internal static partial class CodePageProvider
{
	/// <summary>
	/// The encoding of a Windows or DOS code page (437 for the archive's OEM names), which .NET
	/// serves through its code page provider.
	/// </summary>
	internal static Encoding GetCodePageEncoding(int codePage)
	{
		return CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? Encoding.GetEncoding(codePage);
	}

	internal static Encoding GetCodePageEncoding(string name)
	{
		return CodePagesEncodingProvider.Instance.GetEncoding(name) ?? Encoding.GetEncoding(name);
	}
}
