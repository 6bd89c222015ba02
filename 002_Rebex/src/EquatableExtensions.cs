/*
 * NullIfEqual maps a struct equal to the comparand to null; Identity returns its argument
 * unchanged.
 */
using System;

internal static class EquatableExtensions
{
	public static T? NullIfEqual<T>(T value, T comparand)
		where T : struct, IEquatable<T>
	{
		if (comparand.Equals(value))
		{
			return null;
		}
		else
		{
			return value;
		}
	}

	public static T Identity<T>(T value)
	{
		return value;
	}
}
