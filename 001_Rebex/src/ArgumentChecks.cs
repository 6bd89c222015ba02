using System;

/// <summary>
/// Makes the exception for an argument outside its valid values; the callers throw it.
/// </summary>
internal static class ArgumentChecks
{
    public static ArgumentOutOfRangeException ArgumentOutOfRange(string paramName, object actualValue, string message)
        => new ArgumentOutOfRangeException(paramName, actualValue, message);

    public static ArgumentOutOfRangeException CreateArgumentOutOfRangeException(string paramName, object actualValue, string message)
        => ArgumentOutOfRange(paramName, actualValue, message);

    public static ArgumentOutOfRangeException CreateOutOfRangeException(string paramName, object actualValue, string message)
        => ArgumentOutOfRange(paramName, actualValue, message);

    public static ArgumentOutOfRangeException OutOfRange(string paramName, object actualValue, string message)
        => ArgumentOutOfRange(paramName, actualValue, message);

    public static ArgumentOutOfRangeException ttd(string paramName, object actualValue, string message)
        => ArgumentOutOfRange(paramName, actualValue, message);
}
