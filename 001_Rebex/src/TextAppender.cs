/*
 * Extension methods that append formatted text to a StringBuilder using the invariant culture, so
 * numbers and dates format the same whatever the thread's culture. Each throws
 * ArgumentNullException for a null builder.
 */
using System;
using System.Globalization;
using System.Text;

internal static class TextAppender
{
    public static void AppendInvariant(this StringBuilder builder, string format, object arg0)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0);
    }

    public static void AppendInvariant(this StringBuilder builder, string format, object arg0, object arg1)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.AppendFormat(CultureInfo.InvariantCulture, format, arg0, arg1);
    }

    public static void AppendInvariant(this StringBuilder builder, string format, params object[] args)
    {
        if (builder == null)
        {
            throw new ArgumentNullException(nameof(builder));
        }

        builder.AppendFormat(CultureInfo.InvariantCulture, format, args);
    }

    /// <summary>
    /// Formats the value alone through the single-argument overload, so a null value appends an
    /// empty string.
    /// </summary>
    public static void AppendValue(this StringBuilder builder, object value) => AppendInvariant(builder, "{0}", value);
}
