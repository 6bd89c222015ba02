/*
 * Array helpers that flatten jagged arrays, map arrays into new arrays, and convert between null
 * and empty arrays. SelectOrEmpty sends non-null input through SelectArray. The mapping helpers
 * throw on a null array and return Array.Empty for a zero-length one.
 */
using System;
using System.Linq;

internal static class ArrayExtensions
{
	/// <summary>
	/// Concatenates 2D array into one-dimensional array.
	/// </summary>
	public static T[] Flatten<T>(this T[][] xss)
	{
		if (xss == null) throw new ArgumentNullException(nameof(xss));

		// The result is sized before copying, so rows of lengths 2 and 3 give a 5-element array; a
		// null row throws NullReferenceException here.
		var r = new T[xss.Sum(xs => xs.Length)];
		int i = 0;

		foreach (var xs in xss)
		{
			foreach (var x in xs)
			{
				r[i++] = x;
			}
		}
		return r;
	}

	/// <summary>
	/// Concatenates 2D array into one-dimensional array, skipping null rows.
	/// </summary>
	public static T[] FlattenNonNull<T>(this T[][] xss)
	{
		if (xss == null) throw new ArgumentNullException(nameof(xss));

		// Null rows count as zero length, so {[1,2], null, [3]} yields a 3-element array that the
		// filtered loop fills exactly.
		var r = new T[xss.Sum(xs => xs?.Length ?? 0)];
		int i = 0;

		foreach (var xs in xss.Where(xs => xs != null))
		{
			foreach (var x in xs)
			{
				r[i++] = x;
			}
		}
		return r;
	}

	public static T[] EmptyIfNull<T>(this T[] array)
	{
		return array == null ? Array.Empty<T>() : array;
	}

	public static TTarget[] SelectOrEmpty<TArray, TTarget>(this TArray[] array, Func<TArray, TTarget> func)
	{
		if (array != null)
		{
			return array.SelectArray(func);
		}
		else
		{
			return Array.Empty<TTarget>();
		}
	}

	public static T[] NullIfEmpty<T>(this T[] @this)
	{
		// A null array is returned unchanged; only a zero-length array becomes null.
		if (@this is object && @this.Length == 0)
		{
			return null;
		}
		else
		{
			return @this;
		}
	}

	public static TResult[] SelectArray<T, TResult>(this T[] array, Func<T, TResult> map)
	{
		if (array == null)
		{
			throw new ArgumentNullException(nameof(array));
		}

		if (array.Length == 0)
		{
			return Array.Empty<TResult>();
		}

		var mapped = new TResult[array.Length];

		for (int i = 0; i < array.Length; i++)
		{
			// The map is called once per element, in index order.
			mapped[i] = map(array[i]);
		}

		return mapped;
	}

	public static TResult[] SelectWithIndex<T, TResult>(this T[] array, Func<T, int, TResult> map)
	{
		if (array == null)
		{
			throw new ArgumentNullException(nameof(array));
		}

		if (array.Length == 0)
		{
			return Array.Empty<TResult>();
		}

		var mapped = new TResult[array.Length];

		for (int i = 0; i < array.Length; i++)
		{
			mapped[i] = map(array[i], i);
		}

		return mapped;
	}
}
