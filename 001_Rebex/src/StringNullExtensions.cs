internal static class StringNullExtensions
{
    /// <summary>
    /// Yield <c>null</c> in case the string is <see cref="string.Empty"/>.
    /// Returns the string otherwise.
    /// </summary>
    public static string? NullIfEmpty(this string str)
    {
        // A null input also yields null.
        return string.IsNullOrEmpty(str) ? null : str;
    }

    /// <summary>
    /// Yield <c>null</c> in case the string is empty or white-space.
    /// Returns the string otherwise.
    /// </summary>
    public static string? NullIfWhiteSpace(this string str)
    {
        // Example: "  " and "\t" both give null, while " a " is returned unchanged.
        return string.IsNullOrWhiteSpace(str) ? null : str;
    }
}
