using System;

/// <summary>
/// Makes <see cref="AsyncResult{T}"/> values and chains the steps that return them (also in
/// query syntax): each step runs on the value of the one before, and the first error ends the
/// chain and is passed on as the result.
/// </summary>
internal static class DeferredExtensions
{
	public static AsyncResult<T> Success<T>(T value) => new AsyncResult<T>(value);

	public static AsyncResult<T> Succeed<T>(T value) => Success(value);

	public static AsyncResult<T> FromResult<T>(T value) => Success(value);

	public static AsyncResult<T> Return<T>(T value) => Success(value);

	public static AsyncResult<T> ToResult<T>(T value) => Success(value);

	public static AsyncResult<T> Failure<T>(ErrorFactory error) => new AsyncResult<T>(error);

	public static AsyncResult<T> Fail<T>(ErrorFactory error) => Failure<T>(error);

	/// <summary>The result of the next step run on the value, or the error.</summary>
	public static AsyncResult<TResult> Bind<T, TResult>(this AsyncResult<T> source, Func<T, AsyncResult<TResult>> next)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));
		if (next == null) throw new ArgumentNullException(nameof(next));
		return source.IsSuccess ? next(source.Value) : Failure<TResult>(source.Error);
	}

	/// <summary>The next step run on the value and an argument, or the error.</summary>
	public static AsyncResult<TResult> Then<T, TArg, TResult>(this AsyncResult<T> source, Func<T, TArg, AsyncResult<TResult>> next, TArg argument)
	{
		if (next == null) throw new ArgumentNullException(nameof(next));
		return Bind(source, value => next(value, argument));
	}

	/// <summary>The function applied to the value, or the error.</summary>
	public static AsyncResult<TResult> Select<T, TResult>(this AsyncResult<T> source, Func<T, TResult> selector)
	{
		if (selector == null) throw new ArgumentNullException(nameof(selector));
		return Bind(source, value => Success(selector(value)));
	}

	public static AsyncResult<TResult> Map<T, TResult>(this AsyncResult<T> source, Func<T, TResult> selector) => Select(source, selector);

	public static AsyncResult<TResult> Then<T, TResult>(this AsyncResult<T> source, Func<T, TResult> selector) => Select(source, selector);

	/// <summary>The next step run on the value, or the error (a step that returns a result is chained, not wrapped).</summary>
	public static AsyncResult<TResult> Then<T, TResult>(this AsyncResult<T> source, Func<T, AsyncResult<TResult>> next) => Bind(source, next);

	public static AsyncResult<TResult> Then<T, TArg1, TArg2, TArg3, TResult>(this AsyncResult<T> source, Func<T, TArg1, TArg2, TArg3, AsyncResult<TResult>> next, TArg1 argument1, TArg2 argument2, TArg3 argument3)
	{
		if (next == null) throw new ArgumentNullException(nameof(next));
		return Bind(source, value => next(value, argument1, argument2, argument3));
	}

	/// <summary>The next step run on the value, both values joined by the projection; or the first error.</summary>
	public static AsyncResult<TResult> SelectMany<T, TNext, TResult>(this AsyncResult<T> source, Func<T, AsyncResult<TNext>> next, Func<T, TNext, TResult> projection)
	{
		if (next == null) throw new ArgumentNullException(nameof(next));
		if (projection == null) throw new ArgumentNullException(nameof(projection));
		return Bind(source, value => Select(next(value), nextValue => projection(value, nextValue)));
	}
}
