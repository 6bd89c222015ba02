/*
 * Appends formatted text to a StringBuilder using the invariant culture, so numbers and dates come
 * out the same whatever the current thread's culture is.
 */
using System;
using System.Text;


internal static class StringBuilderExtensions
{
	public static void AppendFormatted(this StringBuilder builder, string s, object arg)
	{
		if (builder == null) throw new ArgumentNullException("builder");

		builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, s, arg);
	}
	public static void AppendFormatted(this StringBuilder builder, string s, object arg0, object arg1)
	{
		if (builder == null) throw new ArgumentNullException("builder");

		builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, s, arg0, arg1);
	}
	public static void AppendFormatted(this StringBuilder builder, string s, params object[] arg)
	{
		if (builder == null) throw new ArgumentNullException("builder");

		builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, s, arg);
	}

	/// <summary>
	/// Goes through the single-argument overload with "{0}", so the builder is checked for null
	/// there.
	/// </summary>
	public static void AppendInvariant(this StringBuilder builder, object value) => builder.AppendFormatted("{0}", value);
}
