/// <summary>
/// Turns any object into display text, using "&lt;Null&gt;" for null.
/// </summary>
internal static class ObjectExtensions
{
    public static string? ToDisplayString(this object? formattable) => formattable != null ? formattable.ToString() : @"<Null>";
}
