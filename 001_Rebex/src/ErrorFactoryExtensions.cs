/// <summary>
/// Attaches to an error what the failed step leaves behind.
/// </summary>
internal static class ErrorFactoryExtensions
{
	/// <summary>Sets the error's Data (for example the bytes after a failed record) and gives the error.</summary>
	public static ErrorFactory WithData(this ErrorFactory error, object data)
	{
		error.Data = data;
		return error;
	}
}
