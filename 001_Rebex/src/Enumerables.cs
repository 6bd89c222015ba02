using System;
using System.Collections.Generic;

/// <summary>
/// The query operators over <see cref="Optional{T}"/>, an optional value read as a sequence of
/// none or one item: Map/Select project it, Where filters it, Flatten joins a nested optional,
/// ToEnumerable gives it as a sequence.
/// </summary>
internal static class Enumerables
{
	public static Optional<TResult> Map<T, TResult>(Optional<T> source, Func<T, TResult> selector)
	{
		if (selector == null) throw new ArgumentNullException(nameof(selector));
		return source != null && source.HasValue ? new Optional<TResult>(selector(source.GetValue())) : Optional<TResult>.None;
	}

	public static Optional<TResult> Select<T, TResult>(Optional<T> source, Func<T, TResult> selector) => Map(source, selector);

	/// <summary>Keeps the value only when it satisfies the predicate.</summary>
	public static Optional<T> Where<T>(Optional<T> source, Func<T, bool> predicate)
	{
		if (predicate == null) throw new ArgumentNullException(nameof(predicate));
		return source != null && source.HasValue && predicate(source.GetValue()) ? source : Optional<T>.None;
	}

	public static Optional<T> Flatten<T>(Optional<Optional<T>> source)
	{
		return source != null && source.HasValue && source.GetValue() != null ? source.GetValue() : Optional<T>.None;
	}

	/// <summary>Binds the value to a second optional and combines both values.</summary>
	public static Optional<TResult> SelectMany<T, TOther, TResult>(Optional<T> source, Func<T, Optional<TOther>> bind, Func<T, TOther, TResult> resultSelector)
	{
		if (source == null || !source.HasValue) return Optional<TResult>.None;
		T value = source.GetValue();
		Optional<TOther> other = bind(value);
		return other != null && other.HasValue ? new Optional<TResult>(resultSelector(value, other.GetValue())) : Optional<TResult>.None;
	}

	/// <summary>The value as a sequence of one item, or an empty sequence.</summary>
	public static IEnumerable<T> ToEnumerable<T>(Optional<T> source)
	{
		if (source != null && source.HasValue) yield return source.GetValue();
	}

	public static IEnumerable<TResult> ToEnumerable<T, TResult>(Optional<T> source, Func<T, TResult> selector)
	{
		if (source != null && source.HasValue) yield return selector(source.GetValue());
	}
}
