/// <summary>
/// Gives the objects the data flow log names as text.
/// </summary>
internal static class xli
{
	/// <summary>The object's text, or "null".</summary>
	public static string cmg(object value) => value == null ? "null" : value.ToString();
}
