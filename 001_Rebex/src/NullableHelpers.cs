using System;

internal static class NullableHelpers
{
    /// <summary>
    /// Yields <c>null</c> in case the value equals the other value.
    /// Returns the value otherwise.
    /// </summary>
    public static T? NullIfEqual<T>(T value, T other) where T : struct, IEquatable<T>
    {
        // Example: NullIfEqual(0, 0) gives null, NullIfEqual(5, 0) gives 5.
        return other.Equals(value) ? (T?)null : value;
    }

    public static T Identity<T>(T value) => value;
}
