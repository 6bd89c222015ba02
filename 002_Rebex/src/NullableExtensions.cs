using System;
using System.Linq;

/// <summary>
/// Extensions meant to simplify mapping to and from .NET <see cref="Nullable"/> types.
/// </summary>
internal static class NullableExtensions
{
	public static TResult? SelectValue<TSource, TResult>(this TSource? source, Func<TSource, TResult> map)
		where TSource : struct
		where TResult : struct
	{
		// A null source gives null without calling map, so map never sees a missing value.
		return source.HasValue ? map(source.Value) : default;
	}
}
