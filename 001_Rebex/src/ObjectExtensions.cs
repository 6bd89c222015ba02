/// <summary>
/// Gives the objects the data flow log names as text.
/// </summary>
internal static class ObjectExtensions
{
	/// <summary>The object's text, or "null".</summary>
	public static string ToDisplayString(object value) => value == null ? "null" : value.ToString();
}
